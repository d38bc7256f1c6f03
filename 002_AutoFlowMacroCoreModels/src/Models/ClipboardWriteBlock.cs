namespace AutoFlowMacro.Core.Models;

/// <summary>Writes text to the system clipboard.</summary>
public sealed record ClipboardWriteBlock(string Text) : MacroBlock;
