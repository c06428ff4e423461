/*
 * Chooses a DataTemplate for an item from the Items collection, which XAML fills as content.
 * Templates whose DataType is a Type are tried first. Among those the item is an instance of, the
 * one with the deepest class hierarchy wins, as measured by TypeDepthComparer. If none applies,
 * templates keyed by a string are tried, where the key "IsNumeric" matches numeric items. The base
 * selector is the last resort.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.Infrastructure.Extension;

namespace Zenvitor.VideoEditor.Helper
{
    [ContentProperty("Items")]
    internal class GeneralTemplateSelector : DataTemplateSelector
    {
        public GeneralTemplateSelector()
        {
            Items = new ObservableCollection<DataTemplate>();
        }

        public ObservableCollection<DataTemplate> Items { get; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {

            // Each lookup below runs only while result is still null. The type pass keeps
            // templates whose DataType the item is an instance of, including base classes and
            // interfaces, and sorts them by descending depth. For class B : A with A deriving from
            // object, A has depth 1 and B depth 2, so B's template wins. The name pass maps each
            // string-keyed template to itself when its key is "IsNumeric" and the item is numeric,
            // otherwise to null, and takes the first mapped element.
            DataTemplate result = null;

            //查找对应类型的模板
            result = result
                ?? Items
                    .Where(template => (template.DataType is Type && ((Type)template.DataType).IsInstanceOfType(item)))
                    .ToArray()
                    .OrderByDescending(template => (Type)template.DataType, new TypeDepthComparer())
                    .FirstOrDefault();

            //查找对应名称的模板
            result = result
                ?? Items
                    .Where(template => (template.DataType is string))
                    .ToArray()
                    .Select(template => Convert.ToString(template.DataType) == "IsNumeric" && item.IsNumeric() ? template : null)
                    .FirstOrDefault();

            return result ?? base.SelectTemplate(item, container);
        }
    }

    //用来比较类型的深度
    internal class TypeDepthComparer : System.Collections.Generic.IComparer<Type>
    {
        public int Compare(Type x, Type y)
        {
            int xDepth = 0;
            int yDepth = 0;
            if (x != null)
            {
                var type = x;
                while ((type = type.BaseType) != null)
                {
                    xDepth++;
                }
            }
            if (y != null)
            {
                var type = y;
                while ((type = type.BaseType) != null)
                {
                    yDepth++;
                }
            }
            // Positive when x has more BaseType steps than y. A class deriving directly from
            // object has depth 1; object, interfaces and a null argument count 0.
            return xDepth - yDepth;
        }
    }
}
