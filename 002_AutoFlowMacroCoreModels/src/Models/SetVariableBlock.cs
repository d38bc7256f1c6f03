namespace AutoFlowMacro.Core.Models;

/// <summary>
/// Sets a runtime variable to a literal value.
/// </summary>
public sealed record SetVariableBlock(string Name, string Value) : MacroBlock;
