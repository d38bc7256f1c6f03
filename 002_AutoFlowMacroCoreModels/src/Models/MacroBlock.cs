using System.Text.Json.Serialization;
using AutoFlowMacro.Core.Input;

namespace AutoFlowMacro.Core.Models;

/// <summary>
/// Base class for all individual macro attributes/blocks.
/// This abstraction is used instead of flat enums to comply with <c>open/closed design principle</c>, 
/// allowing for easy implementation of future/custom actions.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(MouseMoveBlock), "mouse_move")]
[JsonDerivedType(typeof(MouseButtonBlock), "mouse_button")]
[JsonDerivedType(typeof(MouseClickBlock), "mouse_click")]
[JsonDerivedType(typeof(MouseScrollBlock), "mouse_scroll")]
[JsonDerivedType(typeof(KeyEventBlock), "key_event")]
[JsonDerivedType(typeof(KeyPressBlock), "key_press")]
[JsonDerivedType(typeof(TypeTextBlock), "type_text")]
[JsonDerivedType(typeof(DelayBlock), "delay")]
[JsonDerivedType(typeof(LoopBlock), "loop")]
[JsonDerivedType(typeof(WaitForImageBlock), "wait_for_image")]
[JsonDerivedType(typeof(IfImageFoundBlock), "if_image_found")]
[JsonDerivedType(typeof(SetVariableBlock), "set_variable")]
[JsonDerivedType(typeof(IncrementCounterBlock), "increment_counter")]
[JsonDerivedType(typeof(PromptInputBlock), "prompt_input")]
[JsonDerivedType(typeof(IfVariableBlock), "if_variable")]
[JsonDerivedType(typeof(GroupBlock), "group")]
[JsonDerivedType(typeof(WaitForPixelColorBlock), "wait_pixel")]
[JsonDerivedType(typeof(MouseDragBlock), "mouse_drag")]
[JsonDerivedType(typeof(ClipboardReadBlock), "clipboard_read")]
[JsonDerivedType(typeof(ClipboardWriteBlock), "clipboard_write")]
[JsonDerivedType(typeof(LaunchAppBlock), "launch_app")]
[JsonDerivedType(typeof(WindowFocusBlock), "window_focus")]
[JsonDerivedType(typeof(FileReadBlock), "file_read")]
[JsonDerivedType(typeof(FileWriteBlock), "file_write")]
public abstract record MacroBlock
{
    /// <summary>
    /// Gets the optional user comment attached to this block.
    /// </summary>
    public string? Comment { get; init; }

    /// <summary>
    /// Gets the custom readable label for this block (e.g., "Login Sequence"). 
    /// </summary>
    public string? Label { get; init; }

    /// <summary>
    /// Gets the disabled/enabled state. If <c>false</c>, the block is skipped during execution.
    /// </summary>
    public bool Enabled { get; init; } = true;
}

/// <summary>
/// Represents absolute or relative mouse cursor movement.
/// </summary>
public sealed record MouseMoveBlock(
    int X,
    int Y
) : MacroBlock
{
    /// <summary>
    /// Gets the expression string for X interpolation (e.g., "{varX}+100").
    /// </summary>
    public string? ExpressionX { get; init; }
    /// <summary>
    /// Gets the expression string for Y interpolation.
    /// </summary>
    public string? ExpressionY { get; init; }
}

/// <summary>
/// Represents generalized mouse button state changes without explicitly chaining duration (Press or Release).<br />
/// Coordinates are optional. If omitted, the block acts at the current cursor position.
/// </summary>
public sealed record MouseButtonBlock(
    MouseButton Button,
    KeyEventType EventType,
    int? X = null,
    int? Y = null
) : MacroBlock
{
    /// <summary>
    /// Gets the expression string for X interpolation (e.g., "{varX}+100").
    /// </summary>
    public string? ExpressionX { get; init; }
    /// <summary>
    /// Gets the expression string for Y interpolation.
    /// </summary>
    public string? ExpressionY { get; init; }
}

/// <summary>
/// Represents a mouse click operation over an absolute or current relative location.
/// </summary>
public sealed record MouseClickBlock(
    MouseButton Button,
    MouseEventType ClickType = MouseEventType.Click,
    int? X = null,
    int? Y = null
) : MacroBlock
{
    /// <summary>
    /// Gets the expression string for X interpolation (e.g., "{varX}+100").
    /// </summary>
    public string? ExpressionX { get; init; }
    /// <summary>
    /// Gets the expression string for Y interpolation.
    /// </summary>
    public string? ExpressionY { get; init; }
}

/// <summary>
/// Represents mouse wheel scrolling actions.
/// </summary>
public sealed record MouseScrollBlock(
    int Delta, // Usually 120 or -120 for a single click
    bool Horizontal = false
) : MacroBlock;

/// <summary>
/// Represents a click-and-drag operation (mouse move to start, press, move to end, release).
/// </summary>
public sealed record MouseDragBlock(
    int StartX,
    int StartY,
    int EndX,
    int EndY,
    MouseButton Button = MouseButton.Left,
    int DurationMs = 300
) : MacroBlock;
