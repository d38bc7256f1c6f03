using System.Windows;
using System.Windows.Threading;

namespace AutoFlowMacro.UI.Services;

/// <summary>
/// The system clipboard through the WPF dispatcher (<see cref="Clipboard"/> is STA;
/// callable from a worker) → <see cref="Core.IClipboardService"/>.
/// </summary>
public sealed class ClipboardService : Core.IClipboardService
{
    private readonly Dispatcher _dispatcher;

    public ClipboardService(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    /// <summary>
    /// Invoke blocks the calling thread until the UI thread has read the clipboard. With no text on
    /// it, the result is an empty string, never null.
    /// </summary>
    public string GetText() => _dispatcher.Invoke(() =>
        Clipboard.ContainsText() ? Clipboard.GetText() : string.Empty);

    public void SetText(string? text) => _dispatcher.Invoke(() =>
        Clipboard.SetText(string.IsNullOrEmpty(text) ? string.Empty : text));
}
