using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using AutoFlowMacro.Core.Input;
using AutoFlowMacro.Core.Models;
using AutoFlowMacro.Core.Safety;
using AutoFlowMacro.Core.Vision;
using StbImageSharp;

namespace AutoFlowMacro.Core.Execution;

/// <summary>
/// Plays a macro: runs its enabled blocks in order through the input simulator, keeping the run's
/// variables, and aborts on the failsafe, on cancellation or on the first block that fails.
/// </summary>
public sealed class MacroExecutor
{
    /// <summary>How often a wait looks again, and the longest a delay sleeps between failsafe checks.</summary>
    private const int PollIntervalMs = 50;

    private static readonly Regex VariableReference = new(@"\{([^{}]+)\}", RegexOptions.Compiled);

    /// <summary>Whole-number terms, each after any run of signs (so <c>5+-3</c> works after substitution).</summary>
    private static readonly Regex SumOfTerms = new(@"^(?:([+-]*)(\d+))+$", RegexOptions.Compiled);

    private readonly IInputSimulator _input;
    private readonly IFailsafe _failsafe;
    private readonly TemplateMatcher _matcher;
    private readonly IUserInputPrompt? _prompt;
    private readonly IScreenCapture _capture;
    private readonly IClipboardService? _clipboard;

    public MacroExecutor(IInputSimulator input, IFailsafe failsafe, TemplateMatcher matcher, IUserInputPrompt? prompt,
        IScreenCapture capture, IClipboardService? clipboard)
    {
        _input = input;
        _failsafe = failsafe;
        _matcher = matcher;
        _prompt = prompt;
        _capture = capture;
        _clipboard = clipboard;
    }

    /// <summary>Delays are divided by this; 2 plays twice as fast.</summary>
    public double SpeedMultiplier { get; set; } = 1.0;

    /// <summary>The run's variables: set before a run to seed them, read during (from the hook) and after.</summary>
    public Dictionary<string, string> Variables { get; } = new();

    /// <summary>Awaited before every enabled block, nested ones included, on the run's thread.</summary>
    public Func<MacroBlock, CancellationToken, Task>? BeforeBlockAsync { get; set; }

    /// <summary>
    /// Runs the script on a pool thread, so input, waits and matching never hold up the caller's
    /// thread. Ends with <see cref="OperationCanceledException"/> when cancelled (or a prompt is),
    /// <see cref="FailsafeTriggeredException"/> on the failsafe, <see cref="TimeoutException"/> when
    /// a wait runs out, or the failing block's own error.
    /// </summary>
    public Task RunAsync(MacroScript script, CancellationToken ct) => Task.Run(() => RunBlocksAsync(script.Blocks, ct), ct);

    private async Task RunBlocksAsync(IReadOnlyList<MacroBlock> blocks, CancellationToken ct)
    {
        foreach (var block in blocks)
        {
            // A disabled block is skipped whole: a group's or loop's children go with it.
            if (!block.Enabled) continue;
            if (BeforeBlockAsync is { } hook) await hook(block, ct).ConfigureAwait(false);
            // Checked after the hook, which may have paused for a long time.
            ct.ThrowIfCancellationRequested();
            ThrowIfFailsafe();
            await RunBlockAsync(block, ct).ConfigureAwait(false);
        }
    }

    private async Task RunBlockAsync(MacroBlock block, CancellationToken ct)
    {
        switch (block)
        {
            case MouseMoveBlock b:
                MoveIfGiven(b.ExpressionX, b.X, b.ExpressionY, b.Y);
                break;
            case MouseButtonBlock b:
                MoveIfGiven(b.ExpressionX, b.X, b.ExpressionY, b.Y);
                _input.Button(b.Button, b.EventType);
                break;
            case MouseClickBlock b:
                MoveIfGiven(b.ExpressionX, b.X, b.ExpressionY, b.Y);
                _input.Click(b.Button, b.ClickType);
                break;
            case MouseScrollBlock b:
                _input.Scroll(b.Delta, b.Horizontal);
                break;
            case MouseDragBlock b:
                _input.Drag(b.StartX, b.StartY, b.EndX, b.EndY, b.Button, b.DurationMs);
                break;
            case KeyEventBlock b:
                _input.Key(b.Key, b.EventType);
                break;
            case KeyPressBlock b:
                _input.Key(b.Key, KeyEventType.Press);
                _input.Key(b.Key, KeyEventType.Release);
                break;
            case TypeTextBlock b:
                _input.TypeText(Interpolate(b.Text));
                break;
            case DelayBlock b:
                var ms = b.MaxMilliseconds > b.Milliseconds
                    ? Random.Shared.Next(b.Milliseconds, b.MaxMilliseconds + 1)
                    : b.Milliseconds;
                await WaitAsync((long)(ms / SpeedMultiplier), ct).ConfigureAwait(false);
                break;
            case LoopBlock b:
                if (b.RepeatCount < 0)
                    throw new InvalidOperationException($"{Describe(b)} has a negative repeat count ({b.RepeatCount}).");
                for (var i = 0; b.RepeatCount == 0 || i < b.RepeatCount; i++)
                {
                    // An endless loop over an empty or all-disabled body still ends when cancelled.
                    ct.ThrowIfCancellationRequested();
                    await RunBlocksAsync(b.Body, ct).ConfigureAwait(false);
                }
                break;
            case GroupBlock b:
                await RunBlocksAsync(b.Children, ct).ConfigureAwait(false);
                break;
            case WaitForImageBlock b:
                var image = Interpolate(b.ImageRef);
                await PollUntilAsync(b, b.TimeoutMs, () => _matcher.Find(image, b.Threshold) is not null, ct)
                    .ConfigureAwait(false);
                break;
            case IfImageFoundBlock b:
                var found = _matcher.Find(Interpolate(b.ImageRef), b.Threshold) is not null;
                await RunBlocksAsync(found ? b.Then : b.Else ?? [], ct).ConfigureAwait(false);
                break;
            case SetVariableBlock b:
                Variables[b.Name] = Interpolate(b.Value);
                break;
            case IncrementCounterBlock b:
                var current = Variables.GetValueOrDefault(b.Name, "0");
                if (!int.TryParse(current, NumberStyles.Integer, CultureInfo.InvariantCulture, out var count))
                    throw new FormatException($"{Describe(b)}: variable '{b.Name}' holds '{current}', not a whole number.");
                Variables[b.Name] = (count + b.By).ToString(CultureInfo.InvariantCulture);
                break;
            case PromptInputBlock b:
                var defaultValue = Interpolate(b.DefaultValue);
                var answer = _prompt is null
                    ? defaultValue
                    : await _prompt.PromptAsync(Interpolate(b.Prompt), defaultValue, ct).ConfigureAwait(false);
                // The prompt service answers null when the user cancels the dialog, which stops the run.
                Variables[b.VariableName] = answer ?? throw new OperationCanceledException($"{Describe(b)} was cancelled.");
                break;
            case IfVariableBlock b:
                await RunBlocksAsync(Compare(b) ? b.Then : b.Else ?? [], ct).ConfigureAwait(false);
                break;
            case WaitForPixelColorBlock b:
                var target = ParseColor(b);
                await PollUntilAsync(b, b.TimeoutMs, () => PixelMatches(b, target), ct).ConfigureAwait(false);
                break;
            case ClipboardReadBlock b:
                Variables[b.VariableName] = Clipboard(b).GetText();
                break;
            case ClipboardWriteBlock b:
                Clipboard(b).SetText(Interpolate(b.Text));
                break;
            case LaunchAppBlock b:
                // Shell execution also opens documents and finds programs on the PATH.
                using (var process = Process.Start(new ProcessStartInfo(Interpolate(b.Path), Interpolate(b.Arguments))
                           { UseShellExecute = true }))
                {
                    // No process comes back when an already running program takes the request.
                    if (b.WaitForExit && process is not null)
                        await PollUntilAsync(b, b.TimeoutMs > 0 ? b.TimeoutMs : null, () => process.HasExited, ct)
                            .ConfigureAwait(false);
                }
                break;
            case WindowFocusBlock b:
                var title = Interpolate(b.TitlePattern);
                await PollUntilAsync(b, b.TimeoutMs, () => _input.FocusWindow(title), ct).ConfigureAwait(false);
                break;
            case FileReadBlock b:
                Variables[b.VariableName] = await File.ReadAllTextAsync(Interpolate(b.Path), ct).ConfigureAwait(false);
                break;
            case FileWriteBlock b when b.Append:
                await File.AppendAllTextAsync(Interpolate(b.Path), Interpolate(b.Text), ct).ConfigureAwait(false);
                break;
            case FileWriteBlock b:
                await File.WriteAllTextAsync(Interpolate(b.Path), Interpolate(b.Text), ct).ConfigureAwait(false);
                break;
            default:
                throw new NotSupportedException($"{Describe(block)} is not a block the player knows.");
        }
    }

    /// <summary>Replaces each <c>{name}</c> by the variable's value; unknown names stay as written.</summary>
    private string Interpolate(string text) =>
        VariableReference.Replace(text, m => Variables.TryGetValue(m.Groups[1].Value, out var value) ? value : m.Value);

    /// <summary>Moves first when both coordinates are known; otherwise the block acts where the cursor is.</summary>
    private void MoveIfGiven(string? expressionX, int? x, string? expressionY, int? y)
    {
        if (Coordinate(expressionX, x) is int px && Coordinate(expressionY, y) is int py) _input.MoveTo(px, py);
    }

    /// <summary>An expression such as <c>{varX}+100</c> overrides the fixed value: variables are
    /// substituted, then its whole-number terms are summed.</summary>
    private int? Coordinate(string? expression, int? value)
    {
        if (string.IsNullOrWhiteSpace(expression)) return value;
        var text = Interpolate(expression);
        var match = SumOfTerms.Match(string.Concat(text.Where(c => !char.IsWhiteSpace(c))));
        if (!match.Success)
            throw new FormatException($"The coordinate '{expression}' gives '{text}', which is not a sum of whole numbers.");
        var sum = 0;
        for (var i = 0; i < match.Groups[2].Captures.Count; i++)
        {
            var negative = match.Groups[1].Captures[i].Value.Count(c => c == '-') % 2 == 1;
            var term = int.Parse(match.Groups[2].Captures[i].Value, CultureInfo.InvariantCulture);
            sum += negative ? -term : term;
        }
        return sum;
    }

    /// <summary>Numbers compare as numbers when both sides parse, else as ordinal text.</summary>
    private bool Compare(IfVariableBlock b)
    {
        var left = Variables.GetValueOrDefault(b.Name, string.Empty);
        var right = Interpolate(b.CompareTo);
        if (b.Op == VariableCompareOp.Contains) return left.Contains(right, StringComparison.Ordinal);
        var order = double.TryParse(left, NumberStyles.Float, CultureInfo.InvariantCulture, out var l)
                    && double.TryParse(right, NumberStyles.Float, CultureInfo.InvariantCulture, out var r)
            ? l.CompareTo(r)
            : string.CompareOrdinal(left, right);
        return b.Op switch
        {
            VariableCompareOp.Equals => order == 0,
            VariableCompareOp.NotEquals => order != 0,
            VariableCompareOp.LessThan => order < 0,
            VariableCompareOp.GreaterThan => order > 0,
            _ => throw new NotSupportedException($"{Describe(b)} has an unknown comparison {b.Op}."),
        };
    }

    private static (byte R, byte G, byte B) ParseColor(WaitForPixelColorBlock b)
    {
        var hex = b.ColorHex.Trim().TrimStart('#');
        if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var rgb))
            throw new FormatException($"{Describe(b)}: '{b.ColorHex}' is not a #RRGGBB colour.");
        return ((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }

    private bool PixelMatches(WaitForPixelColorBlock b, (byte R, byte G, byte B) target)
    {
        var pixel = ImageResult.FromMemory(_capture.CapturePng(new SearchRegion(b.X, b.Y, 1, 1)),
            ColorComponents.RedGreenBlue).Data;
        return Math.Abs(pixel[0] - target.R) <= b.Tolerance && Math.Abs(pixel[1] - target.G) <= b.Tolerance
                                                           && Math.Abs(pixel[2] - target.B) <= b.Tolerance;
    }

    private IClipboardService Clipboard(MacroBlock b) => _clipboard
        ?? throw new InvalidOperationException($"{Describe(b)} needs the clipboard, which is not available in this run.");

    /// <summary>Checks <paramref name="done"/> until it holds; a null timeout waits without limit.</summary>
    private async Task PollUntilAsync(MacroBlock block, int? timeoutMs, Func<bool> done, CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.ElapsedMilliseconds >= timeoutMs)
                throw new TimeoutException($"{Describe(block)} timed out after {timeoutMs} ms.");
            await WaitAsync(PollIntervalMs, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Sleeps in short slices so that the failsafe and cancellation are seen while waiting.</summary>
    private async Task WaitAsync(long ms, CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            ThrowIfFailsafe();
            var left = ms - clock.ElapsedMilliseconds;
            if (left <= 0) return;
            await Task.Delay((int)Math.Min(left, PollIntervalMs), ct).ConfigureAwait(false);
        }
    }

    private void ThrowIfFailsafe()
    {
        if (_failsafe.IsTriggered) throw new FailsafeTriggeredException();
    }

    /// <summary>The block as a message names it: its kind, and its label when it has one.</summary>
    private static string Describe(MacroBlock block)
    {
        var kind = block.GetType().Name;
        if (kind.EndsWith("Block", StringComparison.Ordinal)) kind = kind[..^"Block".Length];
        return string.IsNullOrEmpty(block.Label) ? kind : $"{kind} '{block.Label}'";
    }
}
