using AutoFlowMacro.Core.Vision;
using StbImageWriteSharp;

namespace AutoFlowMacro.Tests;

/// <summary>A generated RGB screen, handed out as PNG like the real capture.</summary>
internal sealed class FakeScreen(int width, int height, byte[] rgb, int left = 0, int top = 0) : IScreenCapture
{
    public SearchRegion VirtualScreen => new(left, top, width, height);

    /// <summary>
    /// The region is in screen coordinates. Subtracting the screen's left and top turns it into
    /// buffer coordinates, and it must lie inside the screen or Array.Copy throws.
    /// </summary>
    public byte[] CapturePng(SearchRegion r) => Png(Crop(rgb, width, r.X - left, r.Y - top, r.Width, r.Height), r.Width, r.Height);

    public static byte[] Crop(byte[] rgb, int width, int x, int y, int w, int h)
    {
        var part = new byte[w * h * 3];
        // Each pixel is 3 bytes. A row of w pixels starts at ((y + row) * width + x) * 3 in the
        // source.
        for (var row = 0; row < h; row++) Array.Copy(rgb, ((y + row) * width + x) * 3, part, row * w * 3, w * 3);
        return part;
    }

    public static byte[] Png(byte[] rgb, int w, int h)
    {
        using var stream = new MemoryStream();
        new ImageWriter().WritePng(rgb, w, h, ColorComponents.RedGreenBlue, stream);
        return stream.ToArray();
    }

    public static byte[] Noise(int w, int h)
    {
        var rgb = new byte[w * h * 3];
        // With a fixed seed, every run gets the same screen.
        new Random(7).NextBytes(rgb);
        return rgb;
    }
}

public sealed class TemplateMatcherTests : IDisposable
{
    private const int W = 160, H = 120;
    private readonly byte[] _screen = FakeScreen.Noise(W, H);
    private readonly string _dir = Directory.CreateTempSubdirectory("matcher-tests").FullName;

    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own folder and removes it here.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    private string SaveTemplate(byte[] rgb, int w, int h)
    {
        // Every call writes the same file name, so each test saves only one template.
        var path = Path.Combine(_dir, "template.png");
        File.WriteAllBytes(path, FakeScreen.Png(rgb, w, h));
        return path;
    }

    [Fact]
    public void Finds_the_template_and_returns_its_centre_in_screen_coordinates()
    {
        var path = SaveTemplate(FakeScreen.Crop(_screen, W, 60, 40, 20, 16), 20, 16);
        var matcher = new TemplateMatcher(new FakeScreen(W, H, _screen, left: -100, top: 10));

        // The 20x16 cut at (60, 40) on a screen starting at (-100, 10) has its centre at (-30,
        // 58).
        Assert.Equal((-100 + 60 + 10, 10 + 40 + 8), matcher.Find(path, 0.95));
    }

    [Theory]
    [InlineData(0.8, true)]
    [InlineData(0.9, false)]
    public void A_brightened_template_matches_only_under_a_lower_threshold(double threshold, bool found)
    {
        // Every channel 40 brighter (clamped): about 0.85 similar at its true place.
        var brighter = FakeScreen.Crop(_screen, W, 30, 70, 24, 24).Select(b => (byte)Math.Min(255, b + 40)).ToArray();
        var result = new TemplateMatcher(new FakeScreen(W, H, _screen)).Find(SaveTemplate(brighter, 24, 24), threshold);

        Assert.Equal(found ? (30 + 12, 70 + 12) : null, result);
    }
}
