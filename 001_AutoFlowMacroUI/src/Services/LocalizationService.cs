using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace AutoFlowMacro.UI.Services;

/// <summary>
/// Runtime language switching implemented as JSON string packs
/// (<c>Resources/Localization/{lang}.json</c>) next to the application assembly.
/// English is the always-available fallback; a missing key falls back to English, a
/// missing key in <em>English</em> itself shows <c>[Key]</c> so untranslated gaps never
/// crash the UI.
/// </summary>
public class LocalizationService : INotifyPropertyChanged
{
    /// <summary>
    /// Built when the type is first touched. The constructor reads pack files from disk, so the
    /// first access to Instance pays for that I/O.
    /// </summary>
    private static readonly LocalizationService _instance = new LocalizationService();
    public static LocalizationService Instance => _instance;

    /// <summary>
    /// Raised for <see cref="CurrentLanguage"/> and for the indexer (<c>Item[]</c>) so that every
    /// <c>{Binding [Key]}</c> re-reads its string after a language change.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    private Dictionary<string, string> _strings = new();
    private Dictionary<string, string> _englishStrings = new();

    private string _currentLanguage = "en";
    public string CurrentLanguage
    {
        get => _currentLanguage;
        set
        {
            // Setting the same code again does nothing. LoadLanguage may settle on "en" instead of
            // the requested code, so CurrentLanguage can differ from the value just assigned.
            if (_currentLanguage != value)
            {
                LoadLanguage(value);
                OnPropertyChanged(nameof(CurrentLanguage));
                OnPropertyChanged("Item[]"); // the indexer's property name, so bindings flush
            }
        }
    }

    public string this[string key]
    {
        get
        {
            // When the active pack is English, _strings and _englishStrings are the same
            // dictionary, so this second lookup repeats the first. A key in neither pack, e.g.
            // "Save", yields "[Save]".
            if (_strings.TryGetValue(key, out var value)) return value;
            if (_englishStrings.TryGetValue(key, out var englishValue)) return englishValue;
            return $"[{key}]";
        }
    }

    private LocalizationService()
    {
        // Fallback pack always loads eagerly so a partial translation can still find a key.
        _englishStrings = LoadStrings("en") ?? new Dictionary<string, string>();

        // Region variants share one pack: both ko-KR and ko map to "ko". Any code without a file
        // falls back to English.
        var culture = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        LoadLanguage(culture);
    }

    /// <summary>Loads <paramref name="langCode"/>'s pack (<c>en</c>, <c>ko</c>, …); unknown/missing codes fall back to English.</summary>
    public void LoadLanguage(string langCode)
    {
        try
        {
            if (langCode == "en")
            {
                // Shares the English dictionary instance rather than reloading it from disk.
                _strings = _englishStrings;
                _currentLanguage = "en";
            }
            else
            {
                var loadedStrings = LoadStrings(langCode);
                // Null covers a missing folder, a missing file, unreadable or malformed JSON, and
                // a file holding JSON null.
                if (loadedStrings == null)
                {
                    _strings = _englishStrings;
                    _currentLanguage = "en";
                }
                else
                {
                    _strings = loadedStrings;
                    _currentLanguage = langCode;
                }
            }
        }
        catch
        {
            _strings = _englishStrings;
            _currentLanguage = "en";
        }
        // Raised even when the request fell back to English, so bindings always re-read. From the
        // constructor it reaches no subscribers yet.
        OnPropertyChanged("Item[]"); // the indexer's property name, so every {Binding [Key]} re-reads
    }

    private static Dictionary<string, string>? LoadStrings(string langCode)
    {
        var directory = BundledPackDirectory;
        if (directory == null) return null;
        var path = Path.Combine(directory, $"{langCode}.json");
        if (!File.Exists(path)) return null;
        try
        {
            var json = File.ReadAllText(path);
            // A single non-string value, such as a number, makes the whole pack fail to
            // deserialize, and the catch below drops it.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Every language pack file present under Resources/Localization (for a language switcher).</summary>
    public IReadOnlyList<string> GetAvailableLanguageCodes()
    {
        var directory = BundledPackDirectory;
        if (directory == null || !Directory.Exists(directory)) return Array.Empty<string>();
        // The list includes "en" itself. Codes are ordered case-insensitively.
        return Directory.GetFiles(directory, "*.json")
            .Select(Path.GetFileNameWithoutExtension)
            .Where(name => !string.IsNullOrEmpty(name))
            .Cast<string>()
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public string GetFormat(string key, params object[] args)
    {
        var format = this[key];
        // Throws FormatException if the translated text has unbalanced braces or references more
        // arguments than were passed. The "[Key]" fallback has no braces, so it always formats.
        return string.Format(format, args);
    }

    protected void OnPropertyChanged(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>The <c>Resources/Localization</c> folder beside the application assembly; null when the assembly location is unknown.</summary>
    private static string? BundledPackDirectory
    {
        get
        {
            var assemblyDirectory = Path.GetDirectoryName(typeof(LocalizationService).Assembly.Location);
            if (assemblyDirectory == null) return null;
            return Path.Combine(assemblyDirectory, "Resources", "Localization");
        }
    }
}
