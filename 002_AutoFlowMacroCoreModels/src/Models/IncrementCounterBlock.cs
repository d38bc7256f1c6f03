namespace AutoFlowMacro.Core.Models;

/// <summary>
/// Increments an integer variable by By.
/// </summary>
public sealed record IncrementCounterBlock(string Name, int By = 1) : MacroBlock;
