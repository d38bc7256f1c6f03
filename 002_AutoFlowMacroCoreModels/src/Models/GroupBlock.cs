using System.Collections.Generic;

namespace AutoFlowMacro.Core.Models;

/// <summary>Runs its Children in order; a named group of blocks.</summary>
public sealed record GroupBlock(IReadOnlyList<MacroBlock> Children) : MacroBlock;
