namespace AutoFlowMacro.Core.Models;

/// <summary>Reads the system clipboard as text into a macro-local variable.</summary>
public sealed record ClipboardReadBlock(string VariableName) : MacroBlock;
