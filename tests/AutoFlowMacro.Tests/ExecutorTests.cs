using System.Diagnostics;
using AutoFlowMacro.Core.Execution;
using AutoFlowMacro.Core.Input;
using AutoFlowMacro.Core.Models;
using AutoFlowMacro.Core.Safety;
using AutoFlowMacro.Core.Vision;

namespace AutoFlowMacro.Tests;

/// <summary>
/// xUnit builds a new instance per test, so each test starts with an empty call list, an
/// untriggered failsafe and its own temp folder, which Dispose deletes.
/// </summary>
public sealed class ExecutorTests : IDisposable
{
    /// <summary>
    /// Records every input call as text, so a test can assert the exact order the executor sent.
    /// FocusWindow always reports that no window was found.
    /// </summary>
    private sealed class RecordingInput : IInputSimulator
    {
        public List<string> Calls { get; } = new();
        public void MoveTo(int x, int y) => Calls.Add($"move {x},{y}");
        public void Button(MouseButton button, KeyEventType type) => Calls.Add($"{type} {button}");
        public void Click(MouseButton button, MouseEventType type) => Calls.Add($"{type} {button}");
        public void Scroll(int delta, bool horizontal) => Calls.Add($"scroll {delta}");
        public void Drag(int sx, int sy, int ex, int ey, MouseButton button, int ms) => Calls.Add("drag");
        public void Key(VirtualKey key, KeyEventType type) => Calls.Add($"{type} {key}");
        public void TypeText(string text) => Calls.Add($"type {text}");
        public bool FocusWindow(string titlePattern) => false;
    }

    /// <summary>
    /// Volatile because one test sets the flag from a timer continuation while the executor reads
    /// it on another thread.
    /// </summary>
    private sealed class FlagFailsafe : IFailsafe
    {
        public volatile bool Triggered;
        public bool IsTriggered => Triggered;
    }

    /// <summary>
    /// A null answer stands for a prompt the user cancelled.
    /// </summary>
    private sealed class AnswerPrompt(string? answer) : IUserInputPrompt
    {
        public Task<string?> PromptAsync(string prompt, string? defaultValue, CancellationToken ct) => Task.FromResult(answer);
    }

    private readonly RecordingInput _input = new();
    private readonly FlagFailsafe _failsafe = new();
    private readonly string _dir = Directory.CreateTempSubdirectory("engine-tests").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // An 8x8 black screen.
    private MacroExecutor Executor(IUserInputPrompt? prompt = null)
    {
        var screen = new FakeScreen(8, 8, new byte[8 * 8 * 3]);
        return new MacroExecutor(_input, _failsafe, new TemplateMatcher(screen), prompt, screen, null);
    }

    private static Task Run(MacroExecutor executor, params MacroBlock[] blocks) =>
        executor.RunAsync(new MacroScript { Blocks = blocks }, CancellationToken.None);

    [Fact]
    public async Task Runs_blocks_in_order_and_skips_disabled_ones_with_their_children()
    {
        await Run(Executor(),
            new KeyPressBlock(VirtualKey.KeyA),
            new GroupBlock([new KeyPressBlock(VirtualKey.KeyB)]) { Enabled = false },
            new MouseClickBlock(MouseButton.Right, MouseEventType.DoubleClick, 5, 6),
            new TypeTextBlock("x"));

        // A key press shows up as a press and then a release. A click moves to its point first.
        // The disabled group's KeyB never appears.
        Assert.Equal(["Press KeyA", "Release KeyA", "move 5,6", "DoubleClick Right", "type x"], _input.Calls);
    }

    [Fact]
    public async Task Hook_gets_each_enabled_block_instance_nested_ones_included()
    {
        var inner = new KeyPressBlock(VirtualKey.KeyA);
        var group = new GroupBlock([inner, new KeyPressBlock(VirtualKey.KeyB) { Enabled = false }]);
        var seen = new List<MacroBlock>();
        var executor = Executor();
        executor.BeforeBlockAsync = (block, _) => { seen.Add(block); return Task.CompletedTask; };

        await Run(executor, group);

        // The disabled KeyB is never handed to the hook, and the group itself is seen before its
        // child.
        Assert.Equal(2, seen.Count);
        Assert.Same(group, seen[0]);
        Assert.Same(inner, seen[1]);
    }

    [Fact]
    public async Task Loop_runs_its_body_RepeatCount_times()
    {
        await Run(Executor(), new LoopBlock(3, [new TypeTextBlock("x")]));

        // One TypeText call per repeat, so 3.
        Assert.Equal(3, _input.Calls.Count);
    }

    [Fact]
    public async Task Loop_of_zero_repeats_until_cancelled_and_ends_with_OperationCanceledException()
    {
        using var cts = new CancellationTokenSource();
        var executor = Executor();
        executor.BeforeBlockAsync = (_, _) =>
        {
            // The hook runs before each block, so cancelling once five texts are typed stops the
            // loop before a sixth. A count of 0 therefore means no bound.
            if (_input.Calls.Count == 5) cts.Cancel();
            return Task.CompletedTask;
        };

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => executor.RunAsync(
            new MacroScript { Blocks = [new LoopBlock(0, [new TypeTextBlock("x")])] }, cts.Token));
        Assert.Equal(5, _input.Calls.Count);
    }

    [Fact]
    public async Task Negative_loop_count_fails()
    {
        // Unlike 0, a negative count is refused rather than run without end.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Run(Executor(), new LoopBlock(-1, [])));
    }

    [Fact]
    public async Task Set_and_increment_feed_text_interpolation_and_unknown_names_stay()
    {
        await Run(Executor(),
            new SetVariableBlock("x", "2"),
            new IncrementCounterBlock("x", 3),
            new IncrementCounterBlock("fresh"),
            new TypeTextBlock("{x}/{fresh}/{nope}"));

        // "2" plus 3 gives 5. An unset counter incremented by the default step reads 1. An unset
        // name is typed as written, braces included.
        Assert.Equal(["type 5/1/{nope}"], _input.Calls);
    }

    [Theory]
    [InlineData("10", VariableCompareOp.GreaterThan, "9", "then")] // numbers
    [InlineData("b10", VariableCompareOp.GreaterThan, "b9", "else")] // ordinal text
    [InlineData("abc", VariableCompareOp.Contains, "b", "then")]
    [InlineData("1.0", VariableCompareOp.NotEquals, "{one}", "else")]
    public async Task IfVariable_runs_the_branch_its_comparison_picks(string value, VariableCompareOp op, string to, string branch)
    {
        var executor = Executor();
        executor.Variables["v"] = value;
        executor.Variables["one"] = "1";

        await Run(executor, new IfVariableBlock("v", op, to, [new TypeTextBlock("then")], [new TypeTextBlock("else")]));

        Assert.Equal([$"type {branch}"], _input.Calls);
    }

    [Fact]
    public async Task Expressions_override_coordinates_with_variables_summed()
    {
        var executor = Executor();
        executor.Variables["x"] = "100";

        await Run(executor, new MouseMoveBlock(1, 2) { ExpressionX = "{x}+20-5", ExpressionY = "{x} - -3" });

        // The literal 1,2 are ignored. X = 100+20-5 = 115. Y = 100 - (-3) = 103, with spaces
        // allowed.
        Assert.Equal(["move 115,103"], _input.Calls);
    }

    [Theory]
    [InlineData("#0A0A0A", true)] // within the tolerance of 10 from black
    [InlineData("#FFFFFF", false)]
    public async Task Pixel_wait_passes_within_tolerance_and_otherwise_times_out_naming_the_block(string hex, bool passes)
    {
        // Started once, before branching, so the 150 ms timeout runs only once. Pixel (2,3) is
        // black. #0A0A0A is 10 off in every channel, which shows that a tolerance of 10 includes
        // 10.
        var run = Run(Executor(), new WaitForPixelColorBlock(2, 3, hex, 10, 150) { Label = "px" });

        if (passes) await run;
        else Assert.Contains("WaitForPixelColor 'px'", (await Assert.ThrowsAsync<TimeoutException>(() => run)).Message);
    }

    [Fact]
    public async Task Image_wait_times_out_when_the_template_is_not_on_screen()
    {
        var path = Path.Combine(_dir, "white.png");
        // A 4x4 white template cannot reach 0.9 on the all-black fake screen.
        File.WriteAllBytes(path, FakeScreen.Png(Enumerable.Repeat((byte)255, 4 * 4 * 3).ToArray(), 4, 4));

        var ex = await Assert.ThrowsAsync<TimeoutException>(() => Run(Executor(), new WaitForImageBlock(path, 0.9, 100)));
        Assert.Contains("WaitForImage", ex.Message);
    }

    [Fact]
    public async Task Failsafe_aborts_before_any_input()
    {
        _failsafe.Triggered = true;

        await Assert.ThrowsAsync<FailsafeTriggeredException>(() => Run(Executor(), new TypeTextBlock("x")));
        // The failsafe is checked before the first block sends anything.
        Assert.Empty(_input.Calls);
    }

    [Fact]
    public async Task Failsafe_aborts_a_running_delay()
    {
        var clock = Stopwatch.StartNew();
        // Trips the failsafe 100 ms in, while the 20 s delay is running. The 5 s bound leaves room
        // for slow machines.
        _ = Task.Delay(100).ContinueWith(_ => _failsafe.Triggered = true);

        await Assert.ThrowsAsync<FailsafeTriggeredException>(() => Run(Executor(), new DelayBlock(20_000)));
        Assert.True(clock.ElapsedMilliseconds < 5_000);
    }

    [Fact]
    public async Task Delays_are_divided_by_the_speed_multiplier()
    {
        var executor = Executor();
        executor.SpeedMultiplier = 100;
        var clock = Stopwatch.StartNew();

        await Run(executor, new DelayBlock(10_000, 20_000));

        // Even the larger value, 20 000 ms, divided by 100 is 200 ms, well under the bound.
        Assert.True(clock.ElapsedMilliseconds < 5_000);
    }

    [Fact]
    public async Task Prompt_answer_is_stored_and_a_cancelled_prompt_cancels_the_run()
    {
        var executor = Executor(new AnswerPrompt("yes"));
        await Run(executor, new PromptInputBlock("?", "a"));
        Assert.Equal("yes", executor.Variables["a"]);

        // A null answer ends the run with OperationCanceledException instead of storing null.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            Run(Executor(new AnswerPrompt(null)), new PromptInputBlock("?", "a")));
    }

    [Fact]
    public async Task Prompt_without_a_prompt_service_takes_the_default_value()
    {
        var executor = Executor();
        executor.Variables["d"] = "7";

        // With no prompt service, the default is interpolated and stored: "{d}!" becomes "7!".
        await Run(executor, new PromptInputBlock("?", "a", "{d}!"));

        Assert.Equal("7!", executor.Variables["a"]);
    }

    [Fact]
    public async Task Clipboard_block_without_a_clipboard_fails_clearly()
    {
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Run(Executor(), new ClipboardWriteBlock("x")));
        // The message has to name the clipboard so the user can tell why the run stopped.
        Assert.Contains("clipboard", ex.Message);
    }

    [Fact]
    public async Task File_write_append_and_read_round_trip_with_interpolated_paths()
    {
        var executor = Executor();
        executor.Variables["dir"] = _dir;

        await Run(executor,
            new FileWriteBlock("{dir}/f.txt", "one"),
            new FileWriteBlock("{dir}/f.txt", "-two", Append: true),
            new FileReadBlock("{dir}/f.txt", "text"));

        // Append adds the text with no separator in between, giving "one-two".
        Assert.Equal("one-two", executor.Variables["text"]);
    }
}
