/*
 * Chooses the WPF data template for a design item by its runtime type: Mosaic items get the mosaic
 * template, text, source and track-design items the text template, Mask items the image-mask
 * template.
 */
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.ViewModel;
using System.Windows;
using System.Windows.Controls;

namespace Zenvitor.VideoEditor.Helper
{
    public class DesignTemplateSelector : DataTemplateSelector
    {
        public DataTemplate TextTemplate
        {
            get;
            set;
        }

        public DataTemplate ImageMaskTemplate { get; set; }

        public DataTemplate MosaicTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Mosaic is checked first, so an item matching several checks takes the first match in
            // this order.
            if (item is Mosaic)
            {
                return MosaicTemplate;
            }
            else if (item is DescriptionText || item is ISourceBase || item is TrackDesign)
            {
                return TextTemplate;
            }
            else if (item is Mask)
            {
                return ImageMaskTemplate;
            }
            // Any other item gets null, so no template is selected.
            return null;
        }


        public DesignTemplateSelector()
        {

        }
    }
}
