// Stand-in for the WPF-UI library (which the package registry does not serve).
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Wpf.Ui.Controls;

/// <summary>
/// A text box that holds a number: <see cref="Value"/> is the typed number (null when the text is
/// empty or not a number), kept within <see cref="Minimum"/> and <see cref="Maximum"/>; setting it
/// rewrites the text.
/// </summary>
public class NumberBox : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double?), typeof(NumberBox),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnValueChanged, CoerceValue));

    public static readonly DependencyProperty MinimumProperty =
        DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(NumberBox),
            new PropertyMetadata(double.MinValue, OnLimitChanged));

    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(NumberBox),
            new PropertyMetadata(double.MaxValue, OnLimitChanged));

    /// <summary>True while the text is being turned into the value, so the text is not rewritten
    /// under the caret as the user types.</summary>
    private bool _readingText;

    public double? Value
    {
        get => (double?)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double Minimum
    {
        get => (double)GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        base.OnTextChanged(e);
        _readingText = true;
        Value = double.TryParse(Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var number)
            ? number
            : null;
        _readingText = false;
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        // On leaving, the text shows the value as kept, e.g. "30" in a box with Maximum 23 becomes
        // "23".
        Text = Format(Value);
    }

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var box = (NumberBox)d;
        if (!box._readingText)
        {
            box.Text = Format((double?)e.NewValue);
        }
    }

    private static object? CoerceValue(DependencyObject d, object? value)
    {
        var box = (NumberBox)d;
        return value is double number ? Math.Clamp(number, box.Minimum, Math.Max(box.Minimum, box.Maximum)) : null;
    }

    private static void OnLimitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => d.CoerceValue(ValueProperty);

    private static string Format(double? value) => value?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
}
