/*
 * Places a single arbitrary Visual into the element tree and lets it be set as XAML content. The
 * Child setter detaches the old visual and attaches the new one, and the two overrides report zero
 * or one child so WPF renders it.
 */
using System;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

namespace Zenvitor.VideoEditor.Components
{
    [ContentProperty("Child")]
    public class VisualWrapper<T> : FrameworkElement where T : Visual
    {
        private T child;
        public T Child
        {
            get
            {
                return child;
            }
            set
            {
                // Removing the old visual first keeps it from staying parented to this element.
                if (child != null)
                {
                    RemoveVisualChild(child);
                }

                child = value;

                if (child != null)
                {
                    AddVisualChild(child);
                }
            }
        }

        protected override Visual GetVisualChild(int index)
        {
            if (child != null && index == 0)
            {
                return child;
            }

            // Throws for any index other than 0 when a child is present, and for every index when
            // there is none.
            throw new ArgumentOutOfRangeException("index");
        }

        protected override int VisualChildrenCount
        {
            get
            {
                return child != null ? 1 : 0;
            }
        }
    }

    /// <summary>
    /// A non-generic form for XAML, where generic element types cannot be written directly.
    /// </summary>
    class VisualWrapper : VisualWrapper<Visual> { }
}
