/*
 * Walks the visual tree depth-first, yielding each child of type T before its own descendants, and
 * it searches beneath non-matching children too.
 */
using System.Windows;
using System.Windows.Media;

namespace CaltaTor.Windows;

internal static partial class OfflineUiChecks {
    static IEnumerable<T> Descendants<T>(this DependencyObject root) where T : DependencyObject {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++) {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is T match)
                yield return match;
            foreach (T descendant in child.Descendants<T>())
                yield return descendant;
        }
    }
}
