/*
 * Hosts one ResizeRotateChrome over the adorned element in the adorner layer. The constructor
 * binds the chrome to the element as DataContext and to the element's own data context as Tag, and
 * makes it the adorner's only visual child. ArrangeOverride then stretches the chrome over the
 * whole arranged area.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Zenvitor.VideoEditor.Adorners
{
    public class ResizeRotateAdorner : Adorner
    {
        // Controls for resize adorner
        private VisualCollection visuals;

        private ResizeRotateChrome chrome;

        // Initialize the ResizeAdorner
        public ResizeRotateAdorner(FrameworkElement designerItem)
            : base(designerItem)
        {
            chrome = new ResizeRotateChrome();
            chrome.DataContext = designerItem;
            chrome.Tag = designerItem.DataContext;
            // Creating the collection with this as parent connects the chrome to the adorner.
            // VisualChildrenCount and GetVisualChild expose it so WPF can render and hit-test it.
            visuals = new VisualCollection(this);

            visuals.Add(chrome);
        }

        protected override int VisualChildrenCount
        {
            get
            {
                return visuals.Count;
            }
        }

        // Arrange the Adorners
        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            // Arrange the control to fit the whole adorned UIElement
            chrome.Arrange(new Rect(arrangeBounds));
           
            return arrangeBounds;
        }


        protected override Visual GetVisualChild(int index)
        {
            return visuals[index];
        }
    }
}
