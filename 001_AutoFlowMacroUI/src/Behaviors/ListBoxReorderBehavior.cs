using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace AutoFlowMacro.UI.Behaviors;

public static partial class ListBoxReorderBehavior
{
    /// <summary>
    /// The nearest <typeparamref name="T"/> at or above <paramref name="element"/>, or null. Mouse
    /// events can start on a text run, which is not in the visual tree, so such elements climb the
    /// logical tree instead.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? element) where T : DependencyObject
    {
        while (element is not null and not T)
        {
            element = element is Visual or Visual3D
                ? VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);
        }
        return element as T;
    }
}
