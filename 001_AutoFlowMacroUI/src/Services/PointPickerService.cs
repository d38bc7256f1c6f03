using System.Windows;
using AutoFlowMacro.UI.Views;

namespace AutoFlowMacro.UI.Services;
/// <summary>Hides the shell window, waits a beat so the desktop repaints, then shows the frozen-screen picker; restores the window afterward.</summary>
public sealed class PointPickerService : IPointPickerService
{
    public PointPickResult? PickPoint()
    {
        var owner = Application.Current.MainWindow;
        // The shell must be hidden before the overlay opens so it does not appear in the frozen
        // screen image.
        owner?.Hide();
        try
        {
            // Let the window fully disappear off-screen and the desktop repaint before capturing it.
            System.Threading.Thread.Sleep(120);
            var overlay = new PointPickerOverlay();
            // A cancelled dialog returns null.
            var ok = overlay.ShowDialog() == true;
            return ok ? overlay.Picked : null;
        }
        finally
        {
            // Runs even if the overlay throws, so the shell never stays hidden.
            owner?.Show();
            owner?.Activate();
        }
    }
}
