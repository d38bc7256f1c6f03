// Stand-in for the WPF-UI library (which the package registry does not serve).
using System.Windows;

namespace Wpf.Ui.Controls;

/// <summary>The backdrop material a <see cref="FluentWindow"/> asks for.</summary>
public enum WindowBackdropType
{
    None,
    Mica,
}

/// <summary>
/// A <see cref="Window"/> whose background and text follow the theme that
/// <see cref="Appearance.ApplicationThemeManager"/> puts in the application resources. The
/// stand-in keeps the system frame: <see cref="ExtendsContentIntoTitleBar"/> and
/// <see cref="WindowBackdropType"/> are accepted so the XAML loads, and the window is drawn
/// plainly.
/// </summary>
public class FluentWindow : Window
{
    public static readonly DependencyProperty ExtendsContentIntoTitleBarProperty =
        DependencyProperty.Register(nameof(ExtendsContentIntoTitleBar), typeof(bool), typeof(FluentWindow),
            new PropertyMetadata(false));

    public static readonly DependencyProperty WindowBackdropTypeProperty =
        DependencyProperty.Register(nameof(WindowBackdropType), typeof(WindowBackdropType), typeof(FluentWindow),
            new PropertyMetadata(WindowBackdropType.None));

    public FluentWindow()
    {
        // Resource references, not copies, so a theme applied while the window is open repaints it
        // and a window opened later starts in the current theme.
        SetResourceReference(BackgroundProperty, Appearance.ApplicationThemeManager.BackgroundBrushKey);
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
    }

    public bool ExtendsContentIntoTitleBar
    {
        get => (bool)GetValue(ExtendsContentIntoTitleBarProperty);
        set => SetValue(ExtendsContentIntoTitleBarProperty, value);
    }

    public WindowBackdropType WindowBackdropType
    {
        get => (WindowBackdropType)GetValue(WindowBackdropTypeProperty);
        set => SetValue(WindowBackdropTypeProperty, value);
    }
}
