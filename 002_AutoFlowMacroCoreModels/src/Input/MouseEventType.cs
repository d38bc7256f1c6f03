namespace AutoFlowMacro.Core.Input;

/// <summary>Single or double click of a <c>MouseClickBlock</c>.</summary>
public enum MouseEventType
{
    Click,
    DoubleClick,
}
