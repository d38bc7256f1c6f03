using System.Collections.Generic;

namespace AutoFlowMacro.Core.Models;

/// <summary>Runs Body RepeatCount times; 0 repeats until stopped, a negative count is invalid.</summary>
public sealed record LoopBlock(int RepeatCount, IReadOnlyList<MacroBlock> Body) : MacroBlock;
