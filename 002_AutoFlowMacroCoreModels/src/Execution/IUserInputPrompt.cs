namespace AutoFlowMacro.Core.Execution;

/// <summary>Asks the user for a value while a macro runs; null when cancelled.</summary>
public interface IUserInputPrompt
{
    Task<string?> PromptAsync(string prompt, string? defaultValue, CancellationToken ct);
}
