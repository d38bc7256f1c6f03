namespace AutoFlowMacro.Core.Models;

/// <summary>Reads the text file at Path into a macro-local variable.</summary>
public sealed record FileReadBlock(string Path, string VariableName) : MacroBlock;
