using System.Windows;
using AutoFlowMacro.Core.Vision;
using AutoFlowMacro.UI.Views;

namespace AutoFlowMacro.UI.Services;
/// <summary>Hides the shell window, shows the freeze-and-drag region overlay over the desktop, then captures the chosen rectangle.</summary>
public sealed class RegionCaptureService : IRegionCaptureService
{
    private readonly IScreenCapture _capture;
    public RegionCaptureService(IScreenCapture capture) => _capture = capture;
    public CaptureResult? CaptureRegion()
    {
        var owner = Application.Current.MainWindow;
        owner?.Hide();
        try
        {
            System.Threading.Thread.Sleep(150); // let the window disappear off-screen before snapshotting
            var overlay = new RegionCaptureOverlay();
            // A cancelled dialog or an empty selection returns null without capturing anything.
            if (overlay.ShowDialog() != true || overlay.PickedRegion is null) return null;
            // A second pause lets the closed overlay leave the screen before the region is
            // snapshotted.
            System.Threading.Thread.Sleep(80);
            var region = overlay.PickedRegion;
            return new CaptureResult(_capture.CapturePng(region), region);
        }
        finally
        {
            // Restores the shell even when capture throws.
            owner?.Show();
            owner?.Activate();
        }
    }
}
