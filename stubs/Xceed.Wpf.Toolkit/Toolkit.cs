// Stand-in for Xceed.Wpf.Toolkit (not served on NuGet here): only the members this app calls.
using System;
using System.Windows;
using System.Windows.Media;

namespace Xceed.Wpf.Toolkit
{
    public enum SpinDirection
    {
        Increase,
        Decrease
    }

    public class SpinEventArgs : EventArgs
    {
        public SpinEventArgs(SpinDirection direction)
        {
            Direction = direction;
        }

        public SpinDirection Direction { get; }
    }

    public class ColorItem
    {
        public ColorItem(Color? color, string name)
        {
            Color = color;
            Name = name;
        }

        public Color? Color { get; set; }

        public string Name { get; set; }
    }
}

namespace Xceed.Wpf.Toolkit.Core.Utilities
{
    public static class VisualTreeHelperEx
    {
        /// <summary>
        /// Breadth-first search of the visual tree below element for a FrameworkElement with the
        /// given Name; null when there is none.
        /// </summary>
        public static DependencyObject FindDescendantByName(DependencyObject element, string name)
        {
            var queue = new System.Collections.Generic.Queue<DependencyObject>();
            queue.Enqueue(element);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                for (var i = 0; i < VisualTreeHelper.GetChildrenCount(current); i++)
                {
                    var child = VisualTreeHelper.GetChild(current, i);
                    if (child is FrameworkElement fe && fe.Name == name)
                        return child;
                    queue.Enqueue(child);
                }
            }
            return null;
        }
    }
}
