/*
 * Turns a script's block list into a tree of Node objects for display. BuildNode wraps each block
 * in its view model to get the label and badge, then recurses into group children, loop bodies and
 * the then/else lists of the two branch kinds; other block kinds become leaves. AddBranch inserts
 * a labelled intermediate node for each branch. Copy walks the same tree to produce indented text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using AutoFlowMacro.Core.Models;
using AutoFlowMacro.UI.ViewModels;
using Wpf.Ui.Controls;

namespace AutoFlowMacro.UI.Views;

/// <summary>Tools → Structure (read-only): renders a <see cref="MacroScript"/> as a hierarchical tree —
/// each block shows its kind badge + localized one-line summary (reusing
/// <see cref="MacroBlockViewModel"/>), and container blocks (<see cref="GroupBlock"/> /
/// <see cref="LoopBlock"/>) and branch blocks (<see cref="IfImageFoundBlock"/> /
/// <see cref="IfVariableBlock"/>) nest their children/then/else branches.</summary>
public partial class MacroTreeDialog : FluentWindow
{
    /// <summary>
    /// Display-only item bound by the tree view; Children is a plain list, filled once while the
    /// tree is built.
    /// </summary>
    public sealed class Node
    {
        public string Display { get; init; } = string.Empty;
        public Brush BadgeBrush { get; init; } = Brushes.Gray;
        public double DisplayOpacity { get; init; } = 1.0;
        public List<Node> Children { get; } = new();
    }

    public MacroTreeDialog(MacroScript script)
    {
        InitializeComponent();
        var roots = script.Blocks.Select(BuildNode).ToList();
        Tree.ItemsSource = roots;
    }

    private static Node BuildNode(MacroBlock block)
    {
        var vm = new MacroBlockViewModel(block);
        // The dash separator is dropped when the summary is blank, leaving only the kind.
        var display = string.IsNullOrWhiteSpace(vm.Summary) ? vm.Kind : $"{vm.Kind} — {vm.Summary}";
        // Disabled blocks are dimmed to 0.45 opacity but are still shown with their children.
        var node = new Node { Display = display, BadgeBrush = vm.KindBadgeBrush, DisplayOpacity = block.Enabled ? 1.0 : 0.45 };
        switch (block)
        {
            case GroupBlock group:
                foreach (var child in group.Children) node.Children.Add(BuildNode(child));
                break;
            case LoopBlock loop:
                foreach (var child in loop.Body) node.Children.Add(BuildNode(child));
                break;
            case IfImageFoundBlock branch:
                AddBranch(node, "then", branch.Then);
                // A then node is always added, even when empty, but an else node only when the
                // list is non-null and has items.
                if (branch.Else is { Count: > 0 } elseBlocks) AddBranch(node, "else", elseBlocks);
                break;
            case IfVariableBlock branch:
                AddBranch(node, "then", branch.Then);
                if (branch.Else is { Count: > 0 } varElseBlocks) AddBranch(node, "else", varElseBlocks);
                break;
        }
        return node;
    }

    private static void AddBranch(Node parent, string label, IReadOnlyList<MacroBlock> blocks)
    {
        // Branch headers have no badge color and show the literal label passed in.
        var branchNode = new Node { Display = label, BadgeBrush = Brushes.Transparent, DisplayOpacity = 0.6 };
        foreach (var child in blocks) branchNode.Children.Add(BuildNode(child));
        parent.Children.Add(branchNode);
    }

    private void OnCopyClick(object sender, RoutedEventArgs e)
    {
        var sb = new StringBuilder();
        // Relies on the constructor having set ItemsSource to a List<Node>.
        foreach (var root in (List<Node>)Tree.ItemsSource) Dump(root, 0, sb);
        try { Clipboard.SetText(sb.ToString()); } catch { /* ignore */ }
    }

    private static void Dump(Node n, int depth, StringBuilder sb)
    {
        // Two spaces per level: a block inside the else branch of a top-level If is printed at
        // depth 2, with four spaces.
        sb.Append(' ', depth * 2).AppendLine(n.Display);
        foreach (var child in n.Children) Dump(child, depth + 1, sb);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
