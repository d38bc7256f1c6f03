/*
 * Holds a window TitlePattern and a TimeoutMs that defaults to 5000.
 */
namespace AutoFlowMacro.Core.Models;

public sealed record WindowFocusBlock(string TitlePattern, int TimeoutMs = 5000) : MacroBlock;
