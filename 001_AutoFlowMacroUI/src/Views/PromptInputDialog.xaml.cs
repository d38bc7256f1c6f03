using System.Windows;
using Wpf.Ui.Controls;

namespace AutoFlowMacro.UI.Views;

/// <summary>Asks the user for one value while a macro runs (the prompt input block).</summary>
public partial class PromptInputDialog : FluentWindow
{
    /// <summary>The text entered; set only when the dialog closes with OK.</summary>
    public string? Result { get; private set; }

    public PromptInputDialog(string prompt, string? defaultValue)
    {
        InitializeComponent();
        PromptText.Text = prompt;
        InputBox.Text = defaultValue ?? string.Empty;
    }

    /// <summary>Cancel needs no handler: its IsCancel closes the dialog with false.</summary>
    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        Result = InputBox.Text;
        DialogResult = true;
    }
}
