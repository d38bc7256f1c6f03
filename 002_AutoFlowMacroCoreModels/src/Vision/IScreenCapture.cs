namespace AutoFlowMacro.Core.Vision;

/// <summary>Copies part of the screen as a PNG.</summary>
public interface IScreenCapture
{
    /// <summary>The whole virtual screen (all monitors), in screen pixels.</summary>
    SearchRegion VirtualScreen { get; }

    byte[] CapturePng(SearchRegion region);
}
