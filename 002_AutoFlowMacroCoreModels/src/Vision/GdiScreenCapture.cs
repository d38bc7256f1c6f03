using System.Drawing;
using System.Drawing.Imaging;
using static AutoFlowMacro.Core.Input.NativeMethods;

namespace AutoFlowMacro.Core.Vision;

/// <summary>Copies screen pixels with GDI (System.Drawing); Windows only.</summary>
public sealed class GdiScreenCapture : IScreenCapture
{
    /// <summary>
    /// Read anew each time, so monitor changes are picked up.
    /// </summary>
    public SearchRegion VirtualScreen => new(GetSystemMetrics(SmXVirtualScreen), GetSystemMetrics(SmYVirtualScreen),
        GetSystemMetrics(SmCxVirtualScreen), GetSystemMetrics(SmCyVirtualScreen));

    public byte[] CapturePng(SearchRegion region)
    {
        // A Width or Height of 0 makes Bitmap throw ArgumentException.
        using var bitmap = new Bitmap(region.Width, region.Height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            // The source is in screen coordinates, negative for monitors left of or above the
            // primary one.
            graphics.CopyFromScreen(region.X, region.Y, 0, 0, new Size(region.Width, region.Height));
        }
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }
}
