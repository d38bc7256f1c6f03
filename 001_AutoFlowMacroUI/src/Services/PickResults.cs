using AutoFlowMacro.Core.Vision;

namespace AutoFlowMacro.UI.Services;

/// <summary>A picked screen point in absolute virtual-screen coords.</summary>
public record PointPickResult(int X, int Y);

/// <summary>A captured PNG + the absolute region the user dragged-out.</summary>
public record CaptureResult(byte[] PngBytes, SearchRegion Region);
