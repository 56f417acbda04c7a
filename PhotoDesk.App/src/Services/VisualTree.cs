/*
 * Depth-first search: each child is tested before its own subtree and before later siblings, so
 * the first match in that order is returned, or null.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace PhotoDesk.Services;

/// <summary>Обход визуального дерева: найти дочерний элемент заданного типа.</summary>
public static class VisualTree
{
    public static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T match) return match;
            if (FindDescendant<T>(child) is { } deeper) return deeper;
        }
        return null;
    }
}
