using System.Windows;

namespace AutoFlowMacro.UI.Views;

/// <summary>The "recording" badge MainWindow shows while any tab records.</summary>
public partial class RecordingIndicatorWindow : Window
{
    public RecordingIndicatorWindow()
    {
        InitializeComponent();
        // Placed once its size is known: top centre of the primary work area, where it covers
        // little of what is being recorded.
        Loaded += (_, _) =>
        {
            var area = SystemParameters.WorkArea;
            Left = area.Left + (area.Width - ActualWidth) / 2;
            Top = area.Top + 8;
        };
    }
}
