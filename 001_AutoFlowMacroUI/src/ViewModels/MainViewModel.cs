using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using AutoFlowMacro.Core.Execution;
using AutoFlowMacro.Core.Hooks;
using AutoFlowMacro.Core.Input;
using AutoFlowMacro.Core.Models;
using AutoFlowMacro.Core.Safety;
using AutoFlowMacro.Core.Storage;
using AutoFlowMacro.Core.Vision;
using AutoFlowMacro.UI.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MouseButton = AutoFlowMacro.Core.Input.MouseButton;

namespace AutoFlowMacro.UI.ViewModels;

/// <summary>
/// One macro tab: the editable block list with undo/redo, its file and autosave, recording through
/// the shared hook host and playback through <see cref="MacroExecutor"/>.
/// </summary>
public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>A variable watched while the macro runs; Value is the last value seen.</summary>
    public sealed partial class WatchEntry : ObservableObject
    {
        public WatchEntry(string name)
        {
            Name = name;
        }

        public string Name { get; }

        [ObservableProperty]
        private string _value = string.Empty;
    }

    private const int AutosaveSlots = 5;

    private static readonly string AppDataDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AutoFlowMacro");

    private readonly IFileDialogService _dialogs;
    private readonly IRegionCaptureService _regionCapture;
    private readonly IPointPickerService _pointPicker;
    private readonly HookHost _hookHost;
    private readonly Dispatcher _dispatcher;
    private readonly ClipboardService _clipboard;
    private readonly UserInputPromptService _prompt = new();
    private readonly DispatcherTimer _autosaveTimer;
    private AppSettings _settings = new();
    private ShellViewModel? _shell;

    // Undo keeps whole block lists: blocks are immutable records, so a snapshot is a list of
    // references. _committed is the list as of the last recorded edit.
    private readonly Stack<IReadOnlyList<MacroBlock>> _undo = new();
    private readonly Stack<IReadOnlyList<MacroBlock>> _redo = new();
    private IReadOnlyList<MacroBlock> _committed = Array.Empty<MacroBlock>();
    private int _batchDepth;

    private MacroRecorder? _recorder;
    private CancellationTokenSource? _runCts;
    private Dictionary<string, string> _variables = new();

    // The pause gate is shared by the UI thread (PauseResume) and the run's thread (the hook).
    private readonly object _gateLock = new();
    private TaskCompletionSource? _pauseGate;

    // Progress from the run's thread is coalesced into one pending UI update, so a tight loop
    // cannot flood the dispatcher queue.
    private readonly object _progressLock = new();
    private (MacroBlockViewModel? Row, Dictionary<string, string> Variables)? _pendingProgress;
    private MacroBlockViewModel? _executingRow;

    public MainViewModel(IFileDialogService dialogs, IRegionCaptureService regionCapture,
        IPointPickerService pointPicker, HookHost hookHost)
    {
        _dialogs = dialogs;
        _regionCapture = regionCapture;
        _pointPicker = pointPicker;
        _hookHost = hookHost;
        _dispatcher = Dispatcher.CurrentDispatcher;
        _clipboard = new ClipboardService(_dispatcher);
        _autosaveTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
        {
            Interval = TimeSpan.FromSeconds(2),
        };
        _autosaveTimer.Tick += (_, _) => WriteAutosave();
        Blocks.CollectionChanged += OnBlocksChanged;
        L.PropertyChanged += OnLanguageChanged;
        // The shell applies settings only to the tabs it has at start, so a later tab reads the
        // saved ones itself.
        ApplySettings(SettingsStore.Load());
    }

    /// <summary>The owning shell, set while the tab is in it: a tab may not play or record while another does.</summary>
    public ShellViewModel? Shell
    {
        get => _shell;
        set
        {
            if (_shell is not null) _shell.PropertyChanged -= OnShellPropertyChanged;
            _shell = value;
            if (_shell is not null) _shell.PropertyChanged += OnShellPropertyChanged;
        }
    }

    public event Action<string>? FileOpenedOrSaved;

    /// <summary>Raised on the run's thread with the top-level row that holds the block about to run.</summary>
    public event Action<MacroBlockViewModel>? ExecutingBlockStarted;

    /// <summary>Raised once at the end of every run: the message and whether it failed.</summary>
    public event Action<string, bool>? PlaybackEnded;

    public ObservableCollection<MacroBlockViewModel> Blocks { get; } = new();

    /// <summary>The timeline's multi-selection, kept in step by the window.</summary>
    public ObservableCollection<MacroBlockViewModel> SelectedItems { get; } = new();

    public ObservableCollection<WatchEntry> Watches { get; } = new();

    [ObservableProperty]
    private MacroBlockViewModel? _selected;

    /// <summary>The selected block in the serializer's JSON form, edited in the inspector.</summary>
    [ObservableProperty]
    private string _selectedJson = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayName))]
    private string? _currentFilePath;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayName))]
    private bool _isDirty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PlayCommand), nameof(StopCommand), nameof(PauseResumeCommand), nameof(ToggleRecordingCommand))]
    private bool _isPlaying;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PlayCommand), nameof(ToggleRecordingCommand))]
    private bool _isRecording;

    [ObservableProperty]
    private bool _isPaused;

    [ObservableProperty]
    private bool _isSearchActive;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string _statusText = string.Empty;

    /// <summary>When on, playback waits before every block until PauseResume is pressed.</summary>
    [ObservableProperty]
    private bool _stepMode;

    [ObservableProperty]
    private bool _recordMouseMoves;

    [ObservableProperty]
    private string _newWatchName = string.Empty;

    /// <summary>Tab header: the file name (or "Untitled"), marked when there are unsaved changes.</summary>
    public string DisplayName => BaseName + (IsDirty ? " •" : string.Empty);

    private string BaseName => CurrentFilePath is null
        ? LocalizationService.Instance["UntitledTab"]
        : Path.GetFileNameWithoutExtension(CurrentFilePath);

    private static LocalizationService L => LocalizationService.Instance;

    /// <summary>The service raises its indexer ("Item[]") on a language change; the tab's texts follow it.</summary>
    private void OnLanguageChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != "Item[]") return;
        OnPropertyChanged(nameof(DisplayName));
        foreach (var row in Blocks) row.RefreshTexts();
    }

    // ---------- file ----------

    public async Task LoadFromPathAsync(string path)
    {
        var script = await MacroSerializer.LoadAsync(path);
        ResetBlocks(script.Blocks);
        CurrentFilePath = path;
        IsDirty = false;
        StatusText = L.GetFormat("StatusOpened", Path.GetFileName(path));
        FileOpenedOrSaved?.Invoke(path);
    }

    /// <summary>Loads an autosave's blocks; the tab keeps the original path (null when untitled) and stays dirty until saved.</summary>
    public async Task RecoverFromAutosaveAsync(string sidecarPath, string? originalPath)
    {
        var script = await MacroSerializer.LoadAsync(sidecarPath);
        ResetBlocks(script.Blocks);
        CurrentFilePath = originalPath;
        IsDirty = true;
        StatusText = L.GetFormat("StatusRecovered", Path.GetFileName(sidecarPath));
    }

    public MacroScript BuildScript() => new()
    {
        Name = BaseName,
        Blocks = Blocks.Select(r => r.Block).ToList(),
    };

    /// <summary>Asks to save unsaved changes: true when saved or discarded, false when cancelled.</summary>
    public async Task<bool> ConfirmDiscardDirtyAsync()
    {
        if (!IsDirty) return true;
        var answer = MessageBox.Show(L.GetFormat("SaveChangesPrompt", BaseName), L["UnsavedChangesTitle"],
            MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
        if (answer == MessageBoxResult.Cancel) return false;
        if (answer == MessageBoxResult.Yes) return await SaveToAsync(CurrentFilePath);
        // Discarding clears the flag, so the window's close does not ask again.
        IsDirty = false;
        _autosaveTimer.Stop();
        return true;
    }

    [RelayCommand]
    private async Task SaveAsync() => await SaveToAsync(CurrentFilePath);

    [RelayCommand]
    private async Task SaveAsAsync() => await SaveToAsync(null);

    /// <summary>Saves to <paramref name="path"/>, asking for one when null; false when cancelled or failed.</summary>
    private async Task<bool> SaveToAsync(string? path)
    {
        path ??= _dialogs.AskSavePath(BaseName + ".json");
        if (string.IsNullOrEmpty(path)) return false;
        var wasUntitled = CurrentFilePath is null;
        try
        {
            await MacroSerializer.SaveAsync(BuildScript(), path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText = L.GetFormat("SaveFailed", ex.Message);
            return false;
        }
        CurrentFilePath = path;
        IsDirty = false;
        _autosaveTimer.Stop();
        // The untitled sidecar would otherwise be offered for recovery at every start.
        if (wasUntitled && File.Exists(SidecarPath(null, 1))) File.Delete(SidecarPath(null, 1));
        StatusText = L.GetFormat("StatusSaved", Path.GetFileName(path));
        FileOpenedOrSaved?.Invoke(path);
        return true;
    }

    [RelayCommand]
    private async Task AppendFromFileAsync()
    {
        var path = _dialogs.AskOpenPath();
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            var script = await MacroSerializer.LoadAsync(path);
            InsertBlocks(script.Blocks, Blocks.Count);
            StatusText = L.GetFormat("StatusAppended", script.Blocks.Count, Path.GetFileName(path));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            StatusText = ex.Message;
        }
    }

    public async Task InsertTemplateAsync(string path)
    {
        var blocks = await TemplateService.LoadTemplateAsync(path);
        InsertBlocks(blocks, InsertIndex());
        StatusText = L.GetFormat("StatusTemplateInserted", Path.GetFileNameWithoutExtension(path));
    }

    /// <summary>Saves the selection, or the whole macro when nothing is selected, as a named template.</summary>
    [RelayCommand]
    private async Task SaveAsTemplateAsync()
    {
        var rows = SelectedRows();
        var blocks = (rows.Count > 0 ? rows : Blocks.ToList()).Select(r => r.Block).ToList();
        if (blocks.Count == 0) return;
        var name = await _prompt.PromptAsync(L["TemplateNamePrompt"], BaseName, CancellationToken.None);
        if (string.IsNullOrWhiteSpace(name)) return;
        try
        {
            await TemplateService.SaveTemplateAsync(name, blocks);
            StatusText = L.GetFormat("StatusTemplateSaved", name);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText = L.GetFormat("SaveFailed", ex.Message);
        }
    }

    /// <summary>Appends the blocks of a CSV file; the count and any warnings go to the status text.</summary>
    public async Task ImportCsvAsync(string path)
    {
        string text;
        try
        {
            text = await File.ReadAllTextAsync(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText = ex.Message;
            return;
        }
        var result = CsvMacroImporter.Parse(text);
        InsertBlocks(result.Blocks, Blocks.Count);
        StatusText = result.Warnings.Count == 0
            ? L.GetFormat("StatusCsvImported", result.Blocks.Count)
            : L.GetFormat("StatusCsvImportedWarnings", result.Blocks.Count, result.Warnings.Count,
                string.Join("; ", result.Warnings));
    }

    /// <summary>
    /// Appends blocks sent by the bridge (a block list, or a whole macro file) and returns how
    /// many were added; bad JSON throws <see cref="InvalidDataException"/>.
    /// </summary>
    public int AppendCapturedActions(string json)
    {
        var blocks = json.TrimStart().StartsWith('[')
            ? MacroSerializer.DeserializeBlocks(json)
            : MacroSerializer.Deserialize(json).Blocks;
        InsertBlocks(blocks, Blocks.Count);
        StatusText = L.GetFormat("CaptureReceived", blocks.Count);
        return blocks.Count;
    }

    public void ApplySettings(AppSettings settings)
    {
        _settings = settings;
        RecordMouseMoves = settings.RecordMouseMovesDefault;
        if (!settings.AutoSaveEnabled) _autosaveTimer.Stop();
    }

    // ---------- autosave ----------

    /// <summary>
    /// "&lt;file&gt;.autosave.json" for slot 1 and "&lt;file&gt;.autosave.N.json" after it, the names
    /// the window and the settings dialog look for; an untitled tab has one sidecar in app data.
    /// </summary>
    private static string SidecarPath(string? file, int slot) => file is null
        ? Path.Combine(AppDataDirectory, "autosave", "Untitled.autosave.json")
        : slot == 1 ? file + ".autosave.json" : $"{file}.autosave.{slot}.json";

    private void WriteAutosave()
    {
        _autosaveTimer.Stop();
        if (!_settings.AutoSaveEnabled || !IsDirty) return;
        try
        {
            var file = CurrentFilePath;
            if (file is null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SidecarPath(null, 1))!);
            }
            else
            {
                // Oldest first, so each copy moves into the slot the previous move emptied.
                File.Delete(SidecarPath(file, AutosaveSlots));
                for (var slot = AutosaveSlots - 1; slot >= 1; slot--)
                {
                    if (File.Exists(SidecarPath(file, slot)))
                        File.Move(SidecarPath(file, slot), SidecarPath(file, slot + 1));
                }
            }
            File.WriteAllText(SidecarPath(file, 1), MacroSerializer.Serialize(BuildScript()));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText = L.GetFormat("AutosaveFailed", ex.Message);
        }
    }

    // ---------- edit history ----------

    private void OnBlocksChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
            foreach (MacroBlockViewModel row in e.OldItems) row.PropertyChanged -= OnRowPropertyChanged;
        if (e.NewItems is not null)
            foreach (MacroBlockViewModel row in e.NewItems) row.PropertyChanged += OnRowPropertyChanged;
        PlayCommand.NotifyCanExecuteChanged();
        // Drag-to-reorder moves rows directly, so the collection itself is what records edits.
        Commit();
    }

    private void OnRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MacroBlockViewModel.Block)) return;
        if (ReferenceEquals(sender, Selected)) SelectedJson = MacroSerializer.SerializeBlock(Selected!.Block);
        Commit();
    }

    /// <summary>Runs several changes as one undo step.</summary>
    private void Edit(Action change)
    {
        _batchDepth++;
        try
        {
            change();
        }
        finally
        {
            _batchDepth--;
        }
        Commit();
    }

    /// <summary>Records the current list as one edit when it differs from the last recorded one.</summary>
    private void Commit()
    {
        if (_batchDepth > 0) return;
        var current = Blocks.Select(r => r.Block).ToList();
        if (current.SequenceEqual(_committed, ReferenceEqualityComparer.Instance)) return;
        _undo.Push(_committed);
        _redo.Clear();
        _committed = current;
        MarkChanged();
    }

    private void MarkChanged()
    {
        IsDirty = true;
        if (_settings.AutoSaveEnabled)
        {
            // Restarted on every change, so a burst of edits writes one autosave.
            _autosaveTimer.Stop();
            _autosaveTimer.Start();
        }
    }

    [RelayCommand]
    private void Undo()
    {
        if (_undo.Count == 0) return;
        _redo.Push(_committed);
        SetRows(_undo.Pop());
        MarkChanged();
    }

    [RelayCommand]
    private void Redo()
    {
        if (_redo.Count == 0) return;
        _undo.Push(_committed);
        SetRows(_redo.Pop());
        MarkChanged();
    }

    /// <summary>Replaces the whole list as a fresh start: no undo history.</summary>
    private void ResetBlocks(IReadOnlyList<MacroBlock> blocks)
    {
        SetRows(blocks);
        _undo.Clear();
        _redo.Clear();
        _autosaveTimer.Stop();
    }

    /// <summary>Replaces every row without recording an edit; the list becomes the recorded state.</summary>
    private void SetRows(IReadOnlyList<MacroBlock> blocks)
    {
        _batchDepth++;
        try
        {
            // Clear raises Reset without the old rows, so they are unhooked here.
            foreach (var row in Blocks) row.PropertyChanged -= OnRowPropertyChanged;
            Blocks.Clear();
            foreach (var block in blocks) Blocks.Add(new MacroBlockViewModel(block));
        }
        finally
        {
            _batchDepth--;
        }
        _committed = blocks;
        Selected = null;
    }

    // ---------- selection helpers ----------

    partial void OnSelectedChanged(MacroBlockViewModel? value)
    {
        SelectedJson = value is null ? string.Empty : MacroSerializer.SerializeBlock(value.Block);
    }

    /// <summary>The selected rows in timeline order; the single Selected row when the list is empty.</summary>
    private List<MacroBlockViewModel> SelectedRows()
    {
        IEnumerable<MacroBlockViewModel> rows = SelectedItems.Count > 0
            ? SelectedItems
            : Selected is null ? Array.Empty<MacroBlockViewModel>() : new[] { Selected };
        return rows.Where(Blocks.Contains).OrderBy(Blocks.IndexOf).ToList();
    }

    /// <summary>Just after the last selected row, else at the end.</summary>
    private int InsertIndex()
    {
        var rows = SelectedRows();
        return rows.Count == 0 ? Blocks.Count : Blocks.IndexOf(rows[^1]) + 1;
    }

    /// <summary>Inserts blocks as one edit and selects the last one, so further additions follow it.</summary>
    private void InsertBlocks(IEnumerable<MacroBlock> blocks, int index)
    {
        MacroBlockViewModel? last = null;
        Edit(() =>
        {
            foreach (var block in blocks)
            {
                last = new MacroBlockViewModel(block);
                Blocks.Insert(index++, last);
            }
        });
        if (last is not null) Selected = last;
    }

    /// <summary>
    /// Fresh instances of the blocks: playback maps running blocks to rows by reference, so no two
    /// rows may share a block.
    /// </summary>
    private static IReadOnlyList<MacroBlock> DeepCopy(IEnumerable<MacroBlock> blocks) =>
        MacroSerializer.DeserializeBlocks(MacroSerializer.SerializeBlocks(blocks));

    // ---------- block editing ----------

    [RelayCommand]
    private void DuplicateSelected()
    {
        var rows = SelectedRows();
        if (rows.Count == 0) return;
        InsertBlocks(DeepCopy(rows.Select(r => r.Block)), Blocks.IndexOf(rows[^1]) + 1);
    }

    [RelayCommand]
    private void DeleteSelected()
    {
        var rows = SelectedRows();
        if (rows.Count == 0) return;
        var first = Blocks.IndexOf(rows[0]);
        Edit(() =>
        {
            foreach (var row in rows) Blocks.Remove(row);
        });
        Selected = Blocks.Count == 0 ? null : Blocks[Math.Min(first, Blocks.Count - 1)];
    }

    [RelayCommand]
    private void MoveUp()
    {
        var rows = SelectedRows();
        if (rows.Count == 0 || Blocks.IndexOf(rows[0]) == 0) return;
        Edit(() =>
        {
            foreach (var row in rows)
            {
                var index = Blocks.IndexOf(row);
                Blocks.Move(index, index - 1);
            }
        });
    }

    [RelayCommand]
    private void MoveDown()
    {
        var rows = SelectedRows();
        if (rows.Count == 0 || Blocks.IndexOf(rows[^1]) == Blocks.Count - 1) return;
        Edit(() =>
        {
            for (var i = rows.Count - 1; i >= 0; i--)
            {
                var index = Blocks.IndexOf(rows[i]);
                Blocks.Move(index, index + 1);
            }
        });
    }

    [RelayCommand]
    private void Copy()
    {
        var rows = SelectedRows();
        if (rows.Count == 0) return;
        _clipboard.SetText(MacroSerializer.SerializeBlocks(rows.Select(r => r.Block)));
        StatusText = L.GetFormat("StatusCopied", rows.Count);
    }

    [RelayCommand]
    private void Cut()
    {
        if (SelectedRows().Count == 0) return;
        Copy();
        DeleteSelected();
    }

    [RelayCommand]
    private void Paste()
    {
        IReadOnlyList<MacroBlock> blocks;
        try
        {
            blocks = MacroSerializer.DeserializeBlocks(_clipboard.GetText());
        }
        catch (InvalidDataException)
        {
            StatusText = L["StatusPasteNotBlocks"];
            return;
        }
        InsertBlocks(blocks, InsertIndex());
        StatusText = L.GetFormat("StatusPasted", blocks.Count);
    }

    [RelayCommand]
    private void GroupSelected() => WrapSelected(children => new GroupBlock(children));

    [RelayCommand]
    private void WrapInLoop() => WrapSelected(children => new LoopBlock(2, children));

    [RelayCommand]
    private void Ungroup() => UnwrapSelected<GroupBlock>(g => g.Children);

    [RelayCommand]
    private void UnwrapLoop() => UnwrapSelected<LoopBlock>(l => l.Body);

    /// <summary>Replaces the selected rows with one container holding their blocks, where the first one was.</summary>
    private void WrapSelected(Func<IReadOnlyList<MacroBlock>, MacroBlock> makeContainer)
    {
        var rows = SelectedRows();
        if (rows.Count == 0) return;
        var index = Blocks.IndexOf(rows[0]);
        var container = new MacroBlockViewModel(makeContainer(rows.Select(r => r.Block).ToList()));
        Edit(() =>
        {
            foreach (var row in rows) Blocks.Remove(row);
            Blocks.Insert(index, container);
        });
        Selected = container;
    }

    /// <summary>Replaces each selected container of type <typeparamref name="T"/> by its blocks.</summary>
    private void UnwrapSelected<T>(Func<T, IReadOnlyList<MacroBlock>> children) where T : MacroBlock
    {
        var rows = SelectedRows().Where(r => r.Block is T).ToList();
        if (rows.Count == 0) return;
        Edit(() =>
        {
            foreach (var row in rows)
            {
                var index = Blocks.IndexOf(row);
                Blocks.RemoveAt(index);
                foreach (var block in children((T)row.Block)) Blocks.Insert(index++, new MacroBlockViewModel(block));
            }
        });
    }

    /// <summary>Disables the selection when all of it is enabled, else enables all of it.</summary>
    [RelayCommand]
    private void ToggleEnabled()
    {
        var rows = SelectedRows();
        if (rows.Count == 0) return;
        var enable = !rows.All(r => r.Block.Enabled);
        Edit(() =>
        {
            foreach (var row in rows) row.Block = row.Block with { Enabled = enable };
        });
    }

    /// <summary>Adds a block with default values of the palette's kind (the serializer's discriminator) after the selection.</summary>
    [RelayCommand]
    private void AddBlock(string kind)
    {
        MacroBlock block = kind switch
        {
            "mouse_move" => new MouseMoveBlock(0, 0),
            "mouse_button" => new MouseButtonBlock(MouseButton.Left, KeyEventType.Press),
            "mouse_click" => new MouseClickBlock(MouseButton.Left),
            "mouse_scroll" => new MouseScrollBlock(-120),
            "key_event" => new KeyEventBlock(VirtualKey.Shift, KeyEventType.Press),
            "key_press" => new KeyPressBlock(VirtualKey.Enter),
            "type_text" => new TypeTextBlock(string.Empty),
            "delay" => new DelayBlock(500),
            "loop" => new LoopBlock(2, new List<MacroBlock>()),
            "wait_for_image" => new WaitForImageBlock(string.Empty),
            "if_image_found" => new IfImageFoundBlock(string.Empty, new List<MacroBlock>()),
            "set_variable" => new SetVariableBlock("name", string.Empty),
            "increment_counter" => new IncrementCounterBlock("counter"),
            "prompt_input" => new PromptInputBlock(string.Empty, "input"),
            "if_variable" => new IfVariableBlock("name", VariableCompareOp.Equals, string.Empty, new List<MacroBlock>()),
            "group" => new GroupBlock(new List<MacroBlock>()),
            "wait_pixel" => new WaitForPixelColorBlock(0, 0, "#000000"),
            "mouse_drag" => new MouseDragBlock(0, 0, 100, 100),
            "clipboard_read" => new ClipboardReadBlock("clipboard"),
            "clipboard_write" => new ClipboardWriteBlock(string.Empty),
            "launch_app" => new LaunchAppBlock(string.Empty),
            "window_focus" => new WindowFocusBlock(string.Empty),
            "file_read" => new FileReadBlock(string.Empty, "content"),
            "file_write" => new FileWriteBlock(string.Empty, string.Empty),
            _ => throw new ArgumentException($"Unknown block kind '{kind}'.", nameof(kind)),
        };
        InsertBlocks(new[] { block }, InsertIndex());
    }

    /// <summary>Replaces the selected block with the inspector's JSON; a parse error goes to the status text.</summary>
    [RelayCommand]
    private void ApplyJson()
    {
        if (Selected is null) return;
        try
        {
            Selected.Block = MacroSerializer.DeserializeBlock(SelectedJson);
            StatusText = L["StatusJsonApplied"];
        }
        catch (InvalidDataException ex)
        {
            StatusText = ex.Message;
        }
    }

    /// <summary>Sets the selected mouse or pixel block's X/Y to a picked point, else adds a click there.</summary>
    [RelayCommand]
    private void PickPoint()
    {
        var point = _pointPicker.PickPoint();
        if (point is null) return;
        MacroBlock? updated = Selected?.Block switch
        {
            // The expressions take the place of X/Y when set, so a picked point clears them.
            MouseMoveBlock m => m with { X = point.X, Y = point.Y, ExpressionX = null, ExpressionY = null },
            MouseClickBlock c => c with { X = point.X, Y = point.Y, ExpressionX = null, ExpressionY = null },
            MouseButtonBlock b => b with { X = point.X, Y = point.Y, ExpressionX = null, ExpressionY = null },
            WaitForPixelColorBlock p => p with { X = point.X, Y = point.Y },
            _ => null,
        };
        if (updated is not null)
            Selected!.Block = updated;
        else
            InsertBlocks(new[] { new MouseClickBlock(MouseButton.Left, MouseEventType.Click, point.X, point.Y) }, InsertIndex());
        StatusText = L.GetFormat("StatusPointPicked", point.X, point.Y);
    }

    /// <summary>
    /// Saves a captured region as a PNG beside the macro (app data for an untitled one) and points
    /// the selected image block at it, else adds a wait-for-image block.
    /// </summary>
    [RelayCommand]
    private void CaptureImage()
    {
        var capture = _regionCapture.CaptureRegion();
        if (capture is null) return;
        var directory = CurrentFilePath is null
            ? Path.Combine(AppDataDirectory, "images")
            : Path.GetDirectoryName(Path.GetFullPath(CurrentFilePath))!;
        var path = Path.Combine(directory, $"capture_{DateTime.Now:yyyyMMdd_HHmmss_fff}.png");
        try
        {
            Directory.CreateDirectory(directory);
            File.WriteAllBytes(path, capture.PngBytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText = L.GetFormat("SaveFailed", ex.Message);
            return;
        }
        MacroBlock? updated = Selected?.Block switch
        {
            WaitForImageBlock w => w with { ImageRef = path },
            IfImageFoundBlock i => i with { ImageRef = path },
            _ => null,
        };
        if (updated is not null)
            Selected!.Block = updated;
        else
            InsertBlocks(new[] { new WaitForImageBlock(path) }, InsertIndex());
        StatusText = L.GetFormat("StatusImageCaptured", path);
    }

    // ---------- search ----------

    [RelayCommand]
    private void ToggleSearch() => IsSearchActive = !IsSearchActive;

    partial void OnSearchTextChanged(string value)
    {
        // Typing jumps to the first match from the top.
        if (value.Length > 0) SelectMatch(-1, 1);
    }

    [RelayCommand]
    private void FindNext() => SelectMatch(Selected is null ? -1 : Blocks.IndexOf(Selected), 1);

    [RelayCommand]
    private void FindPrevious() => SelectMatch(Selected is null ? Blocks.Count : Blocks.IndexOf(Selected), -1);

    /// <summary>Selects the next row from <paramref name="from"/> in <paramref name="step"/>'s direction whose kind, summary or label holds the search text, wrapping around.</summary>
    private void SelectMatch(int from, int step)
    {
        if (SearchText.Length == 0 || Blocks.Count == 0) return;
        var matches = Blocks.Where(IsMatch).ToList();
        if (matches.Count == 0)
        {
            StatusText = L["StatusNoMatch"];
            return;
        }
        for (int i = 1; i <= Blocks.Count; i++)
        {
            var index = ((from + step * i) % Blocks.Count + Blocks.Count) % Blocks.Count;
            if (!IsMatch(Blocks[index])) continue;
            Selected = Blocks[index];
            StatusText = L.GetFormat("StatusMatch", matches.IndexOf(Blocks[index]) + 1, matches.Count);
            return;
        }
    }

    private bool IsMatch(MacroBlockViewModel row) =>
        row.Kind.Contains(SearchText, StringComparison.OrdinalIgnoreCase)
        || row.Summary.Contains(SearchText, StringComparison.OrdinalIgnoreCase)
        || (row.Block.Label?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false);

    // ---------- watches ----------

    [RelayCommand]
    private void AddWatch()
    {
        // "{name}" is how macros write a variable, so the braces are accepted too.
        var name = NewWatchName.Trim().Trim('{', '}');
        if (name.Length == 0 || Watches.Any(w => w.Name == name)) return;
        Watches.Add(new WatchEntry(name) { Value = WatchValue(_variables, name) });
        NewWatchName = string.Empty;
    }

    [RelayCommand]
    private void RemoveWatch(WatchEntry? entry)
    {
        if (entry is not null) Watches.Remove(entry);
    }

    private static string WatchValue(IReadOnlyDictionary<string, string> variables, string name) =>
        variables.TryGetValue(name, out var value) ? value : L["WatchUnset"];

    private void UpdateWatches(IReadOnlyDictionary<string, string> variables)
    {
        foreach (var watch in Watches) watch.Value = WatchValue(variables, watch.Name);
    }

    // ---------- playback ----------

    private bool OtherTabBusy => Shell is { } shell && (shell.IsAnyPlaying || shell.IsAnyRecording);

    private bool CanPlay() => !IsPlaying && !IsRecording && Blocks.Count > 0 && !OtherTabBusy;

    private void OnShellPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ShellViewModel.IsAnyPlaying) or nameof(ShellViewModel.IsAnyRecording))
        {
            PlayCommand.NotifyCanExecuteChanged();
            ToggleRecordingCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>Plays, or stops when playing (hotkey and tray).</summary>
    public void TriggerPlay()
    {
        if (IsPlaying)
            Stop();
        else if (PlayCommand.CanExecute(null))
            PlayCommand.Execute(null);
    }

    [RelayCommand(CanExecute = nameof(CanPlay))]
    private async Task PlayAsync()
    {
        var script = BuildScript();
        using var cts = new CancellationTokenSource();
        _runCts = cts;
        IsPaused = false;
        IsPlaying = true;
        StatusText = L["StatusPlaying"];
        var watch = Stopwatch.StartNew();
        MacroExecutor? executor = null;
        string status, message;
        string? error = null;
        try
        {
            executor = CreateExecutor(script);
            // RunAsync runs on a pool thread, so the window stays responsive while it waits and sends input.
            await executor.RunAsync(script, cts.Token);
            status = "Completed";
            message = L.GetFormat("PlaybackCompleted", watch.Elapsed.TotalSeconds.ToString("0.0"));
        }
        catch (OperationCanceledException)
        {
            status = "Stopped";
            message = L["PlaybackStopped"];
        }
        catch (Exception ex)
        {
            status = "Failed";
            error = ex.Message;
            message = L.GetFormat("PlaybackFailed", ex.Message);
        }
        _runCts = null;
        lock (_gateLock) _pauseGate = null;
        lock (_progressLock) _pendingProgress = null;
        if (_executingRow is not null) _executingRow.IsExecuting = false;
        _executingRow = null;
        if (executor is not null) _variables = new Dictionary<string, string>(executor.Variables);
        UpdateWatches(_variables);
        IsPaused = false;
        IsPlaying = false;
        StatusText = message;
        RunHistoryService.Record(script.Name, status, watch.Elapsed, error);
        PlaybackEnded?.Invoke(message, error is not null);
    }

    /// <summary>
    /// An executor for this run: speed and (when kept across runs) variables from the settings,
    /// and the hook that reports progress and pauses before every block.
    /// </summary>
    private MacroExecutor CreateExecutor(MacroScript script)
    {
        var rowOf = MapRunningBlocksToRows(script);
        var capture = new GdiScreenCapture();
        var executor = new MacroExecutor(new InputSimulator(), new CornerFailsafe(), new TemplateMatcher(capture),
            _prompt, capture, _clipboard)
        {
            SpeedMultiplier = _settings.DefaultSpeedMultiplier > 0 ? _settings.DefaultSpeedMultiplier : 1.0,
        };
        if (_settings.PersistVariablesAcrossRuns)
        {
            foreach (var (name, value) in _variables) executor.Variables[name] = value;
        }
        executor.BeforeBlockAsync = async (block, ct) =>
        {
            var row = rowOf.GetValueOrDefault(block);
            if (row is not null) ExecutingBlockStarted?.Invoke(row);
            // The hook runs on the run's thread, the only place the variables may be read mid-run.
            PostProgress(row, new Dictionary<string, string>(executor.Variables));
            await WaitWhilePausedAsync(ct);
        };
        return executor;
    }

    /// <summary>
    /// Every block instance of the script, nested ones included, mapped to the top-level row that
    /// holds it. Records compare by value, so the map compares references.
    /// </summary>
    private Dictionary<MacroBlock, MacroBlockViewModel> MapRunningBlocksToRows(MacroScript script)
    {
        var map = new Dictionary<MacroBlock, MacroBlockViewModel>(ReferenceEqualityComparer.Instance);
        void Add(MacroBlock block, MacroBlockViewModel row)
        {
            map[block] = row;
            IEnumerable<MacroBlock> children = block switch
            {
                GroupBlock g => g.Children,
                LoopBlock l => l.Body,
                IfImageFoundBlock i => i.Then.Concat(i.Else ?? Array.Empty<MacroBlock>()),
                IfVariableBlock v => v.Then.Concat(v.Else ?? Array.Empty<MacroBlock>()),
                _ => Array.Empty<MacroBlock>(),
            };
            foreach (var child in children) Add(child, row);
        }
        for (var i = 0; i < script.Blocks.Count; i++) Add(script.Blocks[i], Blocks[i]);
        return map;
    }

    /// <summary>Hands the running row and variables to the UI thread, keeping only the latest when one is pending.</summary>
    private void PostProgress(MacroBlockViewModel? row, Dictionary<string, string> variables)
    {
        bool schedule;
        lock (_progressLock)
        {
            schedule = _pendingProgress is null;
            _pendingProgress = (row, variables);
        }
        if (schedule) _dispatcher.InvokeAsync(ApplyProgress, DispatcherPriority.Background);
    }

    private void ApplyProgress()
    {
        (MacroBlockViewModel? Row, Dictionary<string, string> Variables)? progress;
        lock (_progressLock)
        {
            progress = _pendingProgress;
            _pendingProgress = null;
        }
        // Null when the run ended before this update got its turn.
        if (progress is not { } p || !IsPlaying) return;
        if (!ReferenceEquals(_executingRow, p.Row))
        {
            if (_executingRow is not null) _executingRow.IsExecuting = false;
            _executingRow = p.Row;
            if (_executingRow is not null) _executingRow.IsExecuting = true;
        }
        UpdateWatches(p.Variables);
    }

    /// <summary>Waits while paused; in step mode every block pauses until PauseResume is pressed.</summary>
    private async Task WaitWhilePausedAsync(CancellationToken ct)
    {
        Task? wait;
        lock (_gateLock)
        {
            if (StepMode) _pauseGate ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            wait = _pauseGate?.Task;
        }
        if (wait is null) return;
        _ = _dispatcher.InvokeAsync(() =>
        {
            // The gate may already be released when this runs, so the flag follows the gate.
            lock (_gateLock) IsPaused = _pauseGate is not null;
            if (IsPaused) StatusText = L["StatusPaused"];
        });
        await wait.WaitAsync(ct);
    }

    [RelayCommand(CanExecute = nameof(IsPlaying))]
    private void PauseResume()
    {
        lock (_gateLock)
        {
            if (_pauseGate is null)
            {
                _pauseGate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            else
            {
                _pauseGate.TrySetResult();
                _pauseGate = null;
            }
            IsPaused = _pauseGate is not null;
        }
        StatusText = IsPaused ? L["StatusPaused"] : L["StatusPlaying"];
    }

    [RelayCommand(CanExecute = nameof(IsPlaying))]
    private void Stop() => _runCts?.Cancel();

    // ---------- recording ----------

    private bool CanToggleRecording() => IsRecording || (!IsPlaying && !OtherTabBusy);

    /// <summary>Starts recording, or stops it and appends the recorded blocks.</summary>
    [RelayCommand(CanExecute = nameof(CanToggleRecording))]
    public void ToggleRecording()
    {
        if (IsRecording)
        {
            _hookHost.EventRaised -= OnHookEvent;
            var blocks = _recorder!.Finish().ToList();
            _recorder = null;
            // The hook sees the Record button's mouse-up before WPF raises Click, so a recording
            // stopped from the toolbar ends with that click: it and the delay before it are left out.
            // The button's click has activated the main window; a hotkey stop leaves it inactive.
            if (blocks.Count > 0 && blocks[^1] is MouseClickBlock { X: int x, Y: int y } && IsOnMainWindow(x, y))
            {
                blocks.RemoveAt(blocks.Count - 1);
                if (blocks.Count > 0 && blocks[^1] is DelayBlock) blocks.RemoveAt(blocks.Count - 1);
            }
            IsRecording = false;
            InsertBlocks(blocks, Blocks.Count);
            StatusText = L.GetFormat("StatusRecorded", blocks.Count);
            return;
        }
        // The hotkeys are called directly as well, so the rule is checked here too.
        if (!CanToggleRecording()) return;
        // The record and play hotkeys are what start and stop this, so they stay out of the macro.
        var ignored = new[]
        {
            (VirtualKey)KeyInterop.VirtualKeyFromKey(_settings.RecordToggle.Key),
            (VirtualKey)KeyInterop.VirtualKeyFromKey(_settings.PlayToggle.Key),
        };
        _recorder = new MacroRecorder(RecordMouseMoves, ignored);
        _hookHost.EventRaised += OnHookEvent;
        IsRecording = true;
        StatusText = L["StatusRecording"];
    }

    /// <summary>Whether a point in screen pixels lies on the app's own main window while it is the active window.</summary>
    private static bool IsOnMainWindow(int x, int y)
    {
        if (Application.Current?.MainWindow is not { IsVisible: true, IsActive: true } window) return false;
        var point = window.PointFromScreen(new Point(x, y));
        return point.X >= 0 && point.Y >= 0 && point.X < window.ActualWidth && point.Y < window.ActualHeight;
    }

    /// <summary>On the hook thread; the recorder is thread-safe. Injected input is playback, not the user.</summary>
    private void OnHookEvent(HookEvent e)
    {
        if (!e.Injected) _recorder?.Add(e);
    }

    public void Dispose()
    {
        L.PropertyChanged -= OnLanguageChanged;
        if (IsRecording) _hookHost.EventRaised -= OnHookEvent;
        _recorder = null;
        _runCts?.Cancel();
        _autosaveTimer.Stop();
    }
}
