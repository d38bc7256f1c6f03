/*
 * Code-behind for the queue window. Queue is the editable list, and OnRunClick walks a snapshot of
 * it, calling RunOneAsync for each path, which opens the file through the shell view model and
 * awaits its PlaybackEnded event. The _runCts field doubles as the running flag: it is set for the
 * length of one run, blocks a second run from starting, and is what the Stop button cancels. Run
 * and Stop are toggled at the start and restored in finally, whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using AutoFlowMacro.UI.Services;
using AutoFlowMacro.UI.ViewModels;
using Wpf.Ui.Controls;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;

namespace AutoFlowMacro.UI.Views;

/// <summary>Macro queue: builds a list of macro file paths (added from the recent-files list, or
/// browsed), lets you reorder/remove them, then runs them in order: each path is opened in a new
/// tab and that tab plays through until <code>PlaybackEnded</code> fires. A failure or a stop
/// ends the queue.</summary>
public partial class MacroQueueDialog : FluentWindow
{
    private readonly ShellViewModel _shell;
    private readonly Func<IReadOnlyList<string>> _recentProvider;
    private readonly IFileDialogService _dialogs;
    private CancellationTokenSource? _runCts;

    public ObservableCollection<string> Queue { get; } = new();

    /// <summary><paramref name="recentProvider"/> supplies the recent-files list shown by the
    /// "add from recent" menu.</summary>
    public MacroQueueDialog(ShellViewModel shell, Func<IReadOnlyList<string>> recentProvider, IFileDialogService dialogs)
    {
        InitializeComponent();
        _shell = shell;
        _recentProvider = recentProvider;
        _dialogs = dialogs;
        QueueList.ItemsSource = Queue;
    }

    private void OnAddFromRecentClick(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu();
        var recent = _recentProvider();
        if (recent.Count == 0)
        {
            menu.Items.Add(new MenuItem { Header = LocalizationService.Instance["NoRecentFiles"], IsEnabled = false });
        }
        else
        {
            foreach (var path in recent)
            {
                var item = new MenuItem { Header = path };
                // Each iteration captures its own path, so each menu item adds the path it shows;
                // the queue accepts duplicates.
                item.Click += (_, _) => Queue.Add(path);
                menu.Items.Add(item);
            }
        }
        menu.PlacementTarget = AddFromRecentButton;
        menu.IsOpen = true;
    }

    private void OnAddFileClick(object sender, RoutedEventArgs e)
    {
        var path = _dialogs.AskOpenPath();
        if (!string.IsNullOrEmpty(path)) Queue.Add(path);
    }

    private void OnUpClick(object sender, RoutedEventArgs e)
    {
        var idx = QueueList.SelectedIndex;
        // SelectedIndex is -1 with no selection, and index 0 cannot move up; the selection follows
        // the moved item, so repeated clicks keep moving it.
        if (idx > 0)
        {
            Queue.Move(idx, idx - 1);
            QueueList.SelectedIndex = idx - 1;
        }
    }

    private void OnDownClick(object sender, RoutedEventArgs e)
    {
        var idx = QueueList.SelectedIndex;
        // With three items only indexes 0 and 1 can move down, and -1 is rejected.
        if (idx >= 0 && idx < Queue.Count - 1)
        {
            Queue.Move(idx, idx + 1);
            QueueList.SelectedIndex = idx + 1;
        }
    }

    private void OnRemoveClick(object sender, RoutedEventArgs e)
    {
        var idx = QueueList.SelectedIndex;
        if (idx >= 0) Queue.RemoveAt(idx);
    }

    private void OnClearClick(object sender, RoutedEventArgs e) => Queue.Clear();

    private async void OnRunClick(object sender, RoutedEventArgs e)
    {
        if (_runCts is not null || Queue.Count == 0) return;
        _runCts = new CancellationTokenSource();
        RunButton.IsEnabled = false;
        StopButton.IsEnabled = true;
        try
        {
            int idx = 0, total = Queue.Count;
            // Iterates a copy so that edits to Queue during the awaits do not break the
            // enumeration; total is also fixed at the start.
            foreach (var path in Queue.ToList())
            {
                idx++;
                // Checked before each item, so a Stop that lands between items ends the run before
                // the next file is opened.
                _runCts.Token.ThrowIfCancellationRequested();
                StatusText.Text = LocalizationService.Instance.GetFormat("QueueRunningStatus", idx, total, Path.GetFileNameWithoutExtension(path));
                await RunOneAsync(path, _runCts.Token);
            }
            StatusText.Text = LocalizationService.Instance.GetFormat("QueueDoneStatus", total);
        }
        catch (OperationCanceledException)
        {
            // Reached through ThrowIfCancellationRequested or through the cancelled wait in
            // RunOneAsync, since TaskCanceledException derives from OperationCanceledException.
            StatusText.Text = LocalizationService.Instance["QueueStoppedStatus"];
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
        finally
        {
            _runCts?.Dispose();
            _runCts = null;
            RunButton.IsEnabled = true;
            StopButton.IsEnabled = false;
        }
    }

    /// <summary>Opens a tab for <paramref name="path"/> and plays it through until
    /// <code>PlaybackEnded</code> fires. Returns at once if no tab is active or the tab cannot
    /// play; cancelling stops the playback.</summary>
    private async Task RunOneAsync(string path, CancellationToken ct)
    {
        // Continuations resume on the UI thread, which the tab commands and the later status
        // updates need.
        await _shell.OpenInNewTabAsync(path).ConfigureAwait(true);
        var tab = _shell.ActiveTab;
        // With no active tab, the item counts as finished and the queue moves on.
        if (tab is null) return;

        // Asynchronous continuations keep the rest of the queue from running inline inside
        // whatever code raises PlaybackEnded.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<string, bool> handler = (_, __) => tcs.TrySetResult(true);
        // Subscribed before Play so an end event raised during Execute is not missed; the handler
        // ignores its arguments, so any PlaybackEnded from the shell completes the wait.
        _shell.PlaybackEnded += handler;
        // On Stop, this halts the tab if it is playing and cancels the wait, which surfaces as an
        // exception in OnRunClick.
        using var registration = ct.Register(() =>
        {
            if (tab.IsPlaying) tab.StopCommand.Execute(null);
            tcs.TrySetCanceled();
        });
        try
        {
            // A tab that cannot play returns normally, so the queue continues with the next file.
            if (!tab.PlayCommand.CanExecute(null)) return;
            tab.PlayCommand.Execute(null);
            await tcs.Task.ConfigureAwait(true);
        }
        finally
        {
            // Detached on every exit, including cancellation, so handlers do not pile up across
            // items.
            _shell.PlaybackEnded -= handler;
        }
    }

    private void OnStopClick(object sender, RoutedEventArgs e) => _runCts?.Cancel();

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
