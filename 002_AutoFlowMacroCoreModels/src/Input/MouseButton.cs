namespace AutoFlowMacro.Core.Input;

/// <summary>Mouse button a block presses, clicks or drags with.</summary>
public enum MouseButton
{
    Left,
    Right,
    Middle,
}
