namespace AutoFlowMacro.Core.Models;

/// <summary>Writes (or, with Append, appends) Text to the file at Path.</summary>
public sealed record FileWriteBlock(string Path, string Text, bool Append = false) : MacroBlock;
