using AutoFlowMacro.UI.Services;
using Wpf.Ui.Controls;

namespace AutoFlowMacro.UI.Views;

/// <summary>
/// Lists the recorded runs (time, macro, status, duration, error), newest first. Close needs no
/// handler: its IsCancel closes the dialog.
/// </summary>
public partial class RunHistoryDialog : FluentWindow
{
    public RunHistoryDialog()
    {
        InitializeComponent();
        // The log is kept oldest first.
        HistoryList.ItemsSource = RunHistoryService.ReadAll().Reverse().ToList();
    }
}
