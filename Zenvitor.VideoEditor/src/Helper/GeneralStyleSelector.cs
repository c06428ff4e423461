/*
 * Picks a WPF style for an item from Items by matching each style's TargetType against the item's
 * runtime type. ContentProperty lets styles be written as direct XAML children.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Zenvitor.VideoEditor.Helper
{
    [ContentProperty("Items")]
    class GeneralStyleSelector : StyleSelector
    {
        public GeneralStyleSelector()
        {
            Items = new ObservableCollection<Style>();
        }

        public ObservableCollection<Style> Items { get; }

        public override Style SelectStyle(object item, DependencyObject container)
        {
            // Candidates are the styles whose TargetType the item is an instance of. They are
            // ordered descending with TypeDepthComparer and the first is used; when there is none,
            // the base selector's result is returned.
            return Items.Where(template => template.TargetType.IsInstanceOfType(item))
                .ToArray()
                .OrderByDescending(template => template.TargetType, new TypeDepthComparer())
                .FirstOrDefault() ?? base.SelectStyle(item, container);
        }
    }
}
