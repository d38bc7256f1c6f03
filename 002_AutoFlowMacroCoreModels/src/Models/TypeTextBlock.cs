namespace AutoFlowMacro.Core.Models;

/// <summary>Types Text as Unicode characters; <c>{name}</c> is replaced by the variable.</summary>
public sealed record TypeTextBlock(string Text) : MacroBlock;
