/*
 * Control whose static constructor points its default style key at its own type, so a theme style
 * supplies its look.
 */
using System.Windows;
using System.Windows.Controls;

namespace Zenvitor.VideoEditor.Adorners
  {
    public class SizeChrome: Control
    {
        static SizeChrome()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SizeChrome), new FrameworkPropertyMetadata(typeof(SizeChrome)));
        }
    }
  }
