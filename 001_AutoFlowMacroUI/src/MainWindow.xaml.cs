/*
 * Hosts the main editor window. It builds the shell view model with its file-dialog,
 * region-capture and point-picker services, then forwards shell and active-tab events to the
 * timeline list, the recording indicator, the tray icon and the local bridge. One settings object,
 * _settings, is changed in place by the handlers and written back through SettingsStore on file
 * open or save, on a settings change, when a bridge token is created and on close. The tray, the
 * bridge and the hotkeys are created or torn down by the Sync and Register methods, which run
 * again after the settings dialog. Run requests from the tray, the bridge and the scheduler all
 * reach the tabs through the dispatcher. Bridge and scheduled runs are refused while any tab plays
 * or records or a headless run is still going.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using AutoFlowMacro.Core.Vision;
using AutoFlowMacro.Core.Models;
using AutoFlowMacro.Core.Scheduling;
using AutoFlowMacro.UI.Behaviors;
using AutoFlowMacro.UI.ViewModels;
using AutoFlowMacro.UI.Services;
using AutoFlowMacro.UI.Views;

namespace AutoFlowMacro.UI;

public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Owns every tab. It is the window's DataContext and is disposed in OnClosed.
    /// </summary>
    private readonly ShellViewModel _shell;
    /// <summary>
    /// The tab whose PropertyChanged is currently subscribed. It is kept so the handler can be
    /// detached when the active tab changes or the window closes, and a tab that is no longer
    /// active stops driving focus and scrolling.
    /// </summary>
    private MainViewModel? _wiredActiveTab;
    /// <summary>
    /// The one settings object that handlers change and save. OnSettingsClick replaces it with the
    /// dialog's result, so the lambdas below read this field at call time instead of holding the
    /// old object.
    /// </summary>
    private AppSettings _settings = SettingsStore.Load();
    /// <summary>
    /// Created in OnLoaded with this window. Until then, RegisterHotkeys and TryRegister return
    /// without doing anything.
    /// </summary>
    private HotkeyService? _hotkeys;
    /// <summary>
    /// Ids returned by Register, kept so RegisterHotkeys can release the previous bindings before
    /// registering the current ones.
    /// </summary>
    private readonly List<int> _hotkeyIds = new();
    /// <summary>
    /// Null while the tray icon is disabled. SyncTrayIcon creates it or disposes it.
    /// </summary>
    private TrayIconService? _tray;
    /// <summary>
    /// Built by SyncBridge on the first enable and kept from then on; disabling the bridge only
    /// stops it.
    /// </summary>
    private LocalBridgeService? _bridge;
    /// <summary>The bridge's last headless run; while it runs, no other run is started.</summary>
    private Task? _headlessRun;
    /// <summary>
    /// Handed to the scheduler through a getter lambda, so reloading this field after the scheduler
    /// dialog changes what the scheduler sees.
    /// </summary>
    private List<ScheduledTask> _schedules = ScheduleStore.Load();
    private SchedulerService? _scheduler;

    /// <summary>
    /// Settings are applied to the shell before any tab is wired, and every subscription is in
    /// place before DataContext is set. The scheduler is created here but only started at the end
    /// of OnLoaded, after recovery and session restore.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        // A single GDI capture instance is given to the region-capture service.
        var capture = new GdiScreenCapture();
        _shell = new ShellViewModel(
            new FileDialogService(),
            new RegionCaptureService(capture),
            new PointPickerService());
        _shell.ApplySettingsToAll(_settings);
        _shell.FileOpenedOrSaved += OnFileSavedOrLoaded;
        _shell.ExecutingBlockStarted += OnExecutingBlockStarted;
        _shell.PlaybackEnded += OnPlaybackEnded;
        _shell.PropertyChanged += OnShellPropertyChanged;
        // Subscribes to the first active tab; later changes of the active tab arrive through
        // OnShellPropertyChanged.
        WireActiveTabSubscriptions();
        DataContext = _shell;

        // Rebuild the tray menu when the UI language changes.
        AutoFlowMacro.UI.Services.LocalizationService.Instance.PropertyChanged += (_, e) =>
        {
            // "Item[]" is the name raised when indexer bindings change. The tray menu labels come
            // from the localization indexer, so a language switch needs a menu rebuild.
            if (e.PropertyName == "Item[]")
            {
                _tray?.RebuildMenu();
            }
        };

        // Both read _settings as it was loaded, and both run again after the settings dialog is
        // confirmed.
        SyncTrayIcon();
        SyncBridge();
        _scheduler = new SchedulerService(() => _schedules, OnScheduledTaskDue);

        // Size and position are applied at SourceInitialized, before the window is first shown, so
        // it opens directly at the saved bounds.
        SourceInitialized += (_, _) => ApplySavedWindowState();
        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    /// <summary>
    /// Reacts to only three shell properties: a new active tab moves the subscription, a recording
    /// change shows or hides the indicator, and a zoom change is copied into the settings.
    /// </summary>
    private void OnShellPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ShellViewModel.ActiveTab))
        {
            WireActiveTabSubscriptions();
        }
        else if (e.PropertyName == nameof(ShellViewModel.IsAnyRecording))
        {
            SyncRecordingIndicator();
        }
        else if (e.PropertyName == nameof(ShellViewModel.TimelineZoom))
        {
            // The shell saves the zoom itself; the copy here follows, so a later save keeps it.
            _settings.TimelineZoom = _shell.TimelineZoom;
        }
    }

    /// <summary>
    /// A separate window shown while any tab records. It is null whenever none is open.
    /// </summary>
    private AutoFlowMacro.UI.Views.RecordingIndicatorWindow? _recIndicator;

    /// <summary>
    /// Opens the indicator on the change into recording and closes it when recording stops.
    /// Repeated notifications while still recording find a non-null field and do nothing.
    /// </summary>
    private void SyncRecordingIndicator()
    {
        if (_shell.IsAnyRecording)
        {
            if (_recIndicator == null)
            {
                _recIndicator = new AutoFlowMacro.UI.Views.RecordingIndicatorWindow();
                // Clears the field if the indicator is closed some other way, so the next
                // recording opens a new one instead of reusing a closed window.
                _recIndicator.Closed += (_, _) => _recIndicator = null;
                _recIndicator.Show();
            }
        }
        else
        {
            _recIndicator?.Close();
            _recIndicator = null;
        }
    }

    /// <summary>
    /// Moves the PropertyChanged subscription from the last wired tab to the current active tab.
    /// Unsubscribing first keeps one handler per tab, so switching tabs back and forth never stacks
    /// duplicate calls. A null active tab leaves nothing subscribed.
    /// </summary>
    private void WireActiveTabSubscriptions()
    {
        if (_wiredActiveTab is not null)
        {
            _wiredActiveTab.PropertyChanged -= OnActiveTabSubPropertyChanged;
        }
        _wiredActiveTab = _shell.ActiveTab;
        if (_wiredActiveTab is not null)
        {
            _wiredActiveTab.PropertyChanged += OnActiveTabSubPropertyChanged;
        }
    }

    private void OnActiveTabSubPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // When the search header activates, focus the box and select any
        // existing text so a follow-up keystroke replaces it.
        if (e.PropertyName == nameof(MainViewModel.IsSearchActive) &&
            _shell.ActiveTab?.IsSearchActive == true)
        {
            // Queued rather than run inline, so focus and selection are applied after the current
            // change notification has finished.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                SearchBox.Focus();
                SearchBox.SelectAll();
            }));
        }
        // A ListBox does not scroll to a selection set from code (search, paste, new blocks), so
        // the row is brought into view once the list has its container.
        if (e.PropertyName == nameof(MainViewModel.Selected) && _shell.ActiveTab?.Selected is { } selected)
        {
            Dispatcher.BeginInvoke(new Action(() => TimelineList.ScrollIntoView(selected)));
        }
    }

    /// <summary>
    /// Creates the tray service with all of its callbacks when the icon is enabled and missing, and
    /// disposes it when it is disabled and present. In the other two cases nothing changes, so it
    /// can be called again after every settings save.
    /// </summary>
    private void SyncTrayIcon()
    {
        if (_settings.TrayIconEnabled && _tray is null)
        {
            _tray = new TrayIconService("AutoFlowMacro");
            // Every tray handler goes through the dispatcher before it touches the window or the
            // tabs.
            _tray.ShowRequested += () => Dispatcher.BeginInvoke(ShowAndActivateWindow);
            _tray.PlayRequested += () =>
                Dispatcher.BeginInvoke(() => _shell.ActiveTab?.TriggerPlay());
            _tray.StopRequested += () =>
                Dispatcher.BeginInvoke(() =>
                {
                    var t = _shell.ActiveTab;
                    // Stop is only executed when the active tab is actually playing.
                    if (t is not null && t.IsPlaying)
                    {
                        t.StopCommand.Execute(null);
                    }
                });
            _tray.SettingsRequested += () =>
                Dispatcher.BeginInvoke(() =>
                {
                    ShowAndActivateWindow();
                    OnSettingsClick(this, new RoutedEventArgs());
                });
            _tray.SchedulerRequested += () =>
                Dispatcher.BeginInvoke(() =>
                {
                    ShowAndActivateWindow();
                    OnSchedulerClick(this, new RoutedEventArgs());
                });
            _tray.QuitRequested += () =>
                Dispatcher.BeginInvoke(() =>
                {
                    // Setting _forceQuit makes OnWindowClosing skip the close-to-tray branch, so
                    // Quit closes the window instead of hiding it.
                    _forceQuit = true;
                    Close();
                });

            // Favorites submenu - dynamic provider, read on every menu build, so the
            // rebuild after a bridge change picks up the replaced settings too.
            _tray.FavoritesProvider = () => _settings.BridgeFavorites ?? new List<string>();
            _tray.FavoriteRequested += async path =>
            {
                await Dispatcher.InvokeAsync(async () =>
                {
                    ShowAndActivateWindow();
                    // If the file has since been deleted, the window is only brought forward and
                    // nothing is opened.
                    if (File.Exists(path))
                    {
                        // The dispatcher hands this task back unawaited, so a failed load is shown here.
                        try
                        {
                            await _shell.OpenInNewTabAsync(path);
                        }
                        catch (Exception ex)
                        {
                            System.Windows.MessageBox.Show(ex.Message, "AutoFlowMacro", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        }
                    }
                });
            };

            // Recent submenu - dynamic provider, read on every menu build; the menu is
            // rebuilt when a file is opened or saved, and when the settings dialog closes.
            _tray.RecentProvider = () => _settings.RecentFiles ?? new List<string>();
            // Same flow as the favorites handler, fed from the recent-files list.
            _tray.RecentRequested += async path =>
            {
                await Dispatcher.InvokeAsync(async () =>
                {
                    ShowAndActivateWindow();
                    if (File.Exists(path))
                    {
                        // The dispatcher hands this task back unawaited, so a failed load is shown here.
                        try
                        {
                            await _shell.OpenInNewTabAsync(path);
                        }
                        catch (Exception ex)
                        {
                            System.Windows.MessageBox.Show(ex.Message, "AutoFlowMacro", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                        }
                    }
                });
            };

            // Rebuild the menu now that all callbacks and providers are wired.
            _tray.RebuildMenu();
        }
        else if (!_settings.TrayIconEnabled && _tray is not null)
        {
            // The field is nulled so that a later enable builds a fresh service with the current
            // callbacks.
            _tray.Dispose();
            _tray = null;
        }
    }

    /// <summary>
    /// Set by the tray's Quit. OnWindowClosing resets it when the user cancels the unsaved-changes
    /// prompt.
    /// </summary>
    private bool _forceQuit;

    /// <summary>
    /// Brings the window back from hidden (close to tray) or minimized, and to the front.
    /// </summary>
    private void ShowAndActivateWindow()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // Briefly set Topmost to push us above other windows, then restore.
        Topmost = true;
        Topmost = false;
        Focus();
    }

    /// <summary>
    /// Without a saved width and height, the XAML defaults apply, including the startup location.
    /// Example: on a 1920x1080 virtual screen at 0,0, a saved size of 2500x900 becomes 1920x900 and
    /// a saved left of 3000 becomes 1820, so at least 100 pixels of the window stay on screen.
    /// </summary>
    private void ApplySavedWindowState()
    {
        if (!_settings.WindowWidth.HasValue || !_settings.WindowHeight.HasValue) return;
        // Clamp to the virtual screen so a saved window from a multi-monitor
        // setup unplugged-later doesn't open off-screen.
        double vsLeft = SystemParameters.VirtualScreenLeft;
        double vsTop = SystemParameters.VirtualScreenTop;
        double vsW = SystemParameters.VirtualScreenWidth;
        double vsH = SystemParameters.VirtualScreenHeight;
        // The outer Max applies last, so MinWidth and MinHeight win over a smaller screen.
        double w = Math.Max(MinWidth, Math.Min(_settings.WindowWidth!.Value, vsW));
        double h = Math.Max(MinHeight, Math.Min(_settings.WindowHeight!.Value, vsH));
        Width = w;
        Height = h;
        if (_settings.WindowLeft.HasValue && _settings.WindowTop.HasValue)
        {
            double left = Math.Max(vsLeft, Math.Min(_settings.WindowLeft!.Value, vsLeft + vsW - 100));
            double top = Math.Max(vsTop, Math.Min(_settings.WindowTop!.Value, vsTop + vsH - 100));
            Left = left;
            Top = top;
            // Manual is needed for Left and Top to be used; otherwise the startup location set in
            // XAML would decide the position.
            WindowStartupLocation = WindowStartupLocation.Manual;
        }
        // Maximizing after the normal bounds are set means that a later restore returns to the
        // saved size and position.
        if (_settings.WindowMaximized) WindowState = WindowState.Maximized;
    }

    /// <summary>
    /// When the window is maximized, Left, Top and ActualWidth describe the maximized frame.
    /// RestoreBounds is saved instead, so the window reopens at its normal bounds and is then
    /// maximized again. Panel widths and open tabs are gathered first, so a single Save writes
    /// everything.
    /// </summary>
    private void SaveWindowState()
    {
        var bounds = WindowState == WindowState.Maximized
            ? RestoreBounds
            : new Rect(Left, Top, ActualWidth, ActualHeight);
        _settings.WindowLeft = bounds.Left;
        _settings.WindowTop = bounds.Top;
        _settings.WindowWidth = bounds.Width;
        _settings.WindowHeight = bounds.Height;
        _settings.WindowMaximized = WindowState == WindowState.Maximized;
        SavePanelWidths();
        CaptureOpenTabPaths();
        SettingsStore.Save(_settings);
    }

    /// <summary>
    /// Tabs without a file path are left out, so the saved index counts within the filtered list.
    /// Example: tabs [a.json, untitled, b.json] with b active give paths [a.json, b.json] and index
    /// 1.
    /// </summary>
    private void CaptureOpenTabPaths()
    {
        // With session restore off, the saved list is emptied so an old set is not reopened if the
        // option is turned on later.
        if (!_settings.RestoreLastSession)
        {
            _settings.OpenTabPaths = new List<string>();
            _settings.ActiveTabIndex = -1;
            return;
        }
        var paths = _shell.Tabs
            .Select(t => t.CurrentFilePath)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Cast<string>()
            .ToList();
        _settings.OpenTabPaths = paths;
        var active = _shell.ActiveTab?.CurrentFilePath;
        _settings.ActiveTabIndex = !string.IsNullOrWhiteSpace(active)
            ? paths.IndexOf(active)
            : -1;
    }

    /// <summary>
    /// Columns 0 and 4 hold the palette and the inspector, and the count check skips the work if
    /// the grid has fewer than five columns. Saved widths are floored at 140 and 240 pixels and
    /// applied as fixed pixel widths.
    /// </summary>
    private void ApplySavedPanelWidths()
    {
        if (MainContentGrid is null || MainContentGrid.ColumnDefinitions.Count < 5) return;
        if (_settings.PaletteWidth.HasValue)
        {
            MainContentGrid.ColumnDefinitions[0].Width = new GridLength(
                Math.Max(140, _settings.PaletteWidth.Value), GridUnitType.Pixel);
        }
        if (_settings.InspectorWidth.HasValue)
        {
            MainContentGrid.ColumnDefinitions[4].Width = new GridLength(
                Math.Max(240, _settings.InspectorWidth.Value), GridUnitType.Pixel);
        }
    }

    /// <summary>
    /// Reads ActualWidth, the rendered size, so whatever sizing the columns use, their pixel width
    /// is saved.
    /// </summary>
    private void SavePanelWidths()
    {
        if (MainContentGrid is null || MainContentGrid.ColumnDefinitions.Count < 5) return;
        _settings.PaletteWidth = MainContentGrid.ColumnDefinitions[0].ActualWidth;
        _settings.InspectorWidth = MainContentGrid.ColumnDefinitions[4].ActualWidth;
    }

    /// <summary>
    /// Close-to-tray requires an existing tray icon, so with the icon disabled the window closes
    /// normally even when CloseToTray is set.
    /// </summary>
    private async void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_tray is not null && _settings.CloseToTray && !_forceQuit)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        if (_shell.IsAnyDirty)
        {
            // The close is cancelled first because the handler is async and WPF reads e.Cancel
            // synchronously. After the user confirms, Close() is queued to run again once this
            // event has returned (WPF refuses a Close inside Closing) and, with nothing dirty,
            // reaches SaveWindowState.
            e.Cancel = true;
            if (await _shell.ConfirmCloseAllAsync())
                Dispatcher.BeginInvoke(new Action(Close));
            else
                _forceQuit = false;
        }
        else
        {
            // Window state is only saved on a close that goes through, not when hiding to tray or
            // while the unsaved-changes prompt is open.
            SaveWindowState();
        }
    }

    private void OnPreviewDragOver(object sender, System.Windows.DragEventArgs e)
    {
        // Only file drops are the window's; the timeline's own reorder drag goes on to the list.
        if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)) return;
        // Copy is shown when at least one dropped file ends in .json; otherwise the cursor shows
        // that no drop is possible.
        e.Effects = HasJsonDrop(e) ? System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Only the first .json file among the dropped files is opened, and the rest are ignored.
    /// Because the handler is async void, load errors are caught and shown here instead of escaping
    /// to the dispatcher.
    /// </summary>
    private async void OnDrop(object sender, System.Windows.DragEventArgs e)
    {
        if (!HasJsonDrop(e)) return;
        var files = (string[]?)e.Data.GetData(System.Windows.DataFormats.FileDrop);
        var first = files?.FirstOrDefault(p => p.EndsWith(".json", StringComparison.OrdinalIgnoreCase));
        if (first is null) return;
        try
        {
            await _shell.OpenInNewTabAsync(first);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "AutoFlowMacro", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    private static bool HasJsonDrop(System.Windows.DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)) return false;
        var files = (string[]?)e.Data.GetData(System.Windows.DataFormats.FileDrop);
        return files is not null && files.Any(p => p.EndsWith(".json", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Moves the path to the front of the recent list. Matching entries are removed without regard
    /// to case, so "A.json" and "a.json" count as one, and then the oldest entries are cut from the
    /// end. Example with a limit of 3: [b, c, d] and opening c gives [c, b, d]; opening e next
    /// gives [e, c, b].
    /// </summary>
    private void OnFileSavedOrLoaded(string path)
    {
        // If the list is null, it is created and stored in the settings, so the insert below is
        // saved.
        var recent = _settings.RecentFiles ?? (_settings.RecentFiles = new List<string>());
        recent.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        recent.Insert(0, path);
        while (recent.Count > AppSettings.MaxRecentFiles) recent.RemoveAt(recent.Count - 1);
        SettingsStore.Save(_settings);
        _tray?.RebuildMenu();
    }

    /// <summary>
    /// Builds a fresh menu from the current recent list on every click. Each item's handler keeps
    /// its own path, because the foreach variable is a new variable on each pass in C#.
    /// </summary>
    private void OnRecentClick(object sender, System.Windows.RoutedEventArgs e)
    {
        var menu = new System.Windows.Controls.ContextMenu();
        var recent = _settings.RecentFiles ?? new List<string>();
        if (recent.Count == 0)
        {
            menu.Items.Add(new System.Windows.Controls.MenuItem { Header = LocalizationService.Instance["NoRecentFiles"], IsEnabled = false });
        }
        else
        {
            foreach (var path in recent)
            {
                var item = new System.Windows.Controls.MenuItem { Header = path };
                item.Click += async (_, _) =>
                {
                    try
                    {
                        await _shell.OpenInNewTabAsync(path);
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show(ex.Message, "AutoFlowMacro", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    }
                };
                menu.Items.Add(item);
            }
        }
        menu.PlacementTarget = RecentButton;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Rebuilds the menu on every click, so templates added in the manager show up the next time it
    /// opens. Template items act on the tab that is active when the item is clicked, not when the
    /// menu was opened.
    /// </summary>
    private void OnTemplatesClick(object sender, System.Windows.RoutedEventArgs e)
    {
        var menu = new System.Windows.Controls.ContextMenu();
        var templates = TemplateService.ListTemplates();
        if (templates.Count == 0)
        {
            menu.Items.Add(new System.Windows.Controls.MenuItem { Header = LocalizationService.Instance["NoTemplates"], IsEnabled = false });
        }
        else
        {
            foreach (var t in templates)
            {
                var item = new System.Windows.Controls.MenuItem { Header = t.Name };
                item.Click += async (_, _) =>
                {
                    var tab = _shell.ActiveTab;
                    if (tab is null) return;
                    try
                    {
                        await tab.InsertTemplateAsync(t.Path);
                    }
                    catch
                    {
                        // Insert best-effort.
                    }
                };
                menu.Items.Add(item);
            }
        }
        menu.Items.Add(new System.Windows.Controls.Separator());
        var saveItem = new System.Windows.Controls.MenuItem { Header = LocalizationService.Instance["SaveAsTemplate"] };
        saveItem.Click += (_, _) => _shell.ActiveTab?.SaveAsTemplateCommand.Execute(null);
        menu.Items.Add(saveItem);
        var queueItem = new System.Windows.Controls.MenuItem { Header = LocalizationService.Instance["QueueDialogTitle"] + "..." };
        queueItem.Click += (_, _) =>
        {
            // The queue dialog is modeless and gets a getter rather than a copy, so it reads the
            // recent list as it stands whenever it asks.
            var dlg = new AutoFlowMacro.UI.Views.MacroQueueDialog(
                _shell,
                () => _settings.RecentFiles ?? new System.Collections.Generic.List<string>(),
                new FileDialogService());
            dlg.Owner = this;
            dlg.Show();
        };
        menu.Items.Add(queueItem);
        var manageItem = new System.Windows.Controls.MenuItem { Header = LocalizationService.Instance["TemplatesManagerTitle"] + "..." };
        manageItem.Click += (_, _) =>
        {
            var dlg = new AutoFlowMacro.UI.Views.TemplatesManagerDialog { Owner = this };
            dlg.ShowDialog();
        };
        menu.Items.Add(manageItem);
        var appendItem = new System.Windows.Controls.MenuItem { Header = LocalizationService.Instance["AppendMacro"] + "..." };
        appendItem.Click += (_, _) => _shell.ActiveTab?.AppendFromFileCommand.Execute(null);
        menu.Items.Add(appendItem);
        var importCsvItem = new System.Windows.Controls.MenuItem { Header = LocalizationService.Instance["ImportCsv"] + "..." };
        // If no tab is active when the file dialog closes, the chosen file is not imported.
        importCsvItem.Click += async (_, _) =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "CSV|*.csv|All|*.*" };
            if (dlg.ShowDialog(this) == true && _shell.ActiveTab is not null)
                await _shell.ActiveTab.ImportCsvAsync(dlg.FileName);
        };
        menu.Items.Add(importCsvItem);
        menu.PlacementTarget = TemplatesButton;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Hotkeys are registered once the window exists. Recovery runs before session restore, so a
    /// recovered file can reuse the empty first tab. The scheduler starts last, so no task fires
    /// while startup dialogs or restored tabs are still opening.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        _hotkeys = new HotkeyService(this);
        RegisterHotkeys();
        ApplySavedPanelWidths();
        await CheckAndOfferAutosaveRecoveryAsync();
        await RestorePreviousSessionAsync();
        _scheduler?.Start();
    }

    /// <summary>
    /// Opens the saved tabs one after another in their saved order. The active tab is then found by
    /// path, ignoring case, rather than by index, because skipped or failed paths shift the
    /// positions. Example: saved [a, missing, c] with index 2 targets c; c ends up as the second
    /// tab but is still activated.
    /// </summary>
    private async Task RestorePreviousSessionAsync()
    {
        if (!_settings.RestoreLastSession) return;
        var paths = _settings.OpenTabPaths;
        if (paths is null || paths.Count == 0) return;

        // Remember which index should end up active so we can restore the
        // user's last tab even after sequential additions reorder things.
        var targetActive = (_settings.ActiveTabIndex >= 0 && _settings.ActiveTabIndex < paths.Count)
            ? paths[_settings.ActiveTabIndex]
            : null;

        // Skip paths that no longer exist - we don't want a stale entry to
        // pop a warning on every startup.
        foreach (var path in paths.ToList())
        {
            if (string.IsNullOrWhiteSpace(path)) continue;
            if (!File.Exists(path)) continue;
            try
            {
                await _shell.OpenInNewTabAsync(path);
            }
            catch
            {
                // A single broken file shouldn't block restoring the others.
            }
        }

        if (!string.IsNullOrWhiteSpace(targetActive))
        {
            var target = _shell.Tabs.FirstOrDefault(t =>
                string.Equals(t.CurrentFilePath, targetActive, StringComparison.OrdinalIgnoreCase));
            if (target is not null)
            {
                _shell.ActiveTab = target;
            }
        }
    }

    /// <summary>
    /// Scrolls the timeline to the running block on the UI thread, and ignores any error from the
    /// scroll so that playback events keep flowing. If the bridge is running, a block_start message
    /// with the block's kind and summary is also sent.
    /// </summary>
    private void OnExecutingBlockStarted(MacroBlockViewModel vm)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                TimelineList.ScrollIntoView(vm);
            }
            catch { }
        }));
        if (_bridge is not null && _bridge.IsRunning)
        {
            // The broadcast task is not awaited, so playback does not wait for bridge clients.
            _bridge.BroadcastAsync(new { type = "block_start", kind = vm.Kind, summary = vm.Summary });
        }
    }

    /// <summary>
    /// Shows a tray balloon only when a tray exists and the window is hidden or minimized. If the
    /// bridge is running, a run_end message with the same text and error flag is also sent.
    /// </summary>
    private void OnPlaybackEnded(string message, bool isError)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_tray is null) return;
            // Only show the balloon when the app isn't visible - if the
            // macro was started from the in-app Play button the user is
            // already watching the timeline animate, no point doubling up.
            if (IsVisible && WindowState != WindowState.Minimized) return;
            _tray.ShowBalloon("AutoFlowMacro", message, isError);
        }));
        if (_bridge is not null && _bridge.IsRunning)
        {
            _bridge.BroadcastAsync(new { type = "run_end", message, isError });
        }
    }

    /// <summary>
    /// The items bind the tab's commands directly, so each item is enabled or disabled by its
    /// command's CanExecute.
    /// </summary>
    private void OnInspectorQuickActionsClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement
            || _shell.ActiveTab is not { } tab)
        {
            return;
        }

        var loc = LocalizationService.Instance;
        var menu = new System.Windows.Controls.ContextMenu();
        AddQuickActionItem(loc["Duplicate"], tab.DuplicateSelectedCommand, menu);
        AddQuickActionItem(loc["MoveUp"], tab.MoveUpCommand, menu);
        AddQuickActionItem(loc["MoveDown"], tab.MoveDownCommand, menu);
        menu.Items.Add(new System.Windows.Controls.Separator());
        AddQuickActionItem(loc["Delete"], tab.DeleteSelectedCommand, menu);

        menu.PlacementTarget = (System.Windows.UIElement)sender;
        menu.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// Selecting the row shows the block in the inspector. Handled keeps the list from treating the
    /// same click as its own.
    /// </summary>
    private void OnIssueIconClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe
            && fe.DataContext is MacroBlockViewModel vm
            && _shell.ActiveTab is not null)
        {
            _shell.ActiveTab.Selected = vm;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Offers fixes that fit the block's kind and current values. Each fix assigns vm.Block a copy
    /// made with a record with-expression that changes one property, so the view model receives a
    /// new block rather than an edited one.
    /// </summary>
    private void OnIssueIconRightClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not MacroBlockViewModel vm || _shell.ActiveTab is null)
            return;
        _shell.ActiveTab.Selected = vm;
        e.Handled = true;

        // Build a per-issue "quick fix" menu. Each fix replaces the block
        // through `vm.Block`.
        var loc = LocalizationService.Instance;
        var menu = new System.Windows.Controls.ContextMenu();

        // Adds a menu entry that runs the given fix.
        bool any = false;
        void Add(string label, System.Action action)
        {
            var item = new System.Windows.Controls.MenuItem { Header = label };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
            any = true;
        }

        var b = vm.Block;

        // Only offer fixes that match the block's problem.
        if (b is TypeTextBlock t)
        {
            if (string.IsNullOrEmpty(t.Text))
                Add(loc["FixSetPlaceholderText"], () => vm.Block = t with { Text = "TODO" });
        }
        else if (b is WaitForImageBlock w)
        {
            // An image reference whose file is missing counts as broken, just like an empty one.
            if (string.IsNullOrEmpty(w.ImageRef) || !File.Exists(w.ImageRef))
                Add(loc["FixPickImage"], () =>
                {
                    var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "PNG|*.png|All|*.*" };
                    if (dlg.ShowDialog(this) == true) vm.Block = w with { ImageRef = dlg.FileName };
                });
        }
        else if (b is IfImageFoundBlock i)
        {
            if (string.IsNullOrEmpty(i.ImageRef) || !File.Exists(i.ImageRef))
                Add(loc["FixPickImage"], () =>
                {
                    var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "PNG|*.png|All|*.*" };
                    if (dlg.ShowDialog(this) == true) vm.Block = i with { ImageRef = dlg.FileName };
                });
        }
        else if (b is LoopBlock l)
        {
            // Only negative counts are offered a reset to 1; zero is left as it is.
            if (l.RepeatCount < 0)
                Add(loc["FixResetTo"] + " 1", () => vm.Block = l with { RepeatCount = 1 });
        }
        else if (b is DelayBlock d)
        {
            if (d.Milliseconds < 0)
                Add(loc["FixResetTo"] + " 100 ms", () => vm.Block = d with { Milliseconds = 100 });
        }

        // Generic "open Inspector" entry that just selects the row.
        Add(loc["FixOpenInspector"], () => { /* row already selected */ });

        if (!any) return;
        menu.PlacementTarget = fe;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Removes the watch entry that the clicked icon is bound to, through the active tab's command.
    /// </summary>
    private void OnRemoveWatchClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe
            && fe.DataContext is MainViewModel.WatchEntry entry
            && _shell.ActiveTab is not null)
        {
            _shell.ActiveTab.RemoveWatchCommand.Execute(entry);
        }
        e.Handled = true;
    }

    private static void AddQuickActionItem(
        string label,
        System.Windows.Input.ICommand command,
        System.Windows.Controls.ContextMenu menu)
    {
        var item = new System.Windows.Controls.MenuItem
        {
            Header = label,
            Command = command
        };
        menu.Items.Add(item);
    }

    private void OnTimelineRightDown(object sender, MouseButtonEventArgs e)
    {
        // Find the ListBoxItem under the cursor and, if it isn't already in
        // the current selection, switch the selection to just that item.
        // This mirrors Explorer / VS Code "right-click selects this item,
        // then shows menu" behaviour. Without this, Ctrl+A (Select All) and
        // a single-item right-click would stay unaligned - the menu's
        // Duplicate / Delete would act on the old selection instead of the
        // item the user just right-clicked.
        var current = e.OriginalSource as DependencyObject;
        // Walks up the visual tree from the element that was clicked until it reaches a
        // ListBoxItem or the root. A click on empty space finds no item and leaves the selection
        // alone.
        while (current is not null && current is not System.Windows.Controls.ListBoxItem)
        {
            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
        }
        if (current is System.Windows.Controls.ListBoxItem item && !item.IsSelected)
        {
            // Clear selection first so subsequent right-clicks on a different
            // item don't accumulate. Match standard Windows Explorer behaviour.
            TimelineList.SelectedItems.Clear();
            item.IsSelected = true;
        }
    }

    /// <summary>
    /// Copies the list's current multiple selection into the tab on every change by clearing and
    /// refilling it. Items that are not block view models are skipped, and nothing happens while no
    /// tab is active.
    /// </summary>
    private void OnTimelineSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        var tab = _shell.ActiveTab;
        if (tab is null) return;
        tab.SelectedItems.Clear();
        foreach (var item in TimelineList.SelectedItems)
        {
            if (item is MacroBlockViewModel vm)
                tab.SelectedItems.Add(vm);
        }
    }

    /// <summary>
    /// Collects recovery candidates: the untitled sidecar under the roaming AppData folder, and up
    /// to five numbered sidecars for each recent file. For a.json the checked names are
    /// a.json.autosave.json, then a.json.autosave.2.json through a.json.autosave.5.json. A sidecar
    /// only counts if it is newer than its original or the original is gone.
    /// </summary>
    private async Task CheckAndOfferAutosaveRecoveryAsync()
    {
        var candidates = new System.Collections.Generic.List<AutosaveRecoveryDialog.Candidate>();

        // Untitled autosave sidecar.
        var untitledPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AutoFlowMacro", "autosave", "Untitled.autosave.json");
        if (File.Exists(untitledPath))
        {
            var mtime = File.GetLastWriteTime(untitledPath);
            // The untitled autosave has no original file, so its original path is null.
            candidates.Add(new AutosaveRecoveryDialog.Candidate(untitledPath, null, mtime));
        }

        // Sidecars next to any recently-opened file that's newer than the file itself.
        var recent = _settings.RecentFiles ?? new System.Collections.Generic.List<string>();
        foreach (var orig in recent)
        {
            for (int i = 1; i <= 5; i++)
            {
                var sidecar = i == 1
                    ? orig + ".autosave.json"
                    : orig + $".autosave.{i}.json";
                if (!File.Exists(sidecar)) continue;
                var sidecarTime = File.GetLastWriteTime(sidecar);
                if (!File.Exists(orig) || sidecarTime > File.GetLastWriteTime(orig))
                {
                    candidates.Add(new AutosaveRecoveryDialog.Candidate(sidecar, orig, sidecarTime));
                }
            }
        }

        if (candidates.Count == 0) return;

        // The dialog lists the candidates newest first.
        var dlg = new AutosaveRecoveryDialog(candidates.OrderByDescending(c => c.Mtime).ToList());
        if (dlg.ShowDialog() != true) return;

        var pick = dlg.Selected;
        if (pick is null) return;

        try
        {
            // Reuses the active tab only when it has no blocks and no changes; otherwise a new tab
            // is created, so recovery never overwrites open work.
            var tab = _shell.ActiveTab is { } active
                      && active.Blocks.Count == 0
                      && !active.IsDirty
                ? active
                : null;
            if (tab is null)
            {
                _shell.NewTabCommand.Execute(null);
                tab = _shell.ActiveTab;
            }
            await tab!.RecoverFromAutosaveAsync(pick.SidecarPath, pick.OriginalPath);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "AutoFlowMacro",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Releases every earlier binding before registering the current record and play keys. This
    /// lets it run again after the settings dialog without leaving stale hotkeys behind.
    /// </summary>
    private void RegisterHotkeys()
    {
        if (_hotkeys is null) return;
        foreach (var id in _hotkeyIds) _hotkeys.Unregister(id);
        _hotkeyIds.Clear();

        var problems = new List<string>();
        TryRegister(_settings.RecordToggle, () => _shell.ActiveTab?.ToggleRecording(), LocalizationService.Instance["HotkeyLabelRecord"], problems);
        TryRegister(_settings.PlayToggle, () => _shell.ActiveTab?.TriggerPlay(), LocalizationService.Instance["HotkeyLabelPlay"], problems);

        // Failures are shown in the active tab's status text; if no tab is open, the message is
        // dropped.
        if (problems.Count > 0 && _shell.ActiveTab is not null)
        {
            _shell.ActiveTab.StatusText = LocalizationService.Instance.GetFormat("HotkeyRegisterFailed", string.Join(", ", problems));
        }
    }

    /// <summary>
    /// A binding with Key.None counts as unassigned and is skipped. NoRepeat is always added to the
    /// configured modifiers. A failed registration is not thrown but collected as "label (keys):
    /// message".
    /// </summary>
    private void TryRegister(HotkeyConfig cfg, Action handler, string label, List<string> problems)
    {
        if (cfg.Key == Key.None || _hotkeys is null) return;
        try
        {
            var id = _hotkeys.Register(cfg.Key, cfg.Modifiers | HotkeyModifiers.NoRepeat, handler);
            _hotkeyIds.Add(id);
        }
        catch (Exception ex)
        {
            problems.Add($"{label} ({cfg.Display}): {ex.Message}");
        }
    }

    /// <summary>
    /// Commands are matched without regard to case. Both pause and resume run the PauseResume
    /// command, so either word flips the current state. Unknown commands and a missing tab do
    /// nothing.
    /// </summary>
    private void HandleBridgeCommand(string cmd)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            var tab = _shell.ActiveTab;
            if (tab is null) return;
            switch (cmd.ToLowerInvariant())
            {
                case "pause":
                case "resume":
                    if (tab.PauseResumeCommand.CanExecute(null))
                        tab.PauseResumeCommand.Execute(null);
                    break;
                case "stop":
                    if (tab.StopCommand.CanExecute(null))
                        tab.StopCommand.Execute(null);
                    break;
                case "togglestep":
                    tab.StepMode = !tab.StepMode;
                    break;
            }
        }));
    }

    /// <summary>
    /// Captured actions are appended only to an idle tab, and parse or append errors end the
    /// handler quietly. The balloon appears only when something was added while the window was
    /// hidden.
    /// </summary>
    private void HandleBridgeCapture(string json)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            var tab = _shell.ActiveTab;
            if (tab is null) return;
            // Refuse to mutate a tab that's currently executing or recording.
            if (tab.IsPlaying || tab.IsRecording) return;
            int added;
            try
            {
                added = tab.AppendCapturedActions(json);
            }
            catch
            {
                return;
            }
            if (added > 0 && !IsVisible)
            {
                // Hint users that something happened when the capture extension
                // pushed actions while the app is hidden to the tray.
                _tray?.ShowBalloon("AutoFlowMacro",
                    LocalizationService.Instance.GetFormat("CaptureReceived", added));
            }
        }));
    }

    /// <summary>
    /// The service is built once, with providers that read _settings at call time, so a later
    /// change of token or recent list is seen without rebuilding it. Start is called on every sync
    /// while the bridge is enabled.
    /// </summary>
    private void SyncBridge()
    {
        if (_settings.BridgeEnabled)
        {
            // First-time enable - auto-generate a token so a fresh install
            // doesn't run unauthenticated.
            if (string.IsNullOrEmpty(_settings.BridgeToken))
            {
                // The N format gives 32 hex digits without hyphens. The token is saved at once, so
                // it survives a restart.
                _settings.BridgeToken = Guid.NewGuid().ToString("N");
                SettingsStore.Save(_settings);
            }
            _bridge ??= new LocalBridgeService(
                recentProvider: () => _settings.RecentFiles ?? new List<string>(),
                tokenProvider: () => _settings.BridgeToken ?? string.Empty,
                runHandler: HandleBridgeRunRequestAsync,
                favorites: _settings.BridgeFavorites,
                favoritesPersist: () =>
                {
                    SettingsStore.Save(_settings);
                    // The bridge calls this from its own thread; the tray menu is rebuilt on the UI thread.
                    Dispatcher.BeginInvoke(() => _tray?.RebuildMenu());
                },
                commandHandler: HandleBridgeCommand,
                captureHandler: HandleBridgeCapture);
            _bridge.Start(_settings.BridgePort);
        }
        else
        {
            _bridge?.Stop();
        }
    }

    /// <summary>
    /// Answers the bridge with an HTTP-style status: 409 while anything runs or records, 403 when
    /// the user declines the prompt, 200 once a run is started, and 500 if the dispatcher call
    /// throws. The run itself is not awaited, so 200 means the run started, not that it finished.
    /// </summary>
    private async Task<int> HandleBridgeRunRequestAsync(string path, bool headless)
    {
        try
        {
            return await Dispatcher.InvokeAsync(() =>
            {
                if (_shell.IsAnyPlaying || _shell.IsAnyRecording || _headlessRun is { IsCompleted: false })
                {
                    return 409;
                }
                var loc = LocalizationService.Instance;
                var prompt = loc.GetFormat("BridgeRunPrompt", Path.GetFileName(path));
                var result = System.Windows.MessageBox.Show(
                    this, prompt, "AutoFlowMacro Bridge",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning);
                if (result != System.Windows.MessageBoxResult.Yes)
                {
                    return 403;
                }
                if (headless)
                {
                    // Keeping the headless task lets the busy checks here and in RunScheduledTask
                    // refuse new runs until it completes.
                    _headlessRun = RunHeadlessAsync(path);
                }
                else
                {
                    _ = OpenAndPlayAsync(path);
                }
                return 200;
            }).Task.ConfigureAwait(false);
        }
        catch
        {
            // If the dispatcher is shutting down or the user closed the dialog
            // mid-prompt, treat as a server-side failure rather than a 4xx.
            return 500;
        }
    }

    /// <summary>
    /// Plays whichever tab is active after the file opens. Callers discard the returned task, so
    /// load errors are shown here in a message box.
    /// </summary>
    private async Task OpenAndPlayAsync(string path)
    {
        try
        {
            await _shell.OpenInNewTabAsync(path);
            if (_shell.ActiveTab is { } tab && tab.PlayCommand.CanExecute(null))
            {
                tab.PlayCommand.Execute(null);
            }
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "AutoFlowMacro", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Loads and runs the macro with a fresh executor and its own capture, using no tab or window
    /// state. The outcome and the time taken go to run history, and a failure to load or run is
    /// recorded as Failed instead of being thrown.
    /// </summary>
    internal static async Task RunHeadlessAsync(string path)
    {
        var started = DateTime.Now;
        var name = Path.GetFileNameWithoutExtension(path);
        try
        {
            var script = await AutoFlowMacro.Core.Storage.MacroSerializer
                .LoadAsync(path).ConfigureAwait(false);

            var capture = new GdiScreenCapture();
            var executor = new AutoFlowMacro.Core.Execution.MacroExecutor(
                new AutoFlowMacro.Core.Input.InputSimulator(),
                new AutoFlowMacro.Core.Safety.CornerFailsafe(),
                new AutoFlowMacro.Core.Vision.TemplateMatcher(capture),
                null,
                capture,
                null);
            // The default token is passed, so nothing here can cancel the run.
            await executor.RunAsync(script, default).ConfigureAwait(false);
            RunHistoryService.Record(name, "Completed", DateTime.Now - started, null);
        }
        catch (Exception ex)
        {
            RunHistoryService.Record(name, "Failed", DateTime.Now - started, ex.Message);
        }
    }

    /// <summary>
    /// After any change in the dialog, the schedule list is reloaded from the store and the
    /// scheduler is rescheduled. Run now goes through RunScheduledTask with manual set to true.
    /// </summary>
    private void OnSchedulerClick(object sender, RoutedEventArgs e)
    {
        var dlg = new SchedulerDialog(new FileDialogService(),
            onTasksChanged: () =>
            {
                _schedules = ScheduleStore.Load();
                _scheduler?.Reschedule();
            },
            runNow: task => RunScheduledTask(task, true))
        {
            Owner = this
        };
        dlg.ShowDialog();
    }

    private void OnScheduledTaskDue(ScheduledTask task) => RunScheduledTask(task, manual: false);

    /// <summary>
    /// Writes the outcome into task.LastResult: missing file, busy, or started with the time. Only
    /// automatic runs save the list and reschedule here; a manual run changes LastResult on the
    /// task object but saves nothing.
    /// </summary>
    private void RunScheduledTask(ScheduledTask task, bool manual)
    {
        void PersistAuto()
        {
            if (manual) return;
            ScheduleStore.Save(_schedules);
            _scheduler?.Reschedule();
        }
        var loc = LocalizationService.Instance;

        if (string.IsNullOrWhiteSpace(task.MacroPath) || !File.Exists(task.MacroPath))
        {
            task.LastResult = loc["SchedulerResultMissing"];
            PersistAuto();
            return;
        }
        // Uses the same busy rule as bridge requests, including an unfinished headless run.
        if (_shell.IsAnyPlaying || _shell.IsAnyRecording || _headlessRun is { IsCompleted: false })
        {
            task.LastResult = loc["SchedulerResultBusy"];
            PersistAuto();
            return;
        }

        task.LastResult = loc.GetFormat("SchedulerResultStarted",
            DateTime.Now.ToString("HH:mm:ss"));
        // A one-time task that fires on its own is disabled before the save, so it does not fire
        // again. A manual run leaves it enabled.
        if (!manual && task.Recurrence == ScheduleRecurrence.Once) task.Enabled = false;
        PersistAuto();

        if (_shell.ActiveTab is { } tab)
        {
            tab.StatusText = loc.GetFormat("SchedulerFired", task.Name);
        }
        // Not awaited; OpenAndPlayAsync reports its own errors.
        _ = OpenAndPlayAsync(task.MacroPath);
    }

    /// <summary>
    /// Disposes the hotkeys, tray, bridge and scheduler, detaches both property handlers, and
    /// disposes the shell last.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        _hotkeys?.Dispose();
        _tray?.Dispose();
        _bridge?.Dispose();
        _scheduler?.Dispose();
        if (_wiredActiveTab is not null)
        {
            _wiredActiveTab.PropertyChanged -= OnActiveTabSubPropertyChanged;
        }
        _shell.PropertyChanged -= OnShellPropertyChanged;
        _shell.Dispose();
    }

    private void OnAboutClick(object sender, System.Windows.RoutedEventArgs e)
    {
        var dlg = new AboutDialog { Owner = this };
        dlg.ShowDialog();
    }

    /// <summary>
    /// On OK, the dialog's result replaces _settings entirely and is saved. Language, theme, tab
    /// settings, hotkeys, tray and bridge are then synced in turn, each reading the new object.
    /// </summary>
    private void OnSettingsClick(object sender, System.Windows.RoutedEventArgs e)
    {
        var dlg = new Views.SettingsDialog(_settings) { Owner = this };
        if (dlg.ShowDialog() == true && dlg.Result is not null)
        {
            _settings = dlg.Result;
            SettingsStore.Save(_settings);
            // Switch the UI language so bound strings pick up the new culture.
            if (!string.IsNullOrEmpty(_settings.Language))
            {
                LocalizationService.Instance.CurrentLanguage = _settings.Language;
            }
            App.ApplyTheme(_settings.ThemePreference);
            _shell.ApplySettingsToAll(_settings);
            // Registers the changed bindings after releasing the ones held before.
            RegisterHotkeys();
            SyncTrayIcon();
            SyncBridge();
            if (_shell.ActiveTab is not null)
            {
                _shell.ActiveTab.StatusText = LocalizationService.Instance["SettingsSaved"];
            }
        }
        // "Clear recent files" empties the list even when the dialog is cancelled.
        _tray?.RebuildMenu();
    }
}
