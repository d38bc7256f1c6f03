using System.Windows.Media.Imaging;
using AutoFlowMacro.Core.Vision;
using AutoFlowMacro.UI.ViewModels;

namespace AutoFlowMacro.UI.Views;

/// <summary>
/// A still image of the whole virtual screen for the picker overlays, taken as they open, so the
/// user picks on what was on screen and not on the overlay itself.
/// </summary>
internal static class FrozenScreen
{
    public static BitmapSource Capture()
    {
        var capture = new GdiScreenCapture();
        return AboutViewModel.DecodePng(capture.CapturePng(capture.VirtualScreen));
    }
}
