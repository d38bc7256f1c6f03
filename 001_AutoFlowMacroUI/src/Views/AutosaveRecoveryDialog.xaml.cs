/*
 * Lets the user pick one autosave candidate to restore, or skip them all; the caller reads
 * Selected after the dialog closes, and DialogResult is true only when an item was actually
 * chosen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace AutoFlowMacro.UI.Views;

public partial class AutosaveRecoveryDialog : Wpf.Ui.Controls.FluentWindow
{
    public AutosaveRecoveryDialog.Candidate? Selected { get; private set; }

    public AutosaveRecoveryDialog(IReadOnlyList<Candidate> candidates)
    {
        InitializeComponent();
        CandidateList.ItemsSource = candidates;
        // Preselects the first candidate so Load works without a click; an empty list leaves
        // nothing selected, so Load then reports false.
        if (candidates.Count > 0) CandidateList.SelectedIndex = 0;
    }

    private void OnLoadClick(object sender, RoutedEventArgs e)
    {
        Selected = CandidateList.SelectedItem as Candidate;
        DialogResult = Selected is not null;
        Close();
    }

    private void OnSkipClick(object sender, RoutedEventArgs e)
    {
        Selected = null;
        DialogResult = false;
        Close();
    }

    public sealed record Candidate(string SidecarPath, string? OriginalPath, DateTime Mtime)
    {
        /// <summary>
        /// Falls back to the sidecar's own file name when the autosave has no original path.
        /// </summary>
        public string DisplayName => OriginalPath is null
            ? Path.GetFileName(SidecarPath)
            : Path.GetFileName(OriginalPath);

        public string Timestamp => Mtime.ToString("yyyy-MM-dd HH:mm:ss");
    }
}
