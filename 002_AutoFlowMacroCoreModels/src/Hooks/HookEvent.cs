using AutoFlowMacro.Core.Input;

namespace AutoFlowMacro.Core.Hooks;

/// <summary>One raw input event from the low-level hooks; TimeMs is the system's event time in milliseconds.</summary>
public sealed record HookEvent(HookEventKind Kind, long TimeMs, VirtualKey Key = default, MouseButton Button = default,
    int X = 0, int Y = 0, int Delta = 0, bool Horizontal = false, bool Injected = false);
