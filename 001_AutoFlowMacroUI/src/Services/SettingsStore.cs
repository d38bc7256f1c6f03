using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Input;

namespace AutoFlowMacro.UI.Services;

/// <summary>
/// Hotkey global: tecla (WPF <see cref="Key"/>) + modificadores bit-flag. Serializable
/// como parte de <see cref="AppSettings"/>; <see cref="Display"/> es la etiqueta que el
/// editor muestra con la tecla en su forma <c>.ToString()</c>.
/// </summary>
public sealed class HotkeyConfig
{
    /// <summary>Tecla. <c>Key.None</c> = hotkey desactivado.</summary>
    public Key Key { get; set; } = Key.None;
    public HotkeyModifiers Modifiers { get; set; } = HotkeyModifiers.None;

    /// <summary>Texto localizado de "ninguno" si <see cref="Key"/> es <c>Key.None</c>.</summary>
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
            parts.Add(Key.ToString());
            return string.Join(" + ", parts);
        }
    }

    public HotkeyConfig Clone() => new() { Key = Key, Modifiers = Modifiers };
}

/// <summary>
/// Settings de la aplicación, persistidos en
/// <c>%APPDATA%\AutoFlowMacro\settings.json</c>. Settings desconocidos se ignoran al
/// cargar (leniencia estándar de <see cref="JsonSerializer"/>): añadir claves aquí es
/// compatible hacia delante.
/// </summary>
public sealed class AppSettings
{
    /// <summary>Tope de entradas en <see cref="RecentFiles"/>.</summary>
    public const int MaxRecentFiles = 10;

    // ---------- Boot ----------

    /// <summary>Código de idioma fijado por el usuario; "" = deteccion automatica.</summary>
    public string Language { get; set; } = string.Empty;

    /// <summary>Default de "Capturar movimientos del ratón" para el macro nuevo.</summary>
    public bool RecordMouseMovesDefault { get; set; }

    /// <summary>Conservar las variables entre ejecuciones.</summary>
    public bool PersistVariablesAcrossRuns { get; set; }

    // ---------- Hotkeys ----------

    /// <summary><see cref="HotkeyConfig"/> del toggle de grabación. Default F9.</summary>
    public HotkeyConfig RecordToggle { get; set; } = new() { Key = Key.F9, Modifiers = HotkeyModifiers.None };

    /// <summary><see cref="HotkeyConfig"/> del toggle de reproducción. Default F10.</summary>
    public HotkeyConfig PlayToggle { get; set; } = new() { Key = Key.F10, Modifiers = HotkeyModifiers.None };

    public double DefaultSpeedMultiplier { get; set; } = 1.0;

    // ---------- Archivos ----------

    /// <summary>Paths absolutos MRU; tope en <see cref="MaxRecentFiles"/>.</summary>
    public List<string> RecentFiles { get; set; } = new();

    public bool AutoSaveEnabled { get; set; } = true;

    // ---------- Ventana ----------

    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }

    /// <summary>Tamaño de la ventana; null si no se ha guardado.</summary>
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }

    public bool WindowMaximized { get; set; }

    public bool TrayIconEnabled { get; set; }
    public bool CloseToTray { get; set; }

    // ---------- Paneles laterales ----------

    public double? PaletteWidth { get; set; }
    public double? InspectorWidth { get; set; }

    // ---------- Tema ----------

    public int ThemePreference { get; set; }

    // ---------- Bridge (API embebida) ----------

    public bool BridgeEnabled { get; set; }

    /// <summary>Puerto y token del bridge.</summary>
    public int BridgePort { get; set; } = 6789;
    public string BridgeToken { get; set; } = string.Empty;

    /// <summary>Favoritos del bridge.</summary>
    public List<string> BridgeFavorites { get; set; } = new();

    // ---------- Update check ----------

    /// <summary>Origen del chequeo de actualizaciones.</summary>
    public string UpdateCheckUrl { get; set; } = string.Empty;

    // ---------- Sesión ----------

    public bool RestoreLastSession { get; set; } = true;

    /// <summary>Paths de los archivos abiertos en la sesión anterior.</summary>
    public List<string> OpenTabPaths { get; set; } = new();

    /// <summary>Índice en <see cref="OpenTabPaths"/> de la pestaña que estaba activa; -1 = ninguna.</summary>
    public int ActiveTabIndex { get; set; } = -1;

    /// <summary>Zoom del timeline. 1.0 = 100%.</summary>
    public double TimelineZoom { get; set; } = 1.0;
}

/// <summary>Carga y guarda <see cref="AppSettings"/> en disco.</summary>
public static class SettingsStore
{
    public static string SettingsPath =>
        Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AutoFlowMacro"), "settings.json");

    public static AppSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath))
                return new AppSettings();
            var json = File.ReadAllText(SettingsPath);
            return JsonSerializer.Deserialize<AppSettings>(json, Options) ?? new AppSettings();
        }
        catch
        {
            return new AppSettings(); // settings corrompidos → defaults, no romper el arranque
        }
    }

    public static void Save(AppSettings settings)
    {
        try
        {
            var dir = Path.GetDirectoryName(SettingsPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, Options));
        }
        catch
        {
            // Fallo de disco no debe romper la sesión.
        }
    }

    // Enums (Key/HotkeyModifiers) se serializan como STRING (Key.F9 = 98 ≠ VK_F9 = 0x78;
    // guardarlos como int los confundiría con códigos virtuales).
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };
}
