using System.Net;
using System.Net.Sockets;
using System.Text;
using AutoFlowMacro.Core.Input;
using AutoFlowMacro.Core.Models;
using AutoFlowMacro.Core.Scheduling;
using AutoFlowMacro.UI.Services;

namespace AutoFlowMacro.Tests;

public class CsvMacroImporterTests
{
    [Fact]
    public void Good_lines_become_blocks_and_bad_lines_warnings()
    {
        // Line numbers count comment and blank lines, so the bad lines are 9, 10 and 11. For
        // "type", everything after the first comma is the text, commas included.
        var result = CsvMacroImporter.Parse(
            "# comment\n\ntype,a, b\nmove,10,20\nclick,right,1,2\nkey_press,KeyE\ndelay,500\ndelay,100,300\n" +
            "click,sideways\nmove,1\nfly,1\n");

        Assert.Equal(new MacroBlock[]
        {
            new TypeTextBlock("a, b"),
            new MouseMoveBlock(10, 20),
            new MouseClickBlock(MouseButton.Right, MouseEventType.Click, 1, 2),
            new KeyPressBlock(VirtualKey.KeyE),
            new DelayBlock(500, 0),
            new DelayBlock(100, 300),
        }, result.Blocks);
        Assert.Equal(3, result.Warnings.Count);
        Assert.StartsWith("Line 9: ", result.Warnings[0]);
        Assert.StartsWith("Line 10: ", result.Warnings[1]);
        Assert.Equal("Line 11: unknown type 'fly'", result.Warnings[2]);
    }
}

public class LocalizationServiceTests
{
    [Fact]
    public void A_missing_key_shows_in_brackets()
    {
        // A missing key comes back as its name in brackets. "Play" must exist for the second check
        // to pass.
        Assert.Equal("[NoSuchKey]", LocalizationService.Instance["NoSuchKey"]);
        Assert.NotEqual("[Play]", LocalizationService.Instance["Play"]);
    }
}

/// <summary>
/// The stores write under a temporary application-data folder, never the user's: on Linux, where
/// the tests run, that folder follows XDG_CONFIG_HOME.
/// </summary>
public class AppDataStoreTests
{
    /// <summary>
    /// This runs once, before the stores are first used here, so every test in this class shares
    /// the temporary root.
    /// </summary>
    static AppDataStoreTests()
    {
        var root = Path.Combine(Path.GetTempPath(), "afm-tests-" + Guid.NewGuid().ToString("N"));
        // GetFolderPath answers "" for a folder that does not exist yet.
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
    }

    [Fact]
    public void Schedules_survive_a_save_and_load()
    {
        var task = new ScheduledTask
        {
            Name = "n", MacroPath = "/m.json", Recurrence = ScheduleRecurrence.Weekly, Hour = 7,
            WeeklyDays = new List<DayOfWeek> { DayOfWeek.Friday }, LastResult = "ok",
        };
        ScheduleStore.Save(new[] { task });

        var loaded = Assert.Single(ScheduleStore.Load());
        Assert.Equal((task.Id, "n", "/m.json", ScheduleRecurrence.Weekly, 7, "ok"),
            (loaded.Id, loaded.Name, loaded.MacroPath, loaded.Recurrence, loaded.Hour, loaded.LastResult));
        Assert.Equal(task.WeeklyDays, loaded.WeeklyDays);
        Assert.Contains("\"Weekly\"", File.ReadAllText(ScheduleStore.SchedulesPath));
    }

    [Fact]
    public void An_unreadable_schedules_file_is_kept_before_the_next_save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ScheduleStore.SchedulesPath)!);
        // This content does not load, which the empty Load result confirms.
        const string stored = "[{\"Name\":\"n\",\"Recurrence\":\"Hourly\"}]";
        File.WriteAllText(ScheduleStore.SchedulesPath, stored);

        Assert.Empty(ScheduleStore.Load());
        ScheduleStore.Save(new[] { new ScheduledTask() });
        // The second save must not replace the backup with the first save's output.
        ScheduleStore.Save(new[] { new ScheduledTask() });
        Assert.Equal(stored, File.ReadAllText(ScheduleStore.SchedulesPath + ".bak"));
    }

    [Fact]
    public async Task Templates_are_saved_listed_loaded_and_deleted()
    {
        var blocks = new MacroBlock[] { new TypeTextBlock("x"), new DelayBlock(5) };
        // The name is trimmed and the slash becomes an underscore, giving "My_copy".
        var path = await TemplateService.SaveTemplateAsync(" My/copy ", blocks);

        var entry = Assert.Single(TemplateService.ListTemplates(), t => t.Path == path);
        Assert.Equal("My_copy", entry.Name);
        Assert.Equal(blocks, await TemplateService.LoadTemplateAsync(path));
        Assert.True(TemplateService.DeleteTemplate(path));
        Assert.DoesNotContain(TemplateService.ListTemplates(), t => t.Path == path);
        // Deleting a template that is already gone returns false.
        Assert.False(TemplateService.DeleteTemplate(path));
    }

    [Fact]
    public void Run_history_keeps_the_newest_hundred()
    {
        // 105 records with the oldest five dropped leaves run5 through run104. This relies on no
        // other test here recording runs.
        for (var i = 0; i < RunHistoryService.MaxEntries + 5; i++)
            RunHistoryService.Record("run" + i, "Completed", TimeSpan.FromMilliseconds(i));

        var entries = RunHistoryService.ReadAll();
        Assert.Equal(RunHistoryService.MaxEntries, entries.Count);
        Assert.Equal("run5", entries[0].ScriptName);
        Assert.Equal("run104", entries[^1].ScriptName);
    }
}

public class UpdateCheckServiceTests
{
    private static async Task<UpdateCheckService.Result> CheckAgainst(string body)
    {
        // Port 0 lets the system choose a free port. The probe is stopped so HttpListener can bind
        // that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add(url);
        server.Start();
        // Only one request is served. Awaiting this task after the check surfaces any server
        // error.
        var serve = Task.Run(async () =>
        {
            var ctx = await server.GetContextAsync();
            var bytes = Encoding.UTF8.GetBytes(body);
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        });
        var result = await UpdateCheckService.CheckAsync(url);
        await serve;
        return result;
    }

    [Fact]
    public async Task A_newer_version_is_an_update()
    {
        // The leading "v" is stripped from the reported version.
        var result = await CheckAgainst("{\"version\":\"v99.0.0\",\"url\":\"https://example.invalid/r\"}");
        Assert.True(result.HasUpdate);
        Assert.Equal("99.0.0", result.LatestVersion);
        Assert.Equal("https://example.invalid/r", result.DownloadUrl);
    }

    [Fact]
    public async Task A_link_that_is_not_https_is_dropped()
    {
        // A non-https link is dropped but the update is still reported.
        var result = await CheckAgainst("{\"version\":\"99.0.0\",\"url\":\"file:///C:/Tools/setup.exe\"}");
        Assert.True(result.HasUpdate);
        Assert.Equal(string.Empty, result.DownloadUrl);
    }

    [Fact]
    public async Task The_same_version_is_up_to_date()
    {
        var v = typeof(UpdateCheckService).Assembly.GetName().Version!;
        // Here the version comes in "tag_name" rather than "version", built from the assembly's
        // major, minor and build numbers.
        var result = await CheckAgainst($"{{\"tag_name\":\"{v.Major}.{v.Minor}.{v.Build}\"}}");
        Assert.False(result.HasUpdate);
        Assert.Equal("Up to date", result.Message);
    }

    [Fact]
    public async Task A_missing_version_field_is_no_update()
    {
        var result = await CheckAgainst("{\"url\":\"x\"}");
        Assert.False(result.HasUpdate);
        Assert.Equal("No version field in response", result.Message);
    }
}
