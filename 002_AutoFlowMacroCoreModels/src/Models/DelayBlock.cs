namespace AutoFlowMacro.Core.Models;

/// <summary>
/// Waits Milliseconds; a MaxMilliseconds above it waits a random time between the two.
/// </summary>
public sealed record DelayBlock(int Milliseconds, int MaxMilliseconds = 0) : MacroBlock;
