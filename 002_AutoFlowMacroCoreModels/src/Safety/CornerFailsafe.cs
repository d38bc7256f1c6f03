using AutoFlowMacro.Core.Input;

namespace AutoFlowMacro.Core.Safety;

/// <summary>
/// Triggered while the cursor sits in the top-left corner of the primary screen, the one place a
/// user can always reach even while the macro is moving the mouse.
/// </summary>
public sealed class CornerFailsafe : IFailsafe
{
    /// <summary>How far from (0,0) still counts as the corner, in pixels.</summary>
    private const int CornerSize = 2;

    public bool IsTriggered
    {
        get
        {
            var (x, y) = InputSimulator.GetCursorPosition();
            return x is >= 0 and <= CornerSize && y is >= 0 and <= CornerSize;
        }
    }
}
