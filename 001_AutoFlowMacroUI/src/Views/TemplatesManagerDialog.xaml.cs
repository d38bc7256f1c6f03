/*
 * Lists the saved templates that TemplateService returns, letting the user refresh the list, open
 * the template folder or delete one. _items is bound once in the constructor, and Refresh clears
 * and refills that same collection. Delete asks for confirmation and removes the row only when the
 * service reports success, keeping the list in step without a full reload.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using AutoFlowMacro.UI.Services;
using Wpf.Ui.Controls;
using static AutoFlowMacro.UI.Services.TemplateService;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace AutoFlowMacro.UI.Views;

public partial class TemplatesManagerDialog : FluentWindow
{
    private readonly ObservableCollection<TemplateEntry> _items = new();

    public TemplatesManagerDialog()
    {
        InitializeComponent();
        // The list is bound once, so later changes mutate _items instead of replacing ItemsSource.
        TemplateList.ItemsSource = _items;
        Refresh();
    }

    private void Refresh()
    {
        _items.Clear();
        foreach (var t in TemplateService.ListTemplates())
            _items.Add(t);
    }

    private void OnRefreshClick(object sender, RoutedEventArgs e) => Refresh();

    private void OnOpenFolderClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Creates the folder if it is missing, so the shell has a folder to open, and does
            // nothing if it already exists.
            Directory.CreateDirectory(TemplateDirectory);
            Process.Start(new ProcessStartInfo { FileName = TemplateDirectory, UseShellExecute = true });
        }
        catch (System.Exception ex)
        {
            MessageBox.Show(this, ex.Message, "AutoFlowMacro", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        // With nothing selected, the click is ignored.
        if (TemplateList.SelectedItem is not TemplateEntry entry)
            return;

        var loc = LocalizationService.Instance;
        var result = MessageBox.Show(this,
            string.Format(loc["TemplatesDeleteConfirm"], entry.Name),
            "AutoFlowMacro", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;

        // If deletion fails, the row stays and no message is shown.
        if (TemplateService.DeleteTemplate(entry.Path))
            _items.Remove(entry);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
