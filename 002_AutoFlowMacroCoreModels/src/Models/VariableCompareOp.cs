namespace AutoFlowMacro.Core.Models;

/// <summary>
/// Comparison of an <see cref="IfVariableBlock"/>; numbers compare as numbers when both sides
/// parse, else as ordinal text.
/// </summary>
public enum VariableCompareOp
{
    Equals,
    NotEquals,
    LessThan,
    GreaterThan,
    Contains,
}
