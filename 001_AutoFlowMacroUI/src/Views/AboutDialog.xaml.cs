/*
 * Code-behind for the about window: it binds an AboutViewModel, opens clicked hyperlinks through
 * the shell, and opens the per-user log folder, ignoring any failure of those shell launches.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Navigation;
using AutoFlowMacro.UI.Services;
using AutoFlowMacro.UI.ViewModels;
using Wpf.Ui.Controls;

namespace AutoFlowMacro.UI.Views;

/// <summary>About dialog: version/author info, description, license and contact links, and an
/// open-log-folder button.</summary>
public partial class AboutDialog : FluentWindow
{
    public AboutDialog()
    {
        InitializeComponent();
        DataContext = new AboutViewModel();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    private void OnNavigate(object sender, RequestNavigateEventArgs e)
    {
        // UseShellExecute hands the URI to the system's default handler, and marking the event
        // handled afterwards keeps the window from trying to navigate to it itself.
        try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); } catch { /* ignore */ }
        e.Handled = true;
    }

    private void OnOpenLogsClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AutoFlowMacro", "logs");
            // Created first so the shell has a folder to open even before any log has been
            // written; this does nothing if the folder already exists.
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch { /* ignore */ }
    }
}
