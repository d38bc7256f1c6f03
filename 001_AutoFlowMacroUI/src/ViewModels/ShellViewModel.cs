/*
 * Keeps the open macro tabs (MainViewModel), the active tab and one HookHost that is started here
 * and given to each tab this class creates. Changes to Tabs wire or unwire each tab's events and
 * re-raise the IsAny* flags, and the tabs' file, block and playback events are passed on through
 * the shell's own events. Opening a file reuses an empty, unchanged active tab. Closing a tab or
 * the window first asks about dirty tabs. TimelineZoom is clamped, stepped and written back to the
 * settings file on every change. Dispose tears down the tabs before the shared host.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using AutoFlowMacro.Core.Hooks;
using AutoFlowMacro.UI.Services;
using AutoFlowMacro.UI.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AutoFlowMacro.UI.ViewModels;

/// <summary>
/// The cluster of macro tabs — the data root of the tabbed window.
/// Owns the open tabs, the active one, and the shared HookHost.
/// </summary>
public partial class ShellViewModel : ObservableObject, IDisposable
{
    private readonly IFileDialogService _dialogs;
    private readonly IRegionCaptureService _regionCapture;
    private readonly IPointPickerService _pointPicker;
    private readonly HookHost _sharedHost;
    /// <summary>
    /// Zoom moves in 0.1 steps between 0.7 and 1.5 (70%–150%, since 1.0 = 100%); ApplySettingsToAll
    /// clamps stored values to the same range.
    /// </summary>
    private const double ZoomStep = 0.1, ZoomMin = 0.7, ZoomMax = 1.5;

    public ObservableCollection<MainViewModel> Tabs { get; } = new();

    [ObservableProperty]
    private MainViewModel? _activeTab;

    /// <summary>true if any tab is playing.</summary>
    public bool IsAnyPlaying => Tabs.Any(t => t.IsPlaying);

    /// <summary>true if any tab is recording.</summary>
    public bool IsAnyRecording => Tabs.Any(t => t.IsRecording);

    /// <summary>true if any tab has unsaved changes; closing the shell goes through them all.</summary>
    public bool IsAnyDirty => Tabs.Any(t => t.IsDirty);

    /// <summary>Passes on any tab's notice of a file opened or saved.</summary>
    public event Action<string>? FileOpenedOrSaved;

    /// <summary>Passes on the block a tab starts to run.</summary>
    public event Action<MacroBlockViewModel>? ExecutingBlockStarted;

    /// <summary>Passes on the end of a playback (message, whether it failed).</summary>
    public event Action<string, bool>? PlaybackEnded;

    public ShellViewModel(
        IFileDialogService dialogs,
        IRegionCaptureService regionCapture,
        IPointPickerService pointPicker)
    {
        _dialogs = dialogs;
        _regionCapture = regionCapture;
        _pointPicker = pointPicker;

        // The single host is created and started before any tab exists and is passed to every tab
        // AddNewTab builds; it is disposed only in Dispose.
        _sharedHost = new HookHost();
        _sharedHost.Start();

        // The handler is subscribed before AddNewTab so the first tab is wired like any later one;
        // the constructor always leaves one active tab.
        Tabs.CollectionChanged += OnTabsCollectionChanged;
        AddNewTab();
    }

    /// <summary>
    /// Adding or removing a tab can change any IsAny* result without the tab raising
    /// PropertyChanged, so all three are re-raised. A Reset from Tabs.Clear carries no OldItems,
    /// which is why Dispose unwires tabs itself.
    /// </summary>
    private void OnTabsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems is not null)
            foreach (MainViewModel t in e.NewItems) WireTab(t);
        if (e.OldItems is not null)
            foreach (MainViewModel t in e.OldItems) UnwireTab(t);

        OnPropertyChanged(nameof(IsAnyPlaying));
        OnPropertyChanged(nameof(IsAnyRecording));
        OnPropertyChanged(nameof(IsAnyDirty));
    }

    private void WireTab(MainViewModel tab)
    {
        tab.Shell = this;
        tab.PropertyChanged += OnTabPropertyChanged;
        tab.FileOpenedOrSaved += OnTabFileEvent;
        tab.ExecutingBlockStarted += OnTabExecutingBlockStarted;
        tab.PlaybackEnded += OnTabPlaybackEnded;
    }

    private void UnwireTab(MainViewModel tab)
    {
        tab.Shell = null;
        tab.PropertyChanged -= OnTabPropertyChanged;
        tab.FileOpenedOrSaved -= OnTabFileEvent;
        tab.ExecutingBlockStarted -= OnTabExecutingBlockStarted;
        tab.PlaybackEnded -= OnTabPlaybackEnded;
    }

    /// <summary>
    /// Only the three flags behind the IsAny* properties are relayed; other tab property changes
    /// are ignored.
    /// </summary>
    private void OnTabPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.IsPlaying):
                OnPropertyChanged(nameof(IsAnyPlaying));
                return;
            case nameof(MainViewModel.IsRecording):
                OnPropertyChanged(nameof(IsAnyRecording));
                return;
            case nameof(MainViewModel.IsDirty):
                OnPropertyChanged(nameof(IsAnyDirty));
                return;
        }
    }

    private void OnTabFileEvent(string path) => FileOpenedOrSaved?.Invoke(path);

    private void OnTabExecutingBlockStarted(MacroBlockViewModel vm) => ExecutingBlockStarted?.Invoke(vm);

    private void OnTabPlaybackEnded(string msg, bool isError) => PlaybackEnded?.Invoke(msg, isError);

    // ---------- tab management ----------

    [RelayCommand]
    private void NewTab() => AddNewTab();

    /// <summary>
    /// A cancelled dialog (null or empty path) does nothing. A load failure becomes a message box
    /// instead of escaping the command.
    /// </summary>
    [RelayCommand]
    private async Task OpenInNewTabUiAsync()
    {
        var path = _dialogs.AskOpenPath();
        if (string.IsNullOrEmpty(path))
            return;
        try
        {
            await OpenInNewTabAsync(path);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "AutoFlowMacro",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Applies settings to every tab and to the timeline's zoom.</summary>
    public void ApplySettingsToAll(AppSettings settings)
    {
        foreach (var tab in Tabs)
            tab.ApplySettings(settings);
        // A zero or negative stored zoom falls back to 1, then the result is clamped: 2.0 gives
        // 1.5 and 0.5 gives 0.7. When the value changes, OnTimelineZoomChanged saves it back.
        TimelineZoom = Math.Clamp(settings.TimelineZoom <= 0 ? 1 : settings.TimelineZoom,
                                  ZoomMin, ZoomMax);
    }

    private MainViewModel AddNewTab()
    {
        var tab = new MainViewModel(_dialogs, _regionCapture, _pointPicker, _sharedHost);
        Tabs.Add(tab);
        ActiveTab = tab;
        return tab;
    }

    /// <summary>Opens a file in a new tab; reuses the active one if it is empty and unchanged.</summary>
    public async Task OpenInNewTabAsync(string path)
    {
        // The active tab is reused only if it has no blocks and no unsaved changes; otherwise a
        // new tab is added and becomes active.
        MainViewModel target = ActiveTab is { Blocks.Count: 0, IsDirty: false }
            ? ActiveTab
            : AddNewTab();
        try
        {
            await target.LoadFromPathAsync(path);
        }
        catch
        {
            // An empty tab left by this failed attempt → removed if it is not the only one.
            if (ReferenceEquals(target, ActiveTab) && target.Blocks.Count == 0 && !target.IsDirty
                && Tabs.Count > 1)
            {
                RemoveTab(target);
            }
            // The exception is rethrown so the caller reports it; OpenInNewTabUiAsync shows it in
            // a message box.
            throw;
        }
    }

    [RelayCommand]
    private async Task CloseTabAsync(MainViewModel? tab)
    {
        tab ??= ActiveTab;
        if (tab is null)
            return;
        // A dirty tab closes only if its confirmation returns true; a clean tab closes without
        // asking.
        if (tab.IsDirty && !await tab.ConfirmDiscardDirtyAsync())
            return;
        RemoveTab(tab);
        // Closing the last tab replaces it with a fresh empty one, so this command never leaves
        // the shell without a tab.
        if (Tabs.Count == 0)
            AddNewTab();
    }

    private void RemoveTab(MainViewModel tab)
    {
        var index = Tabs.IndexOf(tab);
        if (index < 0)
            return;
        Tabs.Remove(tab);
        // The tab is disposed after Remove, so the CollectionChanged handler has already unwired
        // it.
        tab.Dispose();
        if (ReferenceEquals(ActiveTab, tab))
        {
            // Activation moves to the tab that now holds the same index, or to the last tab:
            // removing C (index 2) from [A, B, C] activates B.
            if (Tabs.Count == 0)
                ActiveTab = null;
            else
                ActiveTab = index < Tabs.Count ? Tabs[index] : Tabs[^1];
        }
    }

    /// <summary>
    /// Closing the window with several dirty tabs: one confirmation for each
    /// (activating it first so the dialog names the right file).
    /// </summary>
    public async Task<bool> ConfirmCloseAllAsync()
    {
        if (!IsAnyDirty)
            return true;

        // The dirty tabs are copied into a list before any dialog, so the loops below see a fixed
        // set even as confirmations change IsDirty.
        var snapshot = Tabs.Where(t => t.IsDirty).ToList();
        // With one dirty tab, that tab's own dialog is asked directly, with no summary prompt.
        if (snapshot.Count == 1)
        {
            ActiveTab = snapshot[0];
            return await snapshot[0].ConfirmDiscardDirtyAsync();
        }

        var l = LocalizationService.Instance;
        var question = MessageBox.Show(
            l.GetFormat("UnsavedTabsPrompt", snapshot.Count),
            l["UnsavedChangesTitle"], MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
        if (question == MessageBoxResult.Cancel)
            return false;
        // No discards everything: clearing IsDirty lets the caller close without further prompts.
        if (question == MessageBoxResult.No)
        {
            foreach (var tab in snapshot)
                tab.IsDirty = false;
            return true;
        }

        // Yes asks each dirty tab in turn, making it active first; the first refusal cancels the
        // whole close.
        foreach (var tab in snapshot)
        {
            ActiveTab = tab;
            if (!await tab.ConfirmDiscardDirtyAsync())
                return false;
        }
        return true;
    }

    // ---------- the shell's keyboard shortcuts ----------

    [RelayCommand]
    private void NextTab()
    {
        if (Tabs.Count < 2 || ActiveTab is null) return;
        var index = Tabs.IndexOf(ActiveTab);
        // Wraps forward: with 3 tabs, index 2 moves to 0.
        ActiveTab = Tabs[(index + 1) % Tabs.Count];
    }

    [RelayCommand]
    private void PreviousTab()
    {
        if (Tabs.Count < 2 || ActiveTab is null) return;
        var index = Tabs.IndexOf(ActiveTab);
        // Adding Tabs.Count keeps the dividend non-negative: from index 0 of 3, (0 − 1 + 3) % 3 =
        // 2.
        ActiveTab = Tabs[(index - 1 + Tabs.Count) % Tabs.Count];
    }

    [RelayCommand]
    private void ShowShortcuts()
    {
        var dialog = new ShortcutsDialog { Owner = Application.Current?.MainWindow };
        dialog.ShowDialog();
    }

    [RelayCommand]
    private void ShowStructure()
    {
        if (ActiveTab is null)
            return;
        var dialog = new MacroTreeDialog(ActiveTab.BuildScript()) { Owner = Application.Current?.MainWindow };
        dialog.ShowDialog();
    }

    // ---------- timeline zoom ----------

    [ObservableProperty]
    private double _timelineZoom = 1.0;

    /// <summary>
    /// Loading, changing and saving the whole file keeps the other settings on disk. Load and Save
    /// already swallow their own errors, and the catch covers anything left.
    /// </summary>
    partial void OnTimelineZoomChanged(double value)
    {
        // Persisted straight from the VM: load → change → save.
        try
        {
            var s = SettingsStore.Load();
            s.TimelineZoom = value;
            SettingsStore.Save(s);
        }
        catch { }
    }

    /// <summary>
    /// Rounding to two places stops floating-point drift, so 0.7 + 0.1 is stored as 0.8 before the
    /// cap at ZoomMax. ZoomOut does the same before the floor at ZoomMin.
    /// </summary>
    [RelayCommand]
    private void ZoomIn() => TimelineZoom = Math.Min(ZoomMax, Math.Round(TimelineZoom + ZoomStep, 2));

    [RelayCommand]
    private void ZoomOut() => TimelineZoom = Math.Max(ZoomMin, Math.Round(TimelineZoom - ZoomStep, 2));

    [RelayCommand]
    private void ZoomReset() => TimelineZoom = 1.0;

    /// <summary>
    /// The handler is removed first so Clear triggers nothing. Each tab is unwired and disposed
    /// from a copy of the list, and the shared host is disposed only after every tab.
    /// </summary>
    public void Dispose()
    {
        Tabs.CollectionChanged -= OnTabsCollectionChanged;
        foreach (var tab in Tabs.ToList())
        {
            UnwireTab(tab);
            tab.Dispose();
        }
        Tabs.Clear();
        _sharedHost.Dispose();
    }
}
