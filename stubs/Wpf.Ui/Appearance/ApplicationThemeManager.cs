// Stand-in for the WPF-UI library (which the package registry does not serve).
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace Wpf.Ui.Appearance;

/// <summary>The colour themes the app can apply.</summary>
public enum ApplicationTheme
{
    Light,
    Dark,
}

/// <summary>
/// Puts the theme's brushes into the application resources under the keys the XAML asks for.
/// Windows pick them up through <c>DynamicResource</c>, and a
/// <see cref="Controls.FluentWindow"/> takes its background and text colour from them.
/// </summary>
public static class ApplicationThemeManager
{
    /// <summary>The window background's key, read by <see cref="Controls.FluentWindow"/>.</summary>
    internal const string BackgroundBrushKey = "ApplicationBackgroundBrush";

    public static void Apply(ApplicationTheme theme)
    {
        var resources = Application.Current?.Resources;
        if (resources is null)
        {
            return;
        }

        bool dark = theme == ApplicationTheme.Dark;
        resources[BackgroundBrushKey] = Brush(dark ? 0xFF202020u : 0xFFF3F3F3u);
        resources["TextFillColorPrimaryBrush"] = Brush(dark ? 0xFFFFFFFFu : 0xE4000000u);
        resources["TextFillColorSecondaryBrush"] = Brush(dark ? 0xC5FFFFFFu : 0x9E000000u);
        resources["ControlStrokeColorDefaultBrush"] = Brush(dark ? 0x12FFFFFFu : 0x0F000000u);
        resources["LayerFillColorDefaultBrush"] = Brush(dark ? 0x4C3A3A3Au : 0x80FFFFFFu);
    }

    /// <summary>Applies the theme Windows uses for apps (Settings, Personalization, Colours).</summary>
    public static void ApplySystemTheme() => Apply(IsSystemLight() ? ApplicationTheme.Light : ApplicationTheme.Dark);

    private static bool IsSystemLight()
    {
        // AppsUseLightTheme is 0 for dark and 1 for light; Windows versions without the value are
        // light.
        var value = Registry.GetValue(
            @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
            "AppsUseLightTheme", 1);
        return value is not int flag || flag != 0;
    }

    private static SolidColorBrush Brush(uint argb)
    {
        var brush = new SolidColorBrush(Color.FromArgb(
            (byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
        // Frozen brushes can be shared by every window and thread that reads the resource.
        brush.Freeze();
        return brush;
    }
}
