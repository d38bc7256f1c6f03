using System.IO;
using System.Windows.Media.Imaging;
using AutoFlowMacro.Core.Vision;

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
        var png = capture.CapturePng(capture.VirtualScreen);
        var image = new BitmapImage();
        using var stream = new MemoryStream(png);
        image.BeginInit();
        // OnLoad decodes during EndInit, so the stream can be disposed on return.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
