// Stand-in for the WPF-UI library (which the package registry does not serve).
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

/// <summary>
/// Shows <see cref="Title"/> as a header line. The stand-in's windows keep the system frame, so
/// this draws only the text, not caption buttons.
/// </summary>
public class TitleBar : TextBlock
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(TitleBar),
            new PropertyMetadata(string.Empty, (d, e) => ((TitleBar)d).Text = (string?)e.NewValue ?? string.Empty));

    public TitleBar()
    {
        Margin = new Thickness(16, 8, 16, 0);
        FontWeight = FontWeights.SemiBold;
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }
}
