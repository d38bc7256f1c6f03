namespace AutoFlowMacro.Core.Vision;

/// <summary>A rectangle of the virtual screen, in screen pixels.</summary>
public sealed record SearchRegion(int X, int Y, int Width, int Height);
