// Stand-in for MahApps.Metro (not served on NuGet here): only the members this app calls.
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace MahApps.Metro.Controls
{
    public static class TreeHelper
    {
        /// <summary>Nearest ancestor of type T, walking the visual tree and, where it ends, the logical tree.</summary>
        public static T TryFindParent<T>(this DependencyObject child) where T : DependencyObject
        {
            for (var parent = GetParent(child); parent != null; parent = GetParent(parent))
            {
                if (parent is T found)
                    return found;
            }
            return null;
        }

        /// <summary>First visual descendant of type T with the given name (any name when empty).</summary>
        public static T FindChild<T>(this DependencyObject parent, string childName) where T : DependencyObject
        {
            return parent.FindChildren<T>(true)
                .FirstOrDefault(child => string.IsNullOrEmpty(childName) || (child as FrameworkElement)?.Name == childName);
        }

        /// <summary>
        /// Visual descendants of type T, depth first; unless recursively, the search does not go
        /// on inside a match.
        /// </summary>
        public static IEnumerable<T> FindChildren<T>(this DependencyObject source, bool recursively = false) where T : DependencyObject
        {
            if (source == null || !(source is Visual || source is Visual3D))
                yield break;
            int count = VisualTreeHelper.GetChildrenCount(source);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(source, i);
                if (child is T match)
                {
                    yield return match;
                    if (!recursively)
                        continue;
                }
                foreach (var descendant in child.FindChildren<T>(recursively))
                    yield return descendant;
            }
        }

        private static DependencyObject GetParent(DependencyObject child)
        {
            if (child is ContentElement contentElement)
                return ContentOperations.GetParent(contentElement) ?? (contentElement as FrameworkContentElement)?.Parent;
            var element = child as FrameworkElement;
            // A popup's child lives in the popup's own visual tree; its logical parent is the popup.
            if (element?.Parent is Popup)
                return element.Parent;
            var parent = child is Visual || child is Visual3D ? VisualTreeHelper.GetParent(child) : null;
            return parent ?? element?.Parent ?? element?.TemplatedParent;
        }
    }
}
