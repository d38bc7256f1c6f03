/*
 * Describes a branch that tests variable Name against CompareTo using Op.
 */
using System.Collections.Generic;

namespace AutoFlowMacro.Core.Models;

/// <summary>
/// Else defaults to null when it is omitted.
/// </summary>
public sealed record IfVariableBlock(
    string Name,
    VariableCompareOp Op,
    string CompareTo,
    IReadOnlyList<MacroBlock> Then,
    IReadOnlyList<MacroBlock>? Else = null) : MacroBlock;
