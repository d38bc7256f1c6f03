/*
 * Shows a read-only dialog of keyboard shortcuts grouped by category. Each row is a record holding
 * a localized group name, a key combo and a localized description. The list is wrapped in its
 * default collection view, grouped on the Group property, and bound to ShortcutList. Text is read
 * from LocalizationService once at construction, so a language switch while the dialog is open
 * does not refresh it.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using AutoFlowMacro.UI.Services;
using Wpf.Ui.Controls;

namespace AutoFlowMacro.UI.Views;

public partial class ShortcutsDialog : FluentWindow
{
    public ShortcutsDialog()
    {
        InitializeComponent();

        var loc = LocalizationService.Instance;
        // The shortcut table (not user input; for display only), built from localized text.
        var items = new List<ShortcutItem>
        {
            new(loc["ShortcutGroupFile"], "Ctrl+N",            loc["ShortcutNewTab"]),
            new(loc["ShortcutGroupFile"], "Ctrl+T",            loc["ShortcutNewTab"]),
            new(loc["ShortcutGroupFile"], "Ctrl+O",            loc["ShortcutOpen"]),
            new(loc["ShortcutGroupFile"], "Ctrl+S",            loc["ShortcutSave"]),
            new(loc["ShortcutGroupFile"], "Ctrl+Shift+S",      loc["ShortcutSaveAs"]),
            new(loc["ShortcutGroupFile"], "Ctrl+W",            loc["ShortcutCloseTab"]),
            new(loc["ShortcutGroupFile"], "Ctrl+Tab",          loc["ShortcutNextTab"]),
            new(loc["ShortcutGroupFile"], "Ctrl+Shift+Tab",    loc["ShortcutPrevTab"]),
            new(loc["ShortcutGroupEdit"], "Ctrl+Z",            loc["ShortcutUndo"]),
            new(loc["ShortcutGroupEdit"], "Ctrl+Y",            loc["ShortcutRedo"]),
            new(loc["ShortcutGroupEdit"], "Ctrl+X / Ctrl+C / Ctrl+V", loc["ShortcutClipboard"]),
            new(loc["ShortcutGroupEdit"], "Ctrl+D",            loc["ShortcutDuplicate"]),
            new(loc["ShortcutGroupEdit"], "Delete",            loc["ShortcutDelete"]),
            new(loc["ShortcutGroupEdit"], "Alt+Up / Alt+Down", loc["ShortcutMoveBlock"]),
            new(loc["ShortcutGroupEdit"], "Ctrl+F",            loc["ShortcutSearch"]),
            new(loc["ShortcutGroupRun"],  "F1",                loc["ShortcutShowHelp"]),
            new(loc["ShortcutGroupRun"],  "F2",                loc["ShortcutStructure"]),
            new(loc["ShortcutGroupEdit"], "Ctrl+G",            loc["ShortcutGroup"]),
            new(loc["ShortcutGroupEdit"], "Ctrl+Shift+G",      loc["ShortcutUngroup"]),
            new(loc["ShortcutGroupEdit"], "Ctrl+L",            loc["ShortcutWrapLoop"]),
            new(loc["ShortcutGroupEdit"], "Ctrl+Shift+L",      loc["ShortcutUnwrapLoop"]),
            new(loc["ShortcutGroupEdit"], "Ctrl+E",            loc["ShortcutToggleEnabled"]),
            new(loc["ShortcutGroupEdit"], "F3 / Shift+F3",     loc["ShortcutSearchNav"]),
            new(loc["ShortcutGroupRun"],  loc["ShortcutHotkeyConfigurable"],
                                              loc["ShortcutHotkeyDescription"]),
        };

        var view = CollectionViewSource.GetDefaultView(items);
        // Grouping keys on the translated string, so two groups whose translations are identical
        // would merge into one.
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(ShortcutItem.Group)));
        ShortcutList.ItemsSource = view;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Fields are immutable, and equality is by value.
    /// </summary>
    private sealed record ShortcutItem(string Group, string Combo, string Description);
}
