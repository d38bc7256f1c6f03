// Stand-in for the WPF-UI library (which the package registry does not serve).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>The icons the app shows.</summary>
public enum SymbolRegular
{
    People24,
    ChatBubblesQuestion24,
}

/// <summary>
/// Draws a <see cref="SymbolRegular"/> as a glyph of the Segoe MDL2 Assets font that ships with
/// Windows, sized by <see cref="TextBlock.FontSize"/> and coloured by
/// <see cref="TextBlock.Foreground"/>.
/// </summary>
public class SymbolIcon : TextBlock
{
    public static readonly DependencyProperty SymbolProperty =
        DependencyProperty.Register(nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
            new PropertyMetadata(SymbolRegular.People24, (d, e) => ((SymbolIcon)d).Text = Glyph((SymbolRegular)e.NewValue)));

    public SymbolIcon()
    {
        FontFamily = new FontFamily("Segoe MDL2 Assets");
        Text = Glyph(Symbol);
    }

    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    private static string Glyph(SymbolRegular symbol) => symbol switch
    {
        SymbolRegular.ChatBubblesQuestion24 => "\uE8F2",
        _ => "\uE716",
    };
}
