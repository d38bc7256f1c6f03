using AutoFlowMacro.Core.Hooks;
using AutoFlowMacro.Core.Input;
using AutoFlowMacro.Core.Models;

namespace AutoFlowMacro.Tests;

public class RecorderTests
{
    private static IReadOnlyList<MacroBlock> Record(bool moves, params HookEvent[] events)
    {
        // F9 is passed as an ignored key, which is how the stop hotkey stays out of the recording.
        var recorder = new MacroRecorder(moves, [VirtualKey.F9]);
        foreach (var e in events) recorder.Add(e);
        return recorder.Finish();
    }

    private static HookEvent Down(long t, int x, int y) => new(HookEventKind.MouseDown, t, Button: MouseButton.Left, X: x, Y: y);
    private static HookEvent Up(long t, int x, int y) => new(HookEventKind.MouseUp, t, Button: MouseButton.Left, X: x, Y: y);
    private static HookEvent Key(HookEventKind kind, long t, VirtualKey key) => new(kind, t, Key: key);

    [Fact]
    public void Button_released_near_its_press_is_a_click_at_the_press()
    {
        // The release lands 2 px right and 3 px up of the press. It still counts as a click,
        // placed at the press point (10,20).
        Assert.Equal([new MouseClickBlock(MouseButton.Left, MouseEventType.Click, 10, 20)],
            Record(false, Down(0, 10, 20), Up(80, 12, 17)));
    }

    [Fact]
    public void Button_released_far_away_is_a_drag_lasting_the_press()
    {
        // A release 190 px away is a drag. Its duration is up time minus down time: 300 - 0 = 300
        // ms.
        Assert.Equal([new MouseDragBlock(10, 20, 200, 20, MouseButton.Left, 300)],
            Record(false, Down(0, 10, 20), Up(300, 200, 20)));
    }

    [Fact]
    public void Pauses_between_blocks_become_delays_measured_from_the_previous_block_end()
    {
        Assert.Equal(
            [
                new MouseClickBlock(MouseButton.Left, MouseEventType.Click, 1, 1), new DelayBlock(400),
                new MouseScrollBlock(-120, true), new KeyPressBlock(VirtualKey.KeyA),
            ],
            Record(false, Down(1000, 1, 1), Up(1100, 1, 1), new HookEvent(HookEventKind.MouseWheel, 1500, Delta: -120, Horizontal: true),
                Key(HookEventKind.KeyDown, 1500, VirtualKey.KeyA)));
    }

    [Fact]
    public void Key_press_ignores_auto_repeat_and_its_release()
    {
        // A second KeyDown with no KeyUp in between is auto-repeat. The release is folded into the
        // single KeyPressBlock.
        Assert.Equal([new KeyPressBlock(VirtualKey.KeyA)],
            Record(false, Key(HookEventKind.KeyDown, 0, VirtualKey.KeyA), Key(HookEventKind.KeyDown, 0, VirtualKey.KeyA),
                Key(HookEventKind.KeyUp, 0, VirtualKey.KeyA)));
    }

    [Fact]
    public void Modifiers_are_pressed_and_released_around_the_keys_they_hold()
    {
        // Only a modifier becomes separate press and release blocks around what it holds. B stays
        // one KeyPressBlock.
        Assert.Equal(
            [
                new KeyEventBlock(VirtualKey.LeftShift, KeyEventType.Press), new KeyPressBlock(VirtualKey.KeyB),
                new KeyEventBlock(VirtualKey.LeftShift, KeyEventType.Release),
            ],
            Record(false, Key(HookEventKind.KeyDown, 0, VirtualKey.LeftShift), Key(HookEventKind.KeyDown, 0, VirtualKey.KeyB),
                Key(HookEventKind.KeyUp, 0, VirtualKey.KeyB), Key(HookEventKind.KeyUp, 0, VirtualKey.LeftShift)));
    }

    [Fact]
    public void A_modifier_still_held_at_the_end_is_released()
    {
        // Stopping with Ctrl+F9: F9 is left out, Ctrl went down but not up before the stop.
        Assert.Equal(
            [
                new KeyEventBlock(VirtualKey.LeftControl, KeyEventType.Press),
                new KeyEventBlock(VirtualKey.LeftControl, KeyEventType.Release),
            ],
            Record(false, Key(HookEventKind.KeyDown, 0, VirtualKey.LeftControl), Key(HookEventKind.KeyDown, 0, VirtualKey.F9)));
    }

    [Fact]
    public void Injected_events_ignored_keys_and_an_up_without_a_down_are_dropped()
    {
        // An injected event, the ignored F9 (down and up), and a MouseUp with no MouseDown before
        // it all leave nothing.
        Assert.Empty(Record(false,
            new HookEvent(HookEventKind.KeyDown, 0, Key: VirtualKey.KeyA, Injected: true),
            Key(HookEventKind.KeyDown, 0, VirtualKey.F9), Key(HookEventKind.KeyUp, 0, VirtualKey.F9),
            Up(0, 5, 5)));
    }

    [Theory]
    [InlineData(false, 0)]
    [InlineData(true, 2)] // the move 10 ms after the first is thinned out
    public void Mouse_moves_are_kept_only_when_asked_and_thinned(bool recordMoves, int moves)
    {
        var blocks = Record(recordMoves, new HookEvent(HookEventKind.MouseMove, 0, X: 1, Y: 1),
            new HookEvent(HookEventKind.MouseMove, 10, X: 2, Y: 2), new HookEvent(HookEventKind.MouseMove, 100, X: 3, Y: 3));

        Assert.Equal(moves, blocks.OfType<MouseMoveBlock>().Count());
    }
}
