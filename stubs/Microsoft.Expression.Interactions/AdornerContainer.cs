// Stand-in for Microsoft.Expression.Interactions (Blend SDK, not served on NuGet here): only the members this app calls.
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Microsoft.Expression.Interactivity.Layout
{
    /// <summary>An adorner that lays its Child out over the whole adorned element.</summary>
    public class AdornerContainer : Adorner
    {
        private UIElement _child;

        public AdornerContainer(UIElement adornedElement) : base(adornedElement)
        {
        }

        public UIElement Child
        {
            get { return _child; }
            set
            {
                if (_child != null)
                    RemoveVisualChild(_child);
                _child = value;
                if (_child != null)
                    AddVisualChild(_child);
                InvalidateMeasure();
            }
        }

        protected override int VisualChildrenCount => _child == null ? 0 : 1;

        protected override Visual GetVisualChild(int index)
        {
            return _child;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            _child?.Measure(AdornedElement.RenderSize);
            return AdornedElement.RenderSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _child?.Arrange(new Rect(finalSize));
            return finalSize;
        }
    }
}
