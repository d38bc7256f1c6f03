namespace AutoFlowMacro.Core.Models;

/// <summary>Waits until the PNG at ImageRef is seen on screen, failing after TimeoutMs.</summary>
public sealed record WaitForImageBlock(string ImageRef, double Threshold = 0.9, int TimeoutMs = 5000) : MacroBlock;
