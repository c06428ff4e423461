/*
 * Stops Space, Left and Right from reaching ScrollViewer's key handling, so these keys never
 * scroll it; every other key goes to the base.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace Zenvitor.VideoEditor.Controls.Common
{
    class ScrollViewerEx: ScrollViewer
    {
        protected override void OnKeyDown(KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Space:
                case Key.Left:
                case Key.Right:
                    //捕获这几个按键的消息,解决滑动按钮左右跳动的问题
                    break;
                default:
                    base.OnKeyDown(e);
                    break;
            }
          
        }
    }
}
