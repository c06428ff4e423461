/*
 * Backs a fixed dialog window that a button click closes and that the user can drag by holding the
 * left button over a border.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Zenvitor.VideoEditor.View
{
    /// <summary>
    /// LimitedDialog.xaml 的交互逻辑
    /// </summary>
    public partial class LimitedDialog : Window
    {
        public LimitedDialog()
        {
            InitializeComponent();
        }

        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Border_MouseMove(object sender, MouseEventArgs e)
        {
            // MouseMove also fires with no button held, and DragMove is only valid during a
            // left-button press, hence the check.
            if (e.LeftButton == MouseButtonState.Pressed)
                this.DragMove();
        }

    }
}
