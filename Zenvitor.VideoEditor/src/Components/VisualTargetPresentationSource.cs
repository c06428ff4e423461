using System.Windows;
using System.Windows.Media;

namespace Zenvitor.VideoEditor.Components
{
    /// <summary>
    /// Shows a visual tree built on a worker thread inside a HostVisual owned by the UI thread.
    /// Create it on the worker thread.
    /// </summary>
    internal class VisualTargetPresentationSource : PresentationSource
    {
        private readonly VisualTarget visualTarget;

        public VisualTargetPresentationSource(HostVisual hostVisual)
        {
            visualTarget = new VisualTarget(hostVisual);
        }

        public override Visual RootVisual
        {
            get { return visualTarget.RootVisual; }
            set
            {
                Visual oldRoot = visualTarget.RootVisual;
                visualTarget.RootVisual = value;
                RootChanged(oldRoot, value);

                // Nothing above lays this tree out: it is measured and arranged at its own size.
                if (value is UIElement element)
                {
                    element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    element.Arrange(new Rect(element.DesiredSize));
                }
            }
        }

        public override bool IsDisposed => false;

        protected override CompositionTarget GetCompositionTargetCore()
        {
            return visualTarget;
        }
    }
}
