/*
 * Adorner that ResizeThumb places over a designer item while it is being resized. Its private
 * visual collection starts empty and is never filled here, so it reports no children, and
 * arranging simply accepts the offered size.
 */
using System.Windows.Documents;
using System.Windows;
using System.Windows.Media;

namespace Zenvitor.VideoEditor.Adorners
  {
    public class SizeAdorner : Adorner
    {
        VisualCollection visuals;
        FrameworkElement designerItem;

        protected override int VisualChildrenCount
        {
            get { return visuals.Count; }
        }

        public SizeAdorner(FrameworkElement designerItem)
            : base(designerItem)
        {
             this.designerItem = designerItem;
             visuals = new VisualCollection(this);
        }

        protected override Visual GetVisualChild(int index)
        {
            return visuals[index];
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            return arrangeBounds;
        }
    }
  }
