namespace AutoFlowMacro.Core.Hooks;

/// <summary>What a raw input event from the low-level hooks reports.</summary>
public enum HookEventKind { KeyDown, KeyUp, MouseMove, MouseDown, MouseUp, MouseWheel }
