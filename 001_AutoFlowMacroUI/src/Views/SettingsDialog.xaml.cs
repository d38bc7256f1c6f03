/*
 * Edits application settings in a modal window without touching the caller's object until Save.
 * The constructor builds a draft from the current settings, and each handler changes that draft
 * and then redraws the controls from it, or reads the controls back into it. Save hands the draft
 * out through Result; Cancel leaves Result null and restores the theme captured at construction,
 * because theme changes are previewed live. Clearing recent files and autosaves, and exporting or
 * importing settings, run at once through SettingsStore, the file system and JSON files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using AutoFlowMacro.UI.Services;

namespace AutoFlowMacro.UI.Views;

public partial class SettingsDialog : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Working copy that every handler edits; it reaches the caller only through Result when Save
    /// is clicked.
    /// </summary>
    private readonly AppSettings _draft;
    /// <summary>
    /// Theme at open time, kept so Cancel can undo the live preview that OnThemeChanged applies.
    /// </summary>
    private readonly int _originalTheme;
    /// <summary>
    /// Language in effect when the dialog opened; it is selected when the draft's Language is null
    /// or empty.
    /// </summary>
    private readonly string _activeLanguage = LocalizationService.Instance.CurrentLanguage;

    /// <summary>
    /// Null until Save; Cancel sets it to null explicitly.
    /// </summary>
    public AppSettings? Result { get; private set; }

    public SettingsDialog(AppSettings current)
    {
        // The named controls exist only after InitializeComponent, so it must run before
        // RenderLanguages and Render.
        InitializeComponent();
        _originalTheme = current.ThemePreference;
        // Hotkeys are set from Clone results rather than assigned directly, so edits in this
        // dialog replace the draft's hotkey values instead of writing to the caller's.
        _draft = new AppSettings
        {
            RecordToggle = current.RecordToggle.Clone(),
            PlayToggle = current.PlayToggle.Clone(),
            RecordMouseMovesDefault = current.RecordMouseMovesDefault,
            DefaultSpeedMultiplier = current.DefaultSpeedMultiplier,
            Language = current.Language,
            AutoSaveEnabled = current.AutoSaveEnabled,
            TrayIconEnabled = current.TrayIconEnabled,
            CloseToTray = current.CloseToTray,
            RestoreLastSession = current.RestoreLastSession,
            ThemePreference = current.ThemePreference,
            BridgeEnabled = current.BridgeEnabled,
            BridgePort = current.BridgePort,
            UpdateCheckUrl = current.UpdateCheckUrl,
            PersistVariablesAcrossRuns = current.PersistVariablesAcrossRuns,
            // What the dialog does not edit is carried over, so Save keeps it. The favorites stay
            // the same list because the bridge holds it.
            RecentFiles = current.RecentFiles,
            BridgeToken = current.BridgeToken,
            BridgeFavorites = current.BridgeFavorites,
            OpenTabPaths = current.OpenTabPaths,
            ActiveTabIndex = current.ActiveTabIndex,
            WindowLeft = current.WindowLeft,
            WindowTop = current.WindowTop,
            WindowWidth = current.WindowWidth,
            WindowHeight = current.WindowHeight,
            WindowMaximized = current.WindowMaximized,
            PaletteWidth = current.PaletteWidth,
            InspectorWidth = current.InspectorWidth,
            TimelineZoom = current.TimelineZoom
        };
        // Languages are filled first so the combo has items; Render itself never touches the
        // language list.
        RenderLanguages();
        Render();
    }

    /// <summary>
    /// Native display names by language code, compared case-insensitively; a code not listed here
    /// is shown as the raw code.
    /// </summary>
    private static readonly Dictionary<string, string> KnownNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["en"] = "English",   ["ko"] = "한국어",     ["ja"] = "日本語",  ["zh"] = "中文",
        ["de"] = "Deutsch",   ["fr"] = "Français",   ["it"] = "Italiano", ["pt"] = "Português",
        ["ru"] = "Русский",   ["es"] = "Español",    ["nl"] = "Nederlands", ["pl"] = "Polski",
        ["tr"] = "Türkçe",    ["sv"] = "Svenska",    ["da"] = "Dansk",      ["fi"] = "Suomi",
        ["cs"] = "Čeština",   ["hu"] = "Magyar",     ["ar"] = "العربية",   ["he"] = "עברית",
        ["hi"] = "हिन्दी",     ["vi"] = "Tiếng Việt", ["th"] = "ไทย",        ["id"] = "Bahasa Indonesia",
    };

    /// <summary>
    /// Rebuilds the language list from the codes LocalizationService offers and selects the draft's
    /// language. Each item keeps its code in Tag, which Save reads back. For example, codes
    /// ["en","ko"] and a draft of "KO" select index 1; a draft code that is not offered leaves
    /// index 0 selected.
    /// </summary>
    private void RenderLanguages()
    {
        LanguageCombo.Items.Clear();
        IReadOnlyList<string> codes = LocalizationService.Instance.GetAvailableLanguageCodes();
        string? currentDraft = string.IsNullOrEmpty(_draft.Language) ? _activeLanguage : _draft.Language;
        int selected = 0;
        int index = 0;
        foreach (string code in codes)
        {
            string display = KnownNames.TryGetValue(code, out string? n) ? n! : code;
            LanguageCombo.Items.Add(new ComboBoxItem { Content = display, Tag = code });
            if (string.Equals(code, currentDraft, StringComparison.OrdinalIgnoreCase))
                selected = index;
            index++;
        }
        // With no codes, -1 clears the selection, so Save leaves the draft's Language unchanged.
        LanguageCombo.SelectedIndex = codes.Count > 0 ? selected : -1;
    }

    private void Render()
    {
        RecordHotkeyBox.Text = _draft.RecordToggle.Display;
        PlayHotkeyBox.Text = _draft.PlayToggle.Display;
        RecordMouseMovesCheckBox.IsChecked = _draft.RecordMouseMovesDefault;
        DefaultSpeedBox.Value = _draft.DefaultSpeedMultiplier;
        AutoSaveCheckBox.IsChecked = _draft.AutoSaveEnabled;
        TrayIconCheckBox.IsChecked = _draft.TrayIconEnabled;
        CloseToTrayCheckBox.IsChecked = _draft.CloseToTray;
        RestoreLastSessionCheckBox.IsChecked = _draft.RestoreLastSession;
        // The theme combo has three entries; an out-of-range stored value such as 5 shows as 2.
        ThemeCombo.SelectedIndex = Math.Clamp(_draft.ThemePreference, 0, 2);
        BridgeEnabledCheckBox.IsChecked = _draft.BridgeEnabled;
        BridgePortBox.Value = _draft.BridgePort;
        UpdateCheckUrlBox.Text = _draft.UpdateCheckUrl ?? string.Empty;
        PersistVariablesCheckBox.IsChecked = _draft.PersistVariablesAcrossRuns;
    }

    /// <summary>
    /// Selecting the whole text on focus makes clear that the next key press replaces the binding.
    /// </summary>
    private void OnHotkeyFocus(object sender, RoutedEventArgs e)
    {
        ((TextBox)sender).SelectAll();
    }

    /// <summary>
    /// Records a hotkey from a key press in one of the two hotkey boxes, whose Tag names the slot
    /// to change. Backspace clears the slot, a modifier pressed alone is ignored, and any other key
    /// is stored with the modifiers held at that moment.
    /// </summary>
    private void OnHotkeyKeyDown(object sender, KeyEventArgs e)
    {
        // Marking the event handled stops the TextBox from inserting the typed character, so the
        // box shows only the Display text that Render writes.
        e.Handled = true;
        string slot = (string)((TextBox)sender).Tag!;
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey; for Alt+F4
        // this yields F4.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;

        if (key == Key.Back)
        {
            SetSlot(slot, new HotkeyConfig { Key = Key.None, Modifiers = HotkeyModifiers.None });
            Render();
            return;
        }

        // Ignoring modifiers alone lets the user hold Ctrl or Shift first without saving a bare
        // modifier as the hotkey.
        if (IsModifierOnly(key))
            return;

        // Example: holding Ctrl and Shift while pressing F9 stores Key F9 with Control | Shift.
        HotkeyModifiers mods = HotkeyModifiers.None;
        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0) mods |= HotkeyModifiers.Control;
        if ((Keyboard.Modifiers & ModifierKeys.Alt)     != 0) mods |= HotkeyModifiers.Alt;
        if ((Keyboard.Modifiers & ModifierKeys.Shift)   != 0) mods |= HotkeyModifiers.Shift;
        if ((Keyboard.Modifiers & ModifierKeys.Windows) != 0) mods |= HotkeyModifiers.Win;

        SetSlot(slot, new HotkeyConfig { Key = key, Modifiers = mods });
        Render();
    }

    /// <summary>
    /// Only the tags "record" and "play" are recognised; a box with any other tag changes nothing.
    /// </summary>
    private void SetSlot(string slot, HotkeyConfig cfg)
    {
        if (slot == "record") _draft.RecordToggle = cfg;
        else if (slot == "play") _draft.PlayToggle = cfg;
    }

    private static bool IsModifierOnly(Key key) =>
        key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift
            or Key.LWin or Key.RWin
            or Key.System;

    /// <summary>
    /// Replaces the hotkeys, language, theme, tray, autosave, playback and bridge settings with the
    /// values of a new AppSettings. The update URL, variable persistence and the carried-over
    /// fields keep their draft values.
    /// </summary>
    private void OnResetClick(object sender, RoutedEventArgs e)
    {
        AppSettings defaults = new AppSettings();
        _draft.RecordToggle = defaults.RecordToggle;
        _draft.PlayToggle = defaults.PlayToggle;
        _draft.RecordMouseMovesDefault = defaults.RecordMouseMovesDefault;
        _draft.DefaultSpeedMultiplier = defaults.DefaultSpeedMultiplier;
        _draft.Language = defaults.Language;
        _draft.AutoSaveEnabled = defaults.AutoSaveEnabled;
        _draft.TrayIconEnabled = defaults.TrayIconEnabled;
        _draft.CloseToTray = defaults.CloseToTray;
        _draft.RestoreLastSession = defaults.RestoreLastSession;
        _draft.ThemePreference = defaults.ThemePreference;
        _draft.BridgeEnabled = defaults.BridgeEnabled;
        _draft.BridgePort = defaults.BridgePort;
        // The language list is rebuilt because the reset language may differ from the current one;
        // an empty default falls back to the language active when the dialog opened.
        RenderLanguages();
        // Setting the theme index here fires OnThemeChanged, so the default theme is previewed at
        // once.
        Render();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        Result = null;
        DialogResult = false;
        // Restores the theme captured at construction, undoing any preview applied while the
        // dialog was open.
        App.ApplyTheme(_originalTheme);
        Close();
    }

    private void OnThemeChanged(object sender, SelectionChangedEventArgs e)
    {
        // Render sets the theme index inside the constructor, before the window has loaded; this
        // guard keeps that first assignment from applying a theme.
        if (!IsLoaded) return;
        App.ApplyTheme(Math.Clamp(ThemeCombo.SelectedIndex, 0, 2));
    }

    private void OnRunHistoryClick(object sender, RoutedEventArgs e)
    {
        var dlg = new RunHistoryDialog { Owner = this };
        dlg.ShowDialog();
    }

    /// <summary>
    /// Asks for confirmation, empties the stored recent-file list and reports how many entries it
    /// held.
    /// </summary>
    private void OnClearRecentFilesClick(object sender, RoutedEventArgs e)
    {
        var loc = LocalizationService.Instance;
        if (MessageBox.Show(this, loc["ClearRecentFilesConfirm"], "AutoFlowMacro", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // This path reads and writes the stored settings directly, so clearing takes effect at
        // once even if the dialog is later cancelled. The draft's list, which is the window's own,
        // is cleared too, so the Recent menu empties at once and a following Save does not write
        // the old list back.
        var current = SettingsStore.Load();
        // The count comes from the stored settings, not from the draft.
        var removed = current.RecentFiles?.Count ?? 0;
        current.RecentFiles = new List<string>();
        SettingsStore.Save(current);
        _draft.RecentFiles.Clear();
        MessageBox.Show(this, loc.GetFormat("ClearRecentFilesDone", removed), "AutoFlowMacro", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Deletes the untitled autosave and up to five autosave slots for each stored recent file,
    /// then reports how many files were removed. A file that fails to delete is skipped and not
    /// counted.
    /// </summary>
    private void OnClearAutosavesClick(object sender, RoutedEventArgs e)
    {
        var loc = LocalizationService.Instance;
        if (MessageBox.Show(this, loc["ClearAutosavesConfirm"], "AutoFlowMacro", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        int deleted = 0;
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AutoFlowMacro", "autosave");
            string untitled = Path.Combine(dir, "Untitled.autosave.json");
            if (File.Exists(untitled)) { File.Delete(untitled); deleted++; }
        }
        catch { }
        var settings = SettingsStore.Load();
        // Recent files come from the stored settings, so after the list has been cleared only the
        // untitled autosave is found.
        foreach (string recent in settings.RecentFiles ?? new List<string>())
        {
            for (int slot = 1; slot <= 5; slot++)
            {
                // Slot 1 has no number in its name: for "C:\m\a.afm", slot 1 is
                // "C:\m\a.afm.autosave.json" and slot 3 is "C:\m\a.afm.autosave.3.json".
                string path = slot == 1
                    ? recent + ".autosave.json"
                    : recent + ".autosave." + slot + ".json";
                try { if (File.Exists(path)) { File.Delete(path); deleted++; } } catch { }
            }
        }
        MessageBox.Show(this, loc.GetFormat("ClearAutosavesDone", deleted), "AutoFlowMacro", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OnExportSettingsClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "JSON|*.json", FileName = "autoflowmacro-settings.json" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Control values are copied into the draft first, so the file holds what is on screen,
            // including changes not yet saved.
            ApplyControlsToDraft();
            // Serializes the whole draft, including the fields the dialog carries over without
            // editing.
            string json = System.Text.Json.JsonSerializer.Serialize(_draft, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(dialog.FileName, json);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "AutoFlowMacro", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Copies the edited settings from a chosen JSON file into the draft and shows them. Fields the
    /// file omits take whatever value a new AppSettings has; the update URL, variable persistence
    /// and carried-over fields are not taken from the file.
    /// </summary>
    private void OnImportSettingsClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "JSON|*.json" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            string json = File.ReadAllText(dialog.FileName);
            AppSettings? imported = System.Text.Json.JsonSerializer.Deserialize<AppSettings>(json);
            // A file holding the JSON literal null deserializes to null and is ignored silently; a
            // malformed file throws and its message is shown.
            if (imported == null) return;
            _draft.RecordMouseMovesDefault = imported.RecordMouseMovesDefault;
            _draft.DefaultSpeedMultiplier = imported.DefaultSpeedMultiplier;
            _draft.Language = imported.Language;
            _draft.AutoSaveEnabled = imported.AutoSaveEnabled;
            _draft.TrayIconEnabled = imported.TrayIconEnabled;
            _draft.CloseToTray = imported.CloseToTray;
            _draft.RestoreLastSession = imported.RestoreLastSession;
            _draft.ThemePreference = imported.ThemePreference;
            _draft.BridgeEnabled = imported.BridgeEnabled;
            _draft.BridgePort = imported.BridgePort;
            // Null hotkeys in the file leave the draft's hotkeys unchanged.
            if (imported.RecordToggle != null) _draft.RecordToggle = imported.RecordToggle.Clone();
            if (imported.PlayToggle != null) _draft.PlayToggle = imported.PlayToggle.Clone();
            ApplyDraftToControls();
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "AutoFlowMacro", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Reads every editable control into the draft, using the same rules as OnSaveClick.
    /// </summary>
    private void ApplyControlsToDraft()
    {
        _draft.RecordMouseMovesDefault = RecordMouseMovesCheckBox.IsChecked == true;
        // An empty speed box becomes 1.0.
        _draft.DefaultSpeedMultiplier = DefaultSpeedBox.Value ?? 1.0;
        _draft.AutoSaveEnabled = AutoSaveCheckBox.IsChecked == true;
        _draft.TrayIconEnabled = TrayIconCheckBox.IsChecked == true;
        _draft.CloseToTray = CloseToTrayCheckBox.IsChecked == true;
        _draft.RestoreLastSession = RestoreLastSessionCheckBox.IsChecked == true;
        _draft.ThemePreference = Math.Clamp(ThemeCombo.SelectedIndex, 0, 2);
        _draft.BridgeEnabled = BridgeEnabledCheckBox.IsChecked == true;
        // An empty port becomes 6789, and other values are clamped to 1024–65535: 80 becomes 1024
        // and 70000 becomes 65535.
        _draft.BridgePort = (int)Math.Clamp(BridgePortBox.Value ?? 6789, 1024, 65535);
        _draft.UpdateCheckUrl = UpdateCheckUrlBox.Text?.Trim() ?? string.Empty;
        _draft.PersistVariablesAcrossRuns = PersistVariablesCheckBox.IsChecked == true;
        // With no language selected, the draft keeps its previous Language.
        if (LanguageCombo.SelectedItem is ComboBoxItem cbi)
            _draft.Language = (string)cbi.Tag!;
    }

    /// <summary>
    /// Pushes the imported draft fields into the controls and selects the language whose Tag
    /// matches, ignoring case.
    /// </summary>
    private void ApplyDraftToControls()
    {
        RecordMouseMovesCheckBox.IsChecked = _draft.RecordMouseMovesDefault;
        DefaultSpeedBox.Value = _draft.DefaultSpeedMultiplier;
        AutoSaveCheckBox.IsChecked = _draft.AutoSaveEnabled;
        TrayIconCheckBox.IsChecked = _draft.TrayIconEnabled;
        CloseToTrayCheckBox.IsChecked = _draft.CloseToTray;
        RestoreLastSessionCheckBox.IsChecked = _draft.RestoreLastSession;
        ThemeCombo.SelectedIndex = Math.Clamp(_draft.ThemePreference, 0, 2);
        BridgeEnabledCheckBox.IsChecked = _draft.BridgeEnabled;
        BridgePortBox.Value = _draft.BridgePort;
        foreach (var obj in LanguageCombo.Items)
        {
            // A null Language is compared as an empty string; if no item matches, the current
            // selection stays.
            if (obj is ComboBoxItem cbi && string.Equals(cbi.Tag?.ToString(), _draft.Language ?? "", StringComparison.OrdinalIgnoreCase))
            { LanguageCombo.SelectedItem = cbi; return; }
        }
    }

    /// <summary>
    /// Reads the controls into the draft with the same rules as ApplyControlsToDraft and publishes
    /// it as Result. The theme is not reapplied here because the preview already applied it.
    /// </summary>
    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        _draft.RecordMouseMovesDefault = RecordMouseMovesCheckBox.IsChecked == true;
        _draft.DefaultSpeedMultiplier = DefaultSpeedBox.Value ?? 1.0;
        _draft.AutoSaveEnabled = AutoSaveCheckBox.IsChecked == true;
        _draft.TrayIconEnabled = TrayIconCheckBox.IsChecked == true;
        _draft.CloseToTray = CloseToTrayCheckBox.IsChecked == true;
        _draft.RestoreLastSession = RestoreLastSessionCheckBox.IsChecked == true;
        _draft.ThemePreference = Math.Clamp(ThemeCombo.SelectedIndex, 0, 2);
        _draft.BridgeEnabled = BridgeEnabledCheckBox.IsChecked == true;
        _draft.BridgePort = (int)Math.Clamp(BridgePortBox.Value ?? 6789, 1024, 65535);
        _draft.UpdateCheckUrl = UpdateCheckUrlBox.Text?.Trim() ?? string.Empty;
        _draft.PersistVariablesAcrossRuns = PersistVariablesCheckBox.IsChecked == true;
        if (LanguageCombo.SelectedItem is ComboBoxItem cbi)
            _draft.Language = (string)cbi.Tag!;
        Result = _draft;
        // DialogResult true makes ShowDialog return true, which tells the caller that Result is
        // set.
        DialogResult = true;
        Close();
    }
}
