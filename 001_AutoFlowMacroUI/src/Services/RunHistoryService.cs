using System.IO;
using System.Text.Json;
namespace AutoFlowMacro.UI.Services;
/// <summary>Appends one JSON line per finished run (success or error) to a small append-only log, trimmed to the last <see cref="MaxEntries"/> runs.</summary>
public static class RunHistoryService
{
    public const int MaxEntries = 100;
    public static string LogPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AutoFlowMacro", "logs", "run-history.jsonl");
    /// <summary>Records one finished run; silent on IO failure (never let history-logging break the run it's recording).</summary>
    public static void Record(string scriptName, string status, TimeSpan duration, string? errorMessage = null)
    {
        try
        {
            // A blank script name is stored as "Untitled". Duration is truncated to whole
            // milliseconds, and the timestamp is local time with no offset.
            var entry = new RunHistoryEntry(DateTime.Now, string.IsNullOrWhiteSpace(scriptName) ? "Untitled" : scriptName, status, (long)duration.TotalMilliseconds, errorMessage);
            var line = JsonSerializer.Serialize(entry);
            var directory = Path.GetDirectoryName(LogPath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // Append first, then trim. The file can briefly hold MaxEntries + 1 lines: at 101
            // lines, Skip(1) keeps the newest 100.
            File.AppendAllText(LogPath, line + Environment.NewLine);

            // The whole file is re-read on every record, which stays cheap only because of the
            // cap. Malformed lines count toward the cap too.
            var lines = File.ReadAllLines(LogPath);
            if (lines.Length > MaxEntries)
            {
                File.WriteAllLines(LogPath, lines.Skip(lines.Length - MaxEntries));
            }
        }
        catch
        {
            // History logging must never fail the run it's documenting.
        }
    }
    /// <summary>Reads every retained entry, oldest first; missing/corrupt lines are skipped, not thrown.</summary>
    public static IReadOnlyList<RunHistoryEntry> ReadAll()
    {
        try
        {
            if (!File.Exists(LogPath))
            {
                return Array.Empty<RunHistoryEntry>();
            }
            var entries = new List<RunHistoryEntry>();
            // Lines are appended at the end, so file order is oldest first.
            foreach (var line in File.ReadAllLines(LogPath))
            {
                try
                {
                    // An empty line throws and is skipped by the catch. A literal null line
                    // deserializes to null and is skipped by the check below.
                    var entry = JsonSerializer.Deserialize<RunHistoryEntry>(line);
                    if (entry is not null)
                    {
                        entries.Add(entry);
                    }
                }
                catch
                {
                    // Skip a malformed line rather than failing the whole read.
                }
            }
            return entries;
        }
        catch
        {
            return Array.Empty<RunHistoryEntry>();
        }
    }
}
/// <summary>One finished run's record — the shape persisted to <c>logs/run-history.jsonl</c>.</summary>
public sealed record RunHistoryEntry(DateTime Timestamp, string ScriptName, string Status, long DurationMs, string? ErrorMessage);
