/*
 * Turns CSV-style macro text into an ordered list of macro blocks plus per-line warnings. Parse
 * walks the lines and splits the type keyword off at the first comma. It hands the remainder to a
 * helper chosen by that keyword. A line with an unknown keyword or one that fails to parse is
 * reported as a warning and dropped, and parsing carries on with the next line.
 */
using System.Globalization;
using AutoFlowMacro.Core.Input;
using AutoFlowMacro.Core.Models;

namespace AutoFlowMacro.UI.Services;

/// <summary>Imports the CSV macro format the original desktop tool used
/// (<c>comma-separated blocks</c>, one per line). Pure text → blocks; no file
/// I/O so it's directly unit-testable.</summary>
/// <remarks>
/// <para>Supported lines (case-insensitive type keyword):</para>
/// <code>
///   type,      &lt;text&gt;
///   move,      &lt;x&gt;, &lt;y&gt;
///   click,     &lt;left|right|middle&gt; [, &lt;x&gt; , &lt;y&gt;]
///   key_press, &lt;VirtualKey name, e.g. KeyE&gt;
///   delay,     &lt;min ms&gt; [, &lt;max ms&gt;]
/// </code>
/// <para>Blank lines and lines starting with <c>#</c> are skipped.</para>
/// </remarks>
public static class CsvMacroImporter
{
    public static Result Parse(string text)
    {
        var blocks = new List<MacroBlock>();
        var warnings = new List<string>();
        var lineNo = 0;

        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            // The counter advances before blank and # lines are skipped, so warnings quote the
            // 1-based line number in the source text, skipped lines included.
            lineNo++;
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }

            var comma = line.IndexOf(',');
            // Only the first comma ends the keyword. A line with no comma gives an empty rest,
            // which every helper except the text one fails to parse.
            var type = (comma < 0 ? line : line[..comma]).Trim().ToLowerInvariant();
            var rest = comma < 0 ? string.Empty : line[(comma + 1)..];

            try
            {
                // Text blocks take the rest verbatim, so commas inside the text survive and the
                // space after the keyword's comma is kept.
                var block = type switch
                {
                    "delay" => ParseDelay(rest),
                    "type" or "text" or "type_text" => new TypeTextBlock(rest),
                    "move" or "mouse_move" => ParseMove(rest),
                    "click" or "mouse_click" => ParseClick(rest),
                    "key_press" or "key" => ParseKey(rest),
                    _ => (MacroBlock?)null,
                };

                if (block is null)
                {
                    warnings.Add($"Line {lineNo}: unknown type '{type}'");
                }
                else
                {
                    blocks.Add(block);
                }
            }
            catch (Exception ex)
            {
                warnings.Add($"Line {lineNo}: {ex.Message}");
            }
        }

        return new Result(blocks, warnings);
    }

    private static DelayBlock ParseDelay(string rest)
    {
        var parts = rest.Split(',');
        var min = int.Parse(parts[0].Trim(), CultureInfo.InvariantCulture);
        // "delay, 100, 250" gives (100, 250), while "delay, 100" passes 0 as the maximum.
        var max = parts.Length > 1 ? int.Parse(parts[1].Trim(), CultureInfo.InvariantCulture) : 0;
        return new DelayBlock(min, max);
    }

    private static MouseClickBlock ParseClick(string rest)
    {
        var parts = rest.Split(',');
        var button = Enum.Parse<MouseButton>(parts[0].Trim(), ignoreCase: true);
        // For "click, right, 10, 20" the button name is matched case-insensitively and x=10, y=20.
        // With only a button, both coordinates are null.
        int? x = parts.Length > 1 ? int.Parse(parts[1].Trim(), CultureInfo.InvariantCulture) : null;
        int? y = parts.Length > 2 ? int.Parse(parts[2].Trim(), CultureInfo.InvariantCulture) : null;
        return new MouseClickBlock(button, MouseEventType.Click, x, y);
    }

    private static MouseMoveBlock ParseMove(string rest)
    {
        var parts = rest.Split(',');
        var x = int.Parse(parts[0].Trim(), CultureInfo.InvariantCulture);
        // Both coordinates are required: "move, 5" has a single part, so parts[1] throws and the
        // line becomes a warning.
        var y = int.Parse(parts[1].Trim(), CultureInfo.InvariantCulture);
        return new MouseMoveBlock(x, y);
    }

    private static KeyPressBlock ParseKey(string rest)
        => new(Enum.Parse<VirtualKey>(rest.Trim(), ignoreCase: true));

    /// <summary>
    /// Blocks keeps the source order of the accepted lines, and Warnings holds one entry per
    /// rejected line.
    /// </summary>
    public sealed record Result(
        IReadOnlyList<MacroBlock> Blocks,
        IReadOnlyList<string> Warnings);
}
