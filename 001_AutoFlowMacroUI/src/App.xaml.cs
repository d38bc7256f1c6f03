using System.Windows;
using AutoFlowMacro.UI.Services;
using Wpf.Ui.Appearance;

namespace AutoFlowMacro.UI;

/// <summary>
/// The start: applies the saved language and theme, then shows the main window, or, when started
/// as <c>--run &lt;macro.json&gt;</c> (what SchedulerDialog registers in Windows Task Scheduler),
/// runs that macro without a window and exits.
/// </summary>
public partial class App : Application
{
    /// <summary>Applies a theme preference: 0 follows Windows, 1 is light, 2 is dark.</summary>
    public static void ApplyTheme(int preference)
    {
        switch (preference)
        {
            case 1:
                ApplicationThemeManager.Apply(ApplicationTheme.Light);
                break;
            case 2:
                ApplicationThemeManager.Apply(ApplicationTheme.Dark);
                break;
            default:
                ApplicationThemeManager.ApplySystemTheme();
                break;
        }
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var settings = SettingsStore.Load();
        // An empty language means "follow Windows", which LocalizationService already did.
        if (!string.IsNullOrEmpty(settings.Language))
        {
            LocalizationService.Instance.CurrentLanguage = settings.Language;
        }
        // Applied before any window opens, so every window finds the theme brushes it names.
        ApplyTheme(settings.ThemePreference);

        var run = Array.IndexOf(e.Args, "--run");
        if (run >= 0 && run + 1 < e.Args.Length)
        {
            // No window is shown; the outcome goes to run history. This continuation is back on
            // the UI thread, where Shutdown must be called.
            await AutoFlowMacro.UI.MainWindow.RunHeadlessAsync(e.Args[run + 1]);
            Shutdown();
            return;
        }

        new MainWindow().Show();
    }
}
