// Stand-in for the WPF-UI library (which the package registry does not serve).
namespace Wpf.Ui.Controls;

/// <summary>The system text box under WPF-UI's name, so the XAML's <c>ui:TextBox</c> resolves.</summary>
public class TextBox : System.Windows.Controls.TextBox
{
}
