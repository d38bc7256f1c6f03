// Stand-in for the WPF-UI library (which the package registry does not serve).
using System.Windows;

namespace Wpf.Ui.Controls;

/// <summary>How prominently a <see cref="Button"/> is drawn.</summary>
public enum ControlAppearance
{
    Secondary,
    Primary,
}

/// <summary>A system button that takes the accent colours when its appearance is Primary.</summary>
public class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty AppearanceProperty =
        DependencyProperty.Register(nameof(Appearance), typeof(ControlAppearance), typeof(Button),
            new PropertyMetadata(ControlAppearance.Secondary, OnAppearanceChanged));

    public ControlAppearance Appearance
    {
        get => (ControlAppearance)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }

    private static void OnAppearanceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var button = (Button)d;
        if ((ControlAppearance)e.NewValue == ControlAppearance.Primary)
        {
            // The system highlight colours stand for the accent, and follow the user's choice.
            button.SetResourceReference(BackgroundProperty, SystemColors.HighlightBrushKey);
            button.SetResourceReference(ForegroundProperty, SystemColors.HighlightTextBrushKey);
        }
        else
        {
            // Clearing returns both to the system button style.
            button.ClearValue(BackgroundProperty);
            button.ClearValue(ForegroundProperty);
        }
    }
}
