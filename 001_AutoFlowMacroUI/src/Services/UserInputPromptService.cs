using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using AutoFlowMacro.Core.Execution;
using AutoFlowMacro.UI.Views;

namespace AutoFlowMacro.UI.Services;

/// <summary>
/// Modal-dialog-based implementation of <see cref="IUserInputPrompt"/>. Each
/// prompt runs inside the current application's dispatcher so the modal window
/// can be owned by the main window when it is shown.
/// </summary>
public sealed class UserInputPromptService : IUserInputPrompt
{
    /// <inheritdoc />
    public Task<string?> PromptAsync(string prompt, string? defaultValue, CancellationToken ct)
    {
        // With no running WPF application there is nothing to show a dialog on, so the prompt
        // resolves to null as though it was cancelled.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            return Task.FromResult<string?>(null);
        }

        // On the UI thread the dialog runs at once; from a replay thread it is marshalled to the
        // dispatcher and the caller awaits its result. The token is not observed once the dialog
        // is up.
        return dispatcher.CheckAccess()
            ? Task.FromResult(ShowAndCollect(prompt, defaultValue))
            : dispatcher.InvokeAsync(() => ShowAndCollect(prompt, defaultValue)).Task;
    }

    private static string? ShowAndCollect(string prompt, string? defaultValue)
    {
        var dialog = new PromptInputDialog(prompt, defaultValue);
        var owner = Application.Current?.MainWindow;
        // An owner that is hidden or not yet loaded would hide the dialog or make ShowDialog
        // throw, so the dialog is left unowned then.
        if (owner is not null && owner.IsLoaded && owner.Visibility == Visibility.Visible)
        {
            dialog.Owner = owner;
        }

        // Closing or cancelling the dialog gives null, the same as a cancelled prompt.
        return dialog.ShowDialog() == true ? dialog.Result : null;
    }
}
