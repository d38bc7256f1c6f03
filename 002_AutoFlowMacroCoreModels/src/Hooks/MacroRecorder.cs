using AutoFlowMacro.Core.Input;
using AutoFlowMacro.Core.Models;

namespace AutoFlowMacro.Core.Hooks;

/// <summary>
/// Turns raw hook events into macro blocks: clicks and drags, key presses, held modifiers, scrolls,
/// optional moves, and a delay for each pause between them. Free of Win32, so tests can feed it.
/// </summary>
public sealed class MacroRecorder
{
    /// <summary>A button released within this many pixels of where it went down is a click, else a drag.</summary>
    private const int ClickSlop = 4;

    /// <summary>At most one move per this many milliseconds, so a sweep of the mouse stays a few blocks.</summary>
    private const int MoveIntervalMs = 50;

    private static readonly HashSet<VirtualKey> Modifiers =
    [
        VirtualKey.Shift, VirtualKey.Control, VirtualKey.Alt, VirtualKey.LeftShift, VirtualKey.RightShift,
        VirtualKey.LeftControl, VirtualKey.RightControl, VirtualKey.LeftAlt, VirtualKey.RightAlt,
        VirtualKey.LeftWin, VirtualKey.RightWin,
    ];

    private readonly bool _recordMouseMoves;
    private readonly HashSet<VirtualKey> _ignoredKeys;
    private readonly List<MacroBlock> _blocks = new();
    private readonly HashSet<VirtualKey> _heldKeys = new();
    private readonly Dictionary<MouseButton, HookEvent> _pressedButtons = new();
    private readonly object _lock = new();
    private long _lastTimeMs;

    public MacroRecorder(bool recordMouseMoves, IReadOnlyCollection<VirtualKey> ignoredKeys)
    {
        _recordMouseMoves = recordMouseMoves;
        _ignoredKeys = ignoredKeys.ToHashSet();
    }

    /// <summary>Thread-safe; called from the hook thread.</summary>
    public void Add(HookEvent e)
    {
        // Injected events are the player's own input, not the user's.
        if (e.Injected) return;
        lock (_lock)
        {
            switch (e.Kind)
            {
                case HookEventKind.KeyDown when !_ignoredKeys.Contains(e.Key):
                    // A key held down repeats its down event; only the first counts.
                    if (!_heldKeys.Add(e.Key)) return;
                    Emit(Modifiers.Contains(e.Key) ? new KeyEventBlock(e.Key, KeyEventType.Press) : new KeyPressBlock(e.Key),
                        e.TimeMs, e.TimeMs);
                    break;
                case HookEventKind.KeyUp when !_ignoredKeys.Contains(e.Key):
                    // A KeyPressBlock already releases its key; only a held modifier needs its release.
                    if (_heldKeys.Remove(e.Key) && Modifiers.Contains(e.Key))
                        Emit(new KeyEventBlock(e.Key, KeyEventType.Release), e.TimeMs, e.TimeMs);
                    break;
                case HookEventKind.MouseDown:
                    _pressedButtons[e.Button] = e;
                    break;
                case HookEventKind.MouseUp:
                    // An up whose down came before recording started is dropped.
                    if (!_pressedButtons.Remove(e.Button, out var down)) return;
                    MacroBlock block = Math.Abs(e.X - down.X) <= ClickSlop && Math.Abs(e.Y - down.Y) <= ClickSlop
                        ? new MouseClickBlock(e.Button, MouseEventType.Click, down.X, down.Y)
                        : new MouseDragBlock(down.X, down.Y, e.X, e.Y, e.Button, (int)(e.TimeMs - down.TimeMs));
                    Emit(block, down.TimeMs, e.TimeMs);
                    break;
                case HookEventKind.MouseWheel:
                    Emit(new MouseScrollBlock(e.Delta, e.Horizontal), e.TimeMs, e.TimeMs);
                    break;
                // Moves while a button is held belong to the click or drag being recorded.
                case HookEventKind.MouseMove when _recordMouseMoves && _pressedButtons.Count == 0
                                                  && (_blocks.Count == 0 || e.TimeMs - _lastTimeMs >= MoveIntervalMs):
                    Emit(new MouseMoveBlock(e.X, e.Y), e.TimeMs, e.TimeMs);
                    break;
            }
        }
    }

    /// <summary>
    /// The blocks recorded so far. A modifier still held (one of a stop hotkey such as Ctrl+F9)
    /// gets its release, so playback does not end with it held down.
    /// </summary>
    public IReadOnlyList<MacroBlock> Finish()
    {
        lock (_lock)
        {
            return _blocks.Concat(_heldKeys.Where(Modifiers.Contains)
                .Select(key => new KeyEventBlock(key, KeyEventType.Release))).ToList();
        }
    }

    /// <summary>
    /// Adds a block that began at <paramref name="startMs"/>, after a delay for the pause since the
    /// previous block ended; the block's own span (a held click or a drag) ends at
    /// <paramref name="endMs"/>.
    /// </summary>
    private void Emit(MacroBlock block, long startMs, long endMs)
    {
        if (_blocks.Count > 0 && startMs - _lastTimeMs > 0) _blocks.Add(new DelayBlock((int)(startMs - _lastTimeMs)));
        _blocks.Add(block);
        _lastTimeMs = endMs;
    }
}
