/*
 * Loads more cloud material when the user wheels down at the end of a list. A ListBox bound to a
 * SourceCloudFileDlc gets a PreviewMouseWheel handler on load. The handler finds and caches the
 * ScrollViewer in the list's visual tree and checks whether it is at the bottom. If so, it runs
 * LoadCloudMaterial on a background task with a new EventLoopScheduler. A list with no
 * ScrollViewer counts as at the bottom.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interactivity;
using System.Windows.Media;

namespace Zenvitor.VideoEditor.Globals
{
    public class ListBoxPageBahavior : Behavior<ListBox>
    {
        /// <summary>
        /// Set on the first wheel event that finds a ScrollViewer, so later events skip the tree
        /// search.
        /// </summary>
        ScrollViewer scrollViewer;
        Model.SourceCloudFileDlc cloudFileDlc;

        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.Loaded += AssociatedObject_Loaded;

        }

        void AssociatedObject_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is ListBox && (sender as ListBox).DataContext is Model.SourceCloudFileDlc)
            {
                cloudFileDlc = (sender as ListBox).DataContext as Model.SourceCloudFileDlc;
                (sender as ListBox).PreviewMouseWheel += Control_PreviewMouseWheel;
            }
        }


        void Control_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scroll = null;
            if (scrollViewer != null)
            {
                scroll = scrollViewer;
            }
            else
            {
                // The search is depth-first with a parent before its children, so First() is the
                // first ScrollViewer reached below the ListBox.
                var listScroll = GetChildObjects<ScrollViewer>(sender as ListBox, "");
                if (listScroll.Count > 0)
                {
                    scroll = listScroll.First();
                    scrollViewer = scroll;
                }
            }

            var IsVerticalBarAtButtom = false;
            if (scroll != null)
            {
                IsVerticalBarAtButtom = IsVerticalScrollBarAtButtom(scroll);
            }
            else
            {
                IsVerticalBarAtButtom = true;
            }
            // A negative Delta means the wheel turned toward the user, that is, scrolling down;
            // scrolling up never loads.
            if (e.Delta < 0 & IsVerticalBarAtButtom)
            {
                //向下滚动
                var loadEventLoopSchduler = new EventLoopScheduler();

                // The DataContext is read here on the UI thread, because WPF objects can't be
                // touched from the pool thread the task runs on.
                var thisCloudFileDlc = (sender as ListBox).DataContext as Model.SourceCloudFileDlc;
                Task.Factory.StartNew(() =>
                {
                    thisCloudFileDlc.LoadCloudMaterial(loadEventLoopSchduler);
                });
            }



        }

        void AssociatedObject_SelectionChanged(object sender, RoutedEventArgs e)
        {

        }


        protected override void OnDetaching()
        {
            base.OnDetaching();
            AssociatedObject.Loaded -= AssociatedObject_Loaded;
        }



        /// <summary>
        /// Bottom means scrolled to the end, unscrolled with content that fits, or a Disabled or
        /// Hidden vertical bar. Example: offset 300, viewport 200 and extent 500 give 300 + 200 ==
        /// 500, so the result is true; offset 0 with a viewport of 400 over an extent of 300 is
        /// also true.
        /// </summary>
        public bool IsVerticalScrollBarAtButtom(ScrollViewer s)
        {
            var Flag = false;
            double dVer = s.VerticalOffset;
            //垂直滚动量
            double dViewport = s.ViewportHeight;
            //可见内容的可见高度
            double dExtent = s.ExtentHeight;
            //垂直尺寸向量

            if (dVer != 0)
            {
                if (dVer + dViewport == dExtent)
                {
                    //滚动到底端了

                    Flag = true;
                }
                else
                {
                    Flag = false;
                    //中间状态

                }
            }
            else
            {
                //滚动条没有发生过任何操作
                if (dViewport >= dExtent)
                {
                    //视窗最大尺寸大于整体尺寸 即滚动条不可见
                    Flag = true;

                }
                else
                {
                    Flag = false;
                    //滚动条可滑动
                }

            }
            // This check overrides both cases above: with no usable vertical bar, the list counts
            // as at the bottom.
            if (s.VerticalScrollBarVisibility == ScrollBarVisibility.Disabled || s.VerticalScrollBarVisibility == ScrollBarVisibility.Hidden)
            {
                Flag = true;
            }

            return Flag;
        }

        /// <summary>
        /// Collects every visual descendant of type T, each parent before its children. Deeper
        /// levels are searched with an empty name, so the name filter limits only the direct
        /// children of obj; an empty name matches all.
        /// </summary>
        public List<T> GetChildObjects<T>(DependencyObject obj, string name) where T : FrameworkElement
        {
            DependencyObject child = null;
            List<T> childList = new List<T>();

            for (int i = 0; i <= VisualTreeHelper.GetChildrenCount(obj) - 1; i++)
            {
                child = VisualTreeHelper.GetChild(obj, i);

                if (child is T)
                {
                    if (((T)child).Name == name || string.IsNullOrEmpty(name))
                    {
                        childList.Add((T)child);
                    }
                }

                childList.AddRange(GetChildObjects<T>(child, ""));
            }

            return childList;
        }
    }
}
