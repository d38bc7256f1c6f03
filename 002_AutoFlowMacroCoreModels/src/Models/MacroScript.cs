using System.Collections.Generic;

namespace AutoFlowMacro.Core.Models;

/// <summary>A named macro: the blocks it runs in order.</summary>
public sealed class MacroScript
{
    public string Name { get; init; } = string.Empty;

    [System.Text.Json.Serialization.JsonRequired]
    public IReadOnlyList<MacroBlock> Blocks { get; init; } = new List<MacroBlock>();
}
