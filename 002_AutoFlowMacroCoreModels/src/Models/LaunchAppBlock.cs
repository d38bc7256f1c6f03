/*
 * Holds Path, Arguments, a WaitForExit flag and TimeoutMs, which defaults to 0.
 */
namespace AutoFlowMacro.Core.Models;

public sealed record LaunchAppBlock(string Path, string Arguments = "", bool WaitForExit = false,
    int TimeoutMs = 0) : MacroBlock;
