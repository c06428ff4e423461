/*
 * Picks one of its settable templates for a source item according to the item's runtime type.
 */
using System.Windows;
using System.Windows.Controls;
using Zenvitor.VideoEditor.Model;

namespace Zenvitor.VideoEditor.Helper
{
    public class SourceTemplateSelector : DataTemplateSelector
    {
        public DataTemplate PendantTemplate { get; set; }
        public DataTemplate DlcTemplate { get; set; }
        public DataTemplate DefaultTemplate { get; set; }
        public DataTemplate MusicTemplate { get; set; }
        public DataTemplate MaterialTemplate { get; set; }
        public DataTemplate TextTemplate { get; set; }


        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // The checks run in this order and the first match wins, so ISourceBase applies only
            // to items matching none of the classes above. Null and unmatched items get
            // DefaultTemplate.
            if (item is SourceFile)
                return DefaultTemplate;
            if (item is SourceDlc)
                return DlcTemplate;
            if (item is SourceMusic)
                return MusicTemplate;
            if (item is SourceText)
                return TextTemplate;
            if (item is ISourceBase)
                return PendantTemplate;
            return DefaultTemplate;
        }
    }
}
