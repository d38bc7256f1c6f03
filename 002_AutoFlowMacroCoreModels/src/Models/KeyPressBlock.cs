using AutoFlowMacro.Core.Input;

namespace AutoFlowMacro.Core.Models;

/// <summary>Presses and releases one key.</summary>
public sealed record KeyPressBlock(VirtualKey Key) : MacroBlock;
