using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Input;

namespace AutoFlowMacro.UI.Services;

/// <summary>
/// Global hotkey: key (WPF <see cref="Key"/>) + bit-flag modifiers. Serializable
/// as part of <see cref="AppSettings"/>; <see cref="Display"/> is the label the
/// editor shows, with the key in its <c>.ToString()</c> form.
/// </summary>
public sealed class HotkeyConfig
{
    /// <summary>The key. <c>Key.None</c> = hotkey turned off.</summary>
    public Key Key { get; set; } = Key.None;
    /// <summary>
    /// Flags can combine. Display always lists them in the fixed order Ctrl, Alt, Shift, Win,
    /// whatever order they were set in.
    /// </summary>
    public HotkeyModifiers Modifiers { get; set; } = HotkeyModifiers.None;

    /// <summary>The localized text for "none" if <see cref="Key"/> is <c>Key.None</c>.</summary>
    [JsonIgnore]
    public string Display
    {
        get
        {
            if (Key == Key.None)
                return LocalizationService.Instance["HotkeyNone"];
            var parts = new List<string>();
            if (Modifiers.HasFlag(HotkeyModifiers.Control)) parts.Add("Ctrl");
            if (Modifiers.HasFlag(HotkeyModifiers.Alt)) parts.Add("Alt");
            if (Modifiers.HasFlag(HotkeyModifiers.Shift)) parts.Add("Shift");
            if (Modifiers.HasFlag(HotkeyModifiers.Win)) parts.Add("Win");
            // Example: Control|Shift with Key.F9 gives "Ctrl + Shift + F9".
            parts.Add(Key.ToString());
            return string.Join(" + ", parts);
        }
    }

    /// <summary>
    /// HotkeyConfig is a class, so the editor should work on a clone. Changing a shared instance
    /// would change the loaded settings too.
    /// </summary>
    public HotkeyConfig Clone() => new() { Key = Key, Modifiers = Modifiers };
}

/// <summary>
/// The application's settings, persisted in
/// <c>%APPDATA%\AutoFlowMacro\settings.json</c>. Unknown settings are ignored on
/// load (the standard leniency of <see cref="JsonSerializer"/>): adding keys here is
/// forward compatible.
/// </summary>
public sealed class AppSettings
{
    /// <summary>Cap on the entries in <see cref="RecentFiles"/>.</summary>
    public const int MaxRecentFiles = 10;

    // ---------- Boot ----------

    /// <summary>Language code set by the user; "" = automatic detection.</summary>
    public string Language { get; set; } = string.Empty;

    /// <summary>Default of "Record mouse moves" for a new macro.</summary>
    public bool RecordMouseMovesDefault { get; set; }

    /// <summary>Keep the variables between runs.</summary>
    public bool PersistVariablesAcrossRuns { get; set; }

    // ---------- Hotkeys ----------

    /// <summary><see cref="HotkeyConfig"/> of the record toggle. Default F9.</summary>
    public HotkeyConfig RecordToggle { get; set; } = new() { Key = Key.F9, Modifiers = HotkeyModifiers.None };

    /// <summary><see cref="HotkeyConfig"/> of the play toggle. Default F10.</summary>
    public HotkeyConfig PlayToggle { get; set; } = new() { Key = Key.F10, Modifiers = HotkeyModifiers.None };

    public double DefaultSpeedMultiplier { get; set; } = 1.0;

    // ---------- Files ----------

    /// <summary>Absolute MRU paths; capped at <see cref="MaxRecentFiles"/>.</summary>
    public List<string> RecentFiles { get; set; } = new();

    public bool AutoSaveEnabled { get; set; } = true;

    // ---------- Window ----------

    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }

    /// <summary>The window's size; null if not saved yet.</summary>
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }

    public bool WindowMaximized { get; set; }

    public bool TrayIconEnabled { get; set; }
    public bool CloseToTray { get; set; }

    // ---------- Side panels ----------

    public double? PaletteWidth { get; set; }
    public double? InspectorWidth { get; set; }

    // ---------- Theme ----------

    public int ThemePreference { get; set; }

    // ---------- Bridge (embedded API) ----------

    public bool BridgeEnabled { get; set; }

    /// <summary>The bridge's port and token.</summary>
    public int BridgePort { get; set; } = 6789;
    public string BridgeToken { get; set; } = string.Empty;

    /// <summary>The bridge's favorites.</summary>
    public List<string> BridgeFavorites { get; set; } = new();

    // ---------- Update check ----------

    /// <summary>Source of the update check.</summary>
    public string UpdateCheckUrl { get; set; } = string.Empty;

    // ---------- Session ----------

    public bool RestoreLastSession { get; set; } = true;

    /// <summary>Paths of the files open in the previous session.</summary>
    public List<string> OpenTabPaths { get; set; } = new();

    /// <summary>Index in <see cref="OpenTabPaths"/> of the tab that was active; -1 = none.</summary>
    public int ActiveTabIndex { get; set; } = -1;

    /// <summary>The timeline's zoom. 1.0 = 100%.</summary>
    public double TimelineZoom { get; set; } = 1.0;
}

/// <summary>Loads and saves <see cref="AppSettings"/> on disk.</summary>
public static class SettingsStore
{
    /// <summary>
    /// The path is rebuilt on every access. Load and Save therefore always agree on the file.
    /// </summary>
    public static string SettingsPath =>
        Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AutoFlowMacro"), "settings.json");

    /// <summary>
    /// Load never throws. A missing file, an unreadable file and bad JSON all yield a fresh
    /// instance with the defaults declared above.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath))
                return new AppSettings();
            var json = File.ReadAllText(SettingsPath);
            // The JSON literal null deserializes to null, which also falls back to the defaults.
            return JsonSerializer.Deserialize<AppSettings>(json, Options) ?? new AppSettings();
        }
        catch
        {
            return new AppSettings(); // corrupt settings → defaults, never break the start
        }
    }

    /// <summary>
    /// Every error is swallowed, so a caller cannot tell whether the write happened.
    /// </summary>
    public static void Save(AppSettings settings)
    {
        try
        {
            var dir = Path.GetDirectoryName(SettingsPath);
            // This is needed on the first save, when the folder does not exist yet. It does
            // nothing when the folder already exists.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, Options));
        }
        catch
        {
            // A disk failure must not break the session.
        }
    }

    // Enums (Key/HotkeyModifiers) are serialized as STRINGS (Key.F9 = 98 ≠ VK_F9 = 0x78;
    // storing them as ints would confuse them with virtual-key codes).
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };
}
