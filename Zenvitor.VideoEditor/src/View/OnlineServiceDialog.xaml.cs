/*
 * Backs a dialog window that closes when its button is clicked and moves with the mouse while the
 * left button is held over its border.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Zenvitor.VideoEditor.View
{
    /// <summary>
    /// OnlineServiceDialog.xaml 的交互逻辑
    /// </summary>
    public partial class OnlineServiceDialog : Window
    {
        public OnlineServiceDialog()
        {
            InitializeComponent();
        }

        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Border_MouseMove(object sender, MouseEventArgs e)
        {
            // DragMove may only be called while the left button is down, so moves without a press
            // are ignored.
            if (e.LeftButton == MouseButtonState.Pressed)
                this.DragMove();
        }
    }
}
