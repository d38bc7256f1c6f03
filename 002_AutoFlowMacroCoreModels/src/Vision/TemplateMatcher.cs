using StbImageSharp;

namespace AutoFlowMacro.Core.Vision;

/// <summary>
/// Finds a PNG template on the screen. Similarity is 1 minus the sum of absolute RGB differences
/// over the template, divided by the largest possible sum, so 1 is a pixel-exact match.
/// </summary>
public sealed class TemplateMatcher
{
    private readonly IScreenCapture _capture;

    public TemplateMatcher(IScreenCapture capture) => _capture = capture;

    /// <summary>
    /// The screen coordinates of the centre of the most similar place (where a click would go) whose
    /// similarity is at least <paramref name="threshold"/>, or null when there is none. The template
    /// is read from <paramref name="templatePath"/> as given; the search covers the whole virtual
    /// screen.
    /// </summary>
    public (int X, int Y)? Find(string templatePath, double threshold)
    {
        ImageResult template;
        using (var file = File.OpenRead(templatePath))
        {
            template = ImageResult.FromStream(file, ColorComponents.RedGreenBlue);
        }
        var area = _capture.VirtualScreen;
        var screen = ImageResult.FromMemory(_capture.CapturePng(area), ColorComponents.RedGreenBlue);
        int tw = template.Width, th = template.Height, sw = screen.Width, sh = screen.Height;
        if (tw > sw || th > sh) return null;
        byte[] s = screen.Data, t = template.Data;

        // Running per-channel totals along each screen row, and each template row's channel totals:
        // how far a row's totals differ can never exceed how far its pixels differ, so a position is
        // usually ruled out by 3 x th subtractions before any pixel is compared.
        var rowTotals = new int[sh * (sw + 1) * 3];
        for (var y = 0; y < sh; y++)
        for (var i = 0; i < sw * 3; i++)
            rowTotals[(y * (sw + 1) + 1) * 3 + i] = rowTotals[(y * (sw + 1)) * 3 + i] + s[y * sw * 3 + i];
        var templateTotals = new int[th * 3];
        for (var i = 0; i < t.Length; i++) templateTotals[i / (tw * 3) * 3 + i % 3] += t[i];

        // The difference a match may have; once a match is found only a closer one can replace it,
        // so the allowance shrinks and later positions are dropped sooner.
        var allowed = (long)Math.Floor((1 - threshold) * 255L * 3 * tw * th);
        (int X, int Y)? best = null;
        for (var y = 0; y <= sh - th; y++)
        {
            for (var x = 0; x <= sw - tw; x++)
            {
                // Both sums stop as soon as they pass the allowance.
                long difference = 0;
                for (var row = 0; row < th && difference <= allowed; row++)
                {
                    var start = ((y + row) * (sw + 1) + x) * 3;
                    for (var c = 0; c < 3; c++)
                        difference += Math.Abs(rowTotals[start + tw * 3 + c] - rowTotals[start + c] - templateTotals[row * 3 + c]);
                }
                if (difference > allowed) continue;
                difference = 0;
                for (var row = 0; row < th && difference <= allowed; row++)
                {
                    var screenRow = ((y + row) * sw + x) * 3;
                    for (var i = 0; i < tw * 3; i++) difference += Math.Abs(s[screenRow + i] - t[row * tw * 3 + i]);
                }
                if (difference > allowed) continue;
                best = (area.X + x + tw / 2, area.Y + y + th / 2);
                if (difference == 0) return best;
                allowed = difference - 1;
            }
        }
        return best;
    }
}
