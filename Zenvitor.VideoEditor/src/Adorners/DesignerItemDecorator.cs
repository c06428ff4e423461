/*
 * Shows a resize and rotate adorner over this control's parent element while ShowDecorator is
 * true. The adorner is created on first show from the nearest adorner layer, gets the parent
 * FrameworkElement and this control's DataContext, and is then only switched between Visible and
 * Hidden. When the control unloads, the adorner is removed from the layer and the reference
 * cleared, so the next show builds a new one.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;

namespace Zenvitor.VideoEditor.Adorners
{
    public class DesignerItemDecorator : Control
    {
        /// <summary>
        /// Defaults to false; every change goes through ShowDecoratorProperty_Changed, which turns
        /// true into ShowAdorner and false into HideAdorner.
        /// </summary>
        public static readonly DependencyProperty ShowDecoratorProperty =
            DependencyProperty.Register("ShowDecorator",
                                        typeof(bool),
                                        typeof(DesignerItemDecorator),
                                        new FrameworkPropertyMetadata(false, ShowDecoratorProperty_Changed));

        /// <summary>
        /// Stays null until a show finds both an adorner layer and a FrameworkElement parent, and
        /// again after unload.
        /// </summary>
        private Adorner adorner;

        public DesignerItemDecorator()
        {
            Focusable = false;
            // The adorner lives in an ancestor's adorner layer, so it must be removed from there
            // explicitly once this control leaves the tree.
            Unloaded += DesignerItemDecorator_Unloaded;
        }

        public bool ShowDecorator
        {
            get { return (bool)GetValue(ShowDecoratorProperty); }
            set { SetValue(ShowDecoratorProperty, value); }
        }

        private void HideAdorner()
        {
            // Hiding keeps the adorner in its layer, so the next show only flips Visibility.
            if (adorner != null)
                adorner.Visibility = Visibility.Hidden;
        }

        private void ShowAdorner()
        {
            if (adorner == null)
            {

                // With no adorner layer yet, nothing is created and adorner stays null, so a later
                // show tries again.
                var adornerLayer = AdornerLayer.GetAdornerLayer(this);

                if (adornerLayer != null)
                {
                    // The adorner wraps the logical parent rather than this control; a parent that
                    // is not a FrameworkElement gets no adorner.
                    var designerItem = Parent as FrameworkElement;

                    if (designerItem != null)
                    {
                        adorner = new ResizeRotateAdorner(designerItem);
                        adornerLayer.Add(adorner);
                        adorner.DataContext = DataContext;

                        if (ShowDecorator)
                        {
                            adorner.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            adorner.Visibility = Visibility.Hidden;
                        }
                    }
                }
            }
            else
            {
                adorner.Visibility = Visibility.Visible;
            }
        }

        private void DesignerItemDecorator_Unloaded(object sender, RoutedEventArgs e)
        {
            if (adorner != null)
            {
                // The reference is cleared even when no layer is found.
                var adornerLayer = AdornerLayer.GetAdornerLayer(this);
                if (adornerLayer != null)
                {
                    adornerLayer.Remove(adorner);
                }
                adorner = null;
            }
        }


        private static void ShowDecoratorProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var decorator = (DesignerItemDecorator)d;

            if ((bool)e.NewValue)
                decorator.ShowAdorner();
            else
                decorator.HideAdorner();
        }
    }
}
