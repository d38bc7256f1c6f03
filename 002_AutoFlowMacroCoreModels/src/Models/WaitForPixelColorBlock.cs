namespace AutoFlowMacro.Core.Models;

/// <summary>
/// Polls a single pixel until its color matches within Tolerance, or timeout
/// elapses.
/// </summary>
public sealed record WaitForPixelColorBlock(
    int X, int Y, string ColorHex, int Tolerance = 10, int TimeoutMs = 5000) : MacroBlock;
