/*
 * Provides three WPF helpers: a one-way converter from six-digit hex text to a Color, an attached
 * property that adds drag-to-reorder to a ListBox, and a markup extension that supplies localized
 * text from LocalizationService.Instance. Reordering runs as a chain of events. A left press on an
 * item stores a start point on that ListBox, and a move past the system drag distance starts a
 * drag that carries the item's DataContext under a private format. The drop then computes a target
 * index and moves the item inside the ItemsSource list. The start point is per-ListBox attached
 * state, cleared on button release, when a move sees the button up, and as soon as a drag begins.
 */
#pragma warning disable CA1416
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using AutoFlowMacro.UI.Services;

namespace AutoFlowMacro.UI.Behaviors;

/// <summary>
/// Converts a "#RRGGBB"-style hex string into a WPF <see cref="Color"/>.
/// </summary>
public sealed class HexToColorConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is string s && !string.IsNullOrWhiteSpace(s))
        {
            string hex = s.Trim().TrimStart('#');
            // Only exactly six hex digits are accepted after trimming, so "#FF8000" gives r=255,
            // g=128, b=0, while a three- or eight-digit form falls through to black.
            if (hex.Length == 6
                && byte.TryParse(hex[..2], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte r)
                && byte.TryParse(hex[2..4], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte g)
                && byte.TryParse(hex[4..6], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte b))
            {
                return Color.FromRgb(r, g, b);
            }
        }

        // Null, blank or malformed input all yield black instead of throwing.
        return Colors.Black;
    }

    /// <summary>
    /// Conversion is one-way; DoNothing leaves the bound source untouched.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>
/// Attached behavior that turns any <see cref="System.Windows.Controls.ListBox"/> into a
/// drag-to-reorder list. The ItemsSource collection only needs to be an <see cref="IList"/>;
/// if it exposes <c>Move(int, int)</c> (ObservableCollection does) that is used, otherwise the
/// item is removed and reinserted.
/// </summary>
public static partial class ListBoxReorderBehavior
{
    /// <summary>Set to true on a ListBox to enable drag-to-reorder of its items.</summary>
    public static readonly DependencyProperty EnableReorderProperty =
        DependencyProperty.RegisterAttached(
            "EnableReorder", typeof(bool), typeof(ListBoxReorderBehavior),
            new PropertyMetadata(false, OnEnableReorderChanged));

    /// <summary>
    /// Holds the press position for each ListBox separately; null means no drag is armed.
    /// </summary>
    private static readonly DependencyProperty DragStartPointProperty =
        DependencyProperty.RegisterAttached("DragStartPoint", typeof(Point?), typeof(ListBoxReorderBehavior));

    public static bool GetEnableReorder(DependencyObject d) => (bool)d.GetValue(EnableReorderProperty);

    public static void SetEnableReorder(DependencyObject d, bool value) => d.SetValue(EnableReorderProperty, value);

    private const string DragDataFormat = "AutoFlowMacro.ReorderItem";

    /// <summary>
    /// The handlers are static methods, so the same delegates are added on enable and removed on
    /// disable; targets that are not a ListBox are ignored.
    /// </summary>
    private static void OnEnableReorderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ListBox list)
        {
            return;
        }

        if ((bool)e.NewValue)
        {
            list.AllowDrop = true;
            list.PreviewMouseLeftButtonDown += OnPreviewDown;
            list.PreviewMouseMove += OnPreviewMove;
            list.PreviewMouseLeftButtonUp += OnPreviewUp;
            list.DragOver += OnDragOver;
            list.Drop += OnDrop;
        }
        else
        {
            list.PreviewMouseLeftButtonDown -= OnPreviewDown;
            list.PreviewMouseMove -= OnPreviewMove;
            list.PreviewMouseLeftButtonUp -= OnPreviewUp;
            list.DragOver -= OnDragOver;
            list.Drop -= OnDrop;
        }
    }

    private static void OnPreviewDown(object sender, MouseButtonEventArgs e)
    {
        ListBox list = (ListBox)sender;

        // Only start tracking when the press lands on an item - empty space below the last row
        // should not arm a drag.
        if (FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject) is null)
        {
            list.SetValue(DragStartPointProperty, null);
            return;
        }

        list.SetValue(DragStartPointProperty, e.GetPosition(list));
    }

    private static void OnPreviewUp(object sender, MouseButtonEventArgs e)
        => ((ListBox)sender).SetValue(DragStartPointProperty, null);

    private static void OnPreviewMove(object sender, MouseEventArgs e)
    {
        ListBox list = (ListBox)sender;
        // A move with the left button up clears any stale start point, so a later move cannot
        // start a drag from an old press.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            list.SetValue(DragStartPointProperty, null);
            return;
        }

        if (list.GetValue(DragStartPointProperty) is not Point start)
        {
            return;
        }

        Point current = e.GetPosition(list);
        // A drag starts only once the pointer has moved at least the system minimum on either
        // axis; with minimums of 4, a move of 3 in both X and Y does nothing.
        if (Math.Abs(current.X - start.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(current.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        var listBoxItem = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
        if (listBoxItem is null)
        {
            return;
        }

        // The start point is cleared before the drag loop runs, so moves during that loop cannot
        // start a second drag.
        list.SetValue(DragStartPointProperty, null);
        object? draggedItem = listBoxItem.DataContext;
        if (draggedItem is null)
        {
            return;
        }

        // Use a custom marker format so the dragged item is handed over as-is
        // within the process instead of being serialized.
        var data = new DataObject(DragDataFormat, draggedItem);
        DragDrop.DoDragDrop(listBoxItem, data, DragDropEffects.Move);
    }

    private static void OnDragOver(object sender, DragEventArgs e)
    {
        // Only data in this behavior's format can be dropped; marking the event handled keeps the
        // chosen effect from being overridden.
        e.Effects = e.Data.GetDataPresent(DragDataFormat) ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private static void OnDrop(object sender, DragEventArgs e)
    {
        ListBox list = (ListBox)sender;
        if (!e.Data.GetDataPresent(DragDataFormat))
        {
            return;
        }

        object? dropped = e.Data.GetData(DragDataFormat);
        if (dropped is null)
        {
            return;
        }

        if (list.ItemsSource is not IList collection)
        {
            return;
        }

        var targetItem = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
        // The item is located with IndexOf, so an item not in this list is ignored, and with
        // duplicate equal items the first match moves.
        int oldIndex = collection.IndexOf(dropped);
        if (oldIndex < 0)
        {
            return;
        }

        int newIndex;
        if (targetItem?.DataContext is { } targetData)
        {
            newIndex = collection.IndexOf(targetData);
            Point p = e.GetPosition(targetItem);
            // Items wider than tall are split at the horizontal midpoint, others at the vertical
            // one; a drop on the right or lower half inserts after the target.
            bool after = targetItem.ActualWidth > targetItem.ActualHeight
                ? p.X > targetItem.ActualWidth / 2
                : p.Y > targetItem.ActualHeight / 2;
            if (after)
            {
                newIndex++;
            }
        }
        else
        {
            // A drop on empty space appends to the end.
            newIndex = collection.Count;
        }

        // Removing the original shifts later items down by one; in [A,B,C,D,E], dropping B before
        // E gives 4, reduced to 3, and the result is [A,C,D,B,E].
        if (newIndex > oldIndex)
        {
            newIndex--;
        }

        // Keeps the index valid for Move or Insert: appending B from index 1 gives Count 5,
        // reduced to 4, the last slot; a target missing from the list gives -1, clamped to 0.
        newIndex = Math.Clamp(newIndex, 0, collection.Count - 1);
        if (newIndex == oldIndex)
        {
            return;
        }

        // Reflection finds a public Move(int, int) on the runtime type, such as
        // ObservableCollection's; lists without one fall back to remove-and-insert.
        MethodInfo? rawMoveMethod = collection.GetType().GetMethod("Move", new[] { typeof(int), typeof(int) });
        if (rawMoveMethod != null)
        {
            rawMoveMethod.Invoke(collection, new object[] { oldIndex, newIndex });
        }
        else
        {
            object? item = collection[oldIndex];
            collection.RemoveAt(oldIndex);
            collection.Insert(newIndex, item);
        }

        // Selecting the new index keeps the moved item highlighted.
        list.SelectedIndex = newIndex;
    }
}

/// <summary>
/// Markup extension that resolves Key against LocalizationService.Instance, as a live binding for
/// dependency properties and as a one-time string elsewhere.
/// </summary>
public class LocExtension : MarkupExtension
{
    public string Key { get; set; }

    public LocExtension(string key)
    {
        Key = key;
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // A plain CLR target, such as a Binding's StringFormat, cannot hold a Binding, so it gets
        // the current text instead.
        if (serviceProvider.GetService(typeof(IProvideValueTarget)) is IProvideValueTarget { TargetProperty: not DependencyProperty })
        {
            // This string is read once, so it does not follow later language changes.
            return LocalizationService.Instance[Key];
        }

        // Creates a Binding to LocalizationService.Instance["KEY"] via its indexer
        return new System.Windows.Data.Binding($"[{Key}]")
        {
            Source = LocalizationService.Instance,
            Mode = System.Windows.Data.BindingMode.OneWay
        }.ProvideValue(serviceProvider);
    }
}
#pragma warning restore CA1416
