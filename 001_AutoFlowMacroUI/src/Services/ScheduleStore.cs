using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AutoFlowMacro.UI.Services;

/// <summary>
/// One row of the macro-registration grid: which macro to run, when, and whether/when it
/// last ran. Persisted to <c>%APPDATA%\AutoFlowMacro\schedules.json</c>.
/// </summary>
public sealed class ScheduledTask
{
    /// <summary>
    /// The scheduler's key. "N" gives 32 hex digits with no hyphens. A stored task keeps its Id,
    /// but an entry missing "Id" gets a fresh one on every load.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;

    /// <summary>Path of the macro to run — empty until the user picks one.</summary>
    public string MacroPath { get; set; } = string.Empty;

    /// <summary>
    /// Written by enum name (see Options). Renaming a member makes older files fail to load as a
    /// whole.
    /// </summary>
    public Core.Scheduling.ScheduleRecurrence Recurrence { get; set; } = Core.Scheduling.ScheduleRecurrence.Daily;
    public int Hour { get; set; }
    public int Minute { get; set; }
    public int Second { get; set; }

    /// <summary><see cref="Core.Scheduling.ScheduleRecurrence.Weekly"/> only — which days.</summary>
    public List<DayOfWeek> WeeklyDays { get; set; } = new();

    /// <summary><see cref="Core.Scheduling.ScheduleRecurrence.Once"/> only — the one date+time to fire at.</summary>
    public DateTime? OnceDateTime { get; set; }

    /// <summary>
    /// New rows start enabled; NextFor still skips them until MacroPath is set.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Human-readable result of the last run — blank until the first run.</summary>
    public string LastResult { get; set; } = string.Empty;

    /// <summary>
    /// JsonIgnore keeps computed columns out of schedules.json. Example: Hour 9, Minute 5, Second 0
    /// gives "09:05:00".
    /// </summary>
    [JsonIgnore] public string TimeOfDay => $"{Hour:D2}:{Minute:D2}:{Second:D2}";
    [JsonIgnore] public string MacroName => string.IsNullOrEmpty(MacroPath) ? string.Empty : Path.GetFileName(MacroPath);

    /// <summary>The grid's combined "When" column — its own label, so multi-day <see cref="Core.Scheduling.ScheduleRecurrence.Weekly"/> recurrence can show several days.</summary>
    [JsonIgnore]
    public string WhenText => Recurrence switch
    {
        Core.Scheduling.ScheduleRecurrence.Once => OnceDateTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? TimeOfDay,
        Core.Scheduling.ScheduleRecurrence.Weekly => WeeklyDays.Count == 0
            ? TimeOfDay
            : string.Join(",", WeeklyDays.OrderBy(d => d).Select(d => System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames[(int)d])) + " " + TimeOfDay,
        _ => TimeOfDay,
    };

    /// <summary>Display-only computed column ("Next run") — recomputed on demand, never stored.</summary>
    [JsonIgnore]
    public string NextRunText =>
        Enabled && !string.IsNullOrWhiteSpace(MacroPath)
            ? (Core.Scheduling.ScheduleCalculator.ComputeNextRun(Recurrence, Hour, Minute, Second, WeeklyDays, OnceDateTime, DateTime.Now)?.ToString("yyyy-MM-dd HH:mm:ss") ?? "—")
            : "—";
}

/// <summary>Loads/saves the schedule list in the application-data folder.</summary>
public static class ScheduleStore
{
    /// <summary>
    /// The string enum converter writes Recurrence and WeeklyDays as names ("Weekly", "Monday")
    /// instead of numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Set when the file is there but did not load, so the next Save keeps a copy of it first.</summary>
    private static bool _unreadable;

    public static string SchedulesPath => Path.Combine(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AutoFlowMacro"), "schedules.json");

    public static List<ScheduledTask> Load()
    {
        try
        {
            _unreadable = false;
            if (!File.Exists(SchedulesPath))
            {
                return new List<ScheduledTask>();
            }
            var json = File.ReadAllText(SchedulesPath);
            // A file holding JSON null also yields an empty list. After any load failure, the next
            // Save copies the unreadable file to schedules.json.bak before replacing it.
            return JsonSerializer.Deserialize<List<ScheduledTask>>(json, Options) ?? new List<ScheduledTask>();
        }
        catch
        {
            // A malformed schedules file should never keep the app from starting.
            _unreadable = true;
            return new List<ScheduledTask>();
        }
    }

    public static void Save(IEnumerable<ScheduledTask> tasks)
    {
        try
        {
            var directory = Path.GetDirectoryName(SchedulesPath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // While the copy fails (the file still locked), the file is not replaced either.
            if (_unreadable && File.Exists(SchedulesPath))
            {
                File.Copy(SchedulesPath, SchedulesPath + ".bak", overwrite: true);
            }
            _unreadable = false;
            // Rewrites the whole file each time. A failed write is silently lost, and the previous
            // contents may remain.
            File.WriteAllText(SchedulesPath, JsonSerializer.Serialize(tasks.ToList(), Options));
        }
        catch
        {
            // Schedule persistence is best-effort; never crash the UI over it.
        }
    }
}
