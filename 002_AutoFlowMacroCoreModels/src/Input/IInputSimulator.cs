namespace AutoFlowMacro.Core.Input;

/// <summary>
/// The mouse, keyboard and window actions a macro performs; the executor goes through this so that
/// tests can record what it was asked to do.
/// </summary>
public interface IInputSimulator
{
    /// <summary>Moves the cursor to a point of the virtual screen.</summary>
    void MoveTo(int x, int y);

    /// <summary>Presses or releases a mouse button where the cursor is.</summary>
    void Button(MouseButton button, KeyEventType type);

    void Click(MouseButton button, MouseEventType type);

    /// <summary>Turns the wheel by Delta (120 is one notch).</summary>
    void Scroll(int delta, bool horizontal);

    /// <summary>Moves to the start, presses, moves to the end over DurationMs and releases.</summary>
    void Drag(int startX, int startY, int endX, int endY, MouseButton button, int durationMs);

    void Key(VirtualKey key, KeyEventType type);

    /// <summary>Types the text as Unicode characters, whatever the keyboard layout.</summary>
    void TypeText(string text);

    /// <summary>
    /// Brings to the front a visible top-level window whose title matches the pattern (<c>*</c> and
    /// <c>?</c> wildcards, case-insensitive); false when none matches or it could not be focused.
    /// </summary>
    bool FocusWindow(string titlePattern);
}
