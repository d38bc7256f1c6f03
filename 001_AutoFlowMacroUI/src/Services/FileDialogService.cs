/*
 * Shows the standard Windows open and save dialogs filtered to JSON macro files, and returns the
 * chosen path or null when the user cancels.
 */
using Microsoft.Win32;

namespace AutoFlowMacro.UI.Services;

/// <summary>Windows real implementation. Wraps <see cref="OpenFileDialog"/> /
/// <see cref="SaveFileDialog"/>.</summary>
public sealed class FileDialogService : IFileDialogService
{
    /// <summary>
    /// Description and pattern alternate in pairs split by '|', and the first pair is selected by
    /// default.
    /// </summary>
    private const string MacroFilter = "AutoFlowMacro JSON (*.json)|*.json|All files (*.*)|*.*";

    public string? AskOpenPath()
    {
        var dlg = new OpenFileDialog
        {
            Filter = MacroFilter,
            CheckFileExists = true,
        };
        // ShowDialog returns a nullable bool, so both false and null count as a cancel.
        return dlg.ShowDialog() == true ? dlg.FileName : null;
    }

    public string? AskSavePath(string defaultFileName)
    {
        var dlg = new SaveFileDialog
        {
            Filter = MacroFilter,
            FileName = defaultFileName,
            DefaultExt = ".json",
            AddExtension = true,
        };
        return dlg.ShowDialog() == true ? dlg.FileName : null;
    }
}
