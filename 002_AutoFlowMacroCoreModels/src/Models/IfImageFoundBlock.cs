using System.Collections.Generic;

namespace AutoFlowMacro.Core.Models;

/// <summary>Runs Then when the PNG at ImageRef is on screen, else Else.</summary>
public sealed record IfImageFoundBlock(
    string ImageRef,
    IReadOnlyList<MacroBlock> Then,
    IReadOnlyList<MacroBlock>? Else = null,
    double Threshold = 0.9) : MacroBlock;
