using AutoFlowMacro.Core.Input;

namespace AutoFlowMacro.Core.Models;

/// <summary>Presses or releases one key (a held modifier, for instance).</summary>
public sealed record KeyEventBlock(VirtualKey Key, KeyEventType EventType) : MacroBlock;
