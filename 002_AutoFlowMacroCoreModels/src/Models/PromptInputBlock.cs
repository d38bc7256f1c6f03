namespace AutoFlowMacro.Core.Models;

/// <summary>
/// Shows a text prompt and writes the response into a macro-local variable.
/// </summary>
public sealed record PromptInputBlock(string Prompt, string VariableName, string DefaultValue = "") : MacroBlock;
