using System.Windows.Controls;
using System.Windows.Input;

namespace Zenvitor.VideoEditor.Controls
{
    /// <summary>
    /// SelectAll replaces the default double-click word selection with the whole text.
    /// </summary>
    public class TextBoxEx : TextBox
    {
        public TextBoxEx()
        {
            this.MouseDoubleClick += new MouseButtonEventHandler(TextBoxEx_MouseDoubleClick);
        }

        void TextBoxEx_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            //Select all text if the TextBox has double clicked.
            SelectAll();
        }
    }
}
