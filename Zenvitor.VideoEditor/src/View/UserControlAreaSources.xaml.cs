/*
 * Code-behind for the source library panel that runs drag and drop between the library and the
 * timeline. The constructor hooks mouse handlers onto every ListBoxItem and ListBox, and it
 * subscribes to message-bus messages that open the side flyout editor. The drag state is static
 * and shared by all handlers: DragObject, DragTransitionItem, MoveMark and the press point. A
 * press records what was hit. A move past a small distance calls Dodrag, which picks items up
 * through TrackItemMoveController, runs the blocking DoDragDrop and puts the items down
 * afterwards. A release clears the state.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Track;
using System.Linq;
using System.Windows.Threading;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using Zenvitor.VideoEditor.ViewModel;
using Zenvitor.VideoEditor.Controls;
using System.Collections.Generic;
using Zenvitor.VideoEditor.Globals;
using ReactiveUI;

namespace Zenvitor.VideoEditor.View
{
    /// <summary>
    ///     UserControlAreaSources.xaml 的交互逻辑
    /// </summary>
    internal partial class UserControlAreaSources : UserControl
    {
        /// <summary>
        /// Press position relative to this control. The move handlers compare it with the current
        /// position to decide when a drag starts.
        /// </summary>
        private System.Windows.Point mdPoint;
        /// <summary>
        /// What a press picked up: a library description, or the description behind a pressed track
        /// item. Null means Dodrag drags the current timeline selection instead.
        /// </summary>
        private static object DragObject;
        public static TransitionItem DragTransitionItem;
        //0    init
        //1    拖拽移动TrackItem
        //2    拖拽移动TransitionItem
        public static int MoveMark = 0;

        public UserControlAreaSources()
        {
            InitializeComponent();

            #region listboxItem mouse event

            // Class handlers apply to every ListBoxItem and ListBox in the application, including
            // the timeline's track lists, not only those inside this control. Presses and releases
            // arrive from items, but moves arrive from the list itself, so Dodrag's sender is a
            // ListBox.
            EventManager.RegisterClassHandler(typeof (ListBoxItem), MouseLeftButtonDownEvent,
                new MouseButtonEventHandler(Li_MouseLeftButtonDown));
            EventManager.RegisterClassHandler(typeof (ListBox), MouseMoveEvent, new MouseEventHandler(Li_MouseMove));
            EventManager.RegisterClassHandler(typeof (ListBoxItem), MouseLeftButtonUpEvent,
                new MouseButtonEventHandler(Li_MouseUp));

            #endregion

            // The single flyout container is shown in this control's host, and the subscriptions
            // below fill it.
            FlayoutHost.Content = FlyoutContainer.Instance;
            // The operating view model names what the side panel edits: the item (a text item edits its
            // text), its green screen, its colour, its crop or its mosaic.
            ReactiveUI.MessageBus.Current.Listen<TrackItem>("EditOnTrack").Where(item => item != null).ObserveOn(this).Subscribe(item =>
                FlyoutContainer.Show(item is TextItem && !(item is SubtitleItem) ? item.DescriptionBase.Value : item, !(item is TextItem), item, true, item is TextItem));
            // OfType<MediaItem> drops both null messages and items that are not media items.
            ReactiveUI.MessageBus.Current.Listen<TrackItem>("GreenCurtain").OfType<MediaItem>().ObserveOn(this).Subscribe(item => FlyoutContainer.Show(item.GreenCurtainItem, false, item));
            // ObserveOn(this) delivers these messages on this control's dispatcher, so the flyout
            // is updated on the UI thread.
            ReactiveUI.MessageBus.Current.Listen<MediaExtensionItem>("AdjustColor").Where(item => item != null).ObserveOn(this).Subscribe(item => FlyoutContainer.Show(item, true, item));
            ReactiveUI.MessageBus.Current.Listen<Crop>("CropOnTrack").Where(crop => crop != null).ObserveOn(this).Subscribe(crop => FlyoutContainer.Show(crop));
            ReactiveUI.MessageBus.Current.Listen<Mosaic>("MosaicOnTrack").Where(mosaic => mosaic != null).ObserveOn(this).Subscribe(mosaic => FlyoutContainer.Show(mosaic));

            // Scrolls the first descendant ListBoxEx named "listbox" to the file. If there is no
            // such list, nothing happens.
            ReactiveUI.MessageBus.Current.Listen<DescriptionFile>("LocateSources").Where(file => file != null).ObserveOn(this).Subscribe(file =>
            {
                this.FindVisualDescendantsByType<ListBoxEx>().FirstOrDefault(listbox => string.Equals(listbox.Name, "listbox", StringComparison.Ordinal))
                             ?.ScrollIntoView(file);
            });

            // Runs when a track move finishes. A timeline renewal is requested when asked for. The
            // pointer then jumps to the last unit of the selected item that starts furthest right,
            // for example TrackLeft 200 and TrackWidth 50 gives 249.
            TrackItemMoveController.CompleteWorking = (positionJump, renewTimeline) =>
            {
                if (renewTimeline)
                {
                    ReactiveUI.MessageBus.Current.SendMessage(new InitSourceParam("TrackItemMoveController Complete Working"), "InitSource"); //发送 renew消息
                }
                if (positionJump && TrackItem.SelectedItems != null && TrackItem.SelectedItems.Count > 0)
                {
                    var rightMostItem = TrackItem.SelectedItems?.OrderBy(item => item.TrackLeft.Value)?.Last();
                    if (rightMostItem != null)
                    {
                        ReactiveUI.MessageBus.Current.SendMessage(rightMostItem.TrackLeft.Value + rightMostItem.TrackWidth.Value - 1, "LocateTrackPointer");
                    }
                }
            };
        }

        /// <summary>
        /// MoveMark is reset here only from 2. A track move mark of 1 stays until the next press
        /// sets it to 0.
        /// </summary>
        private void Li_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (MoveMark == 2)
            {
                MoveMark = 0;
            }
            DragTransitionItem = null;
            DragObject = null;

            (sender as ListBoxItem).ReleaseMouseCapture();
        }

        private void Li_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Every press starts from "no move". The branches below raise the mark for transitions
            // (2) and track items (1).
            MoveMark = 0;
            if ((sender as FrameworkElement).DataContext is DescriptionBase) //描述模型不为空   --->侧边栏素材被点击时。。。
            {
                if ((sender as FrameworkElement).DataContext is DescriptionText)  //侧边栏，字幕模型
                {
                    var model = (sender as FrameworkElement).DataContext as DescriptionText;
                    // A text that can still be downloaded, or has no download state yet, starts
                    // its download on press. The handler then returns, so no drag state is
                    // recorded for it.
                    if (model.CanDownload || model.State == DlcState.None)
                    {
                        model.DownloadCommand.Execute(null).Subscribe();
                        return;
                    }
                }

                if ((sender as FrameworkElement).DataContext is DescriptionTrans)  //侧边栏，转场模型
                {
                    // The transition item is built outside the undo history, so creating it for a
                    // drag is not an undoable step. MovingTrackWidth starts equal to the real
                    // width.
                    App.ActionManager.RunWithOutUndo(() => {
                        DragTransitionItem = TrackItem.CreateTrackItem((DescriptionTrans) (sender as FrameworkElement).DataContext) as TransitionItem;
                        if (DragTransitionItem != null)
                        {
                            DragTransitionItem.MovingTrackWidth = DragTransitionItem.TrackWidth.Value;
                        }
                        MoveMark = 2;
                    });
                }
                else
                {
                    MoveMark = 0;
                }

                mdPoint = Mouse.GetPosition(this);

                // The cast is valid because this handler is registered only for ListBoxItem.
                DragObject = (sender as ListBoxItem).DataContext;
                (sender as ListBoxItem).CaptureMouse();
            }
            else if ((sender as FrameworkElement).DataContext is TrackItem)   //轨道被点击时...
            {
                mdPoint = Mouse.GetPosition(this);

                // A pressed track item drags its description, and the mark becomes 1, which Dodrag
                // reads as "move the timeline selection".
                DragObject = ((sender as ListBoxItem).DataContext as TrackItem).DescriptionBase.Value;
                (sender as ListBoxItem).CaptureMouse();

                MoveMark = 1;
            }
            // A zoom item is also a TrackItem, so the branch above has already set it up. Marking
            // the press handled stops it from bubbling to the class handler of any enclosing
            // ListBoxItem, which would replace this drag state.
            if ((sender as FrameworkElement).DataContext is ZoomTrackItem)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Called under RunWithOutUndo from the move handlers. The branch taken depends on
        /// DragObject and MoveMark: no press object, a library or track description, or a
        /// transition.
        /// </summary>
        private void Dodrag(object sender, MouseEventArgs e)
        {

            if (DragObject == null)  //进行拖动拖放动作
            {
                // Transitions take priority over zoom items. All selected transitions are picked
                // up, but only the first becomes DragTransitionItem.
                if (TrackItem.SelectedItems.OfType<TransitionItem>().Count() > 0)  //转场拖拽操作
                {
                    var transitionItems = new List<TrackItem>();
                    transitionItems.AddRange(TrackItem.SelectedItems.OfType<TransitionItem>());

                    DragTransitionItem = transitionItems.OfType<TransitionItem>().FirstOrDefault();

                    var owner = (sender as ListBox)?.DataContext as ITrack;
                    TrackItemMoveController.PickUpTrackItems(owner, transitionItems, e.GetPosition(sender as ListBox));

                    DataObject dragData = new DataObject();
                    // The payload is a placeholder. The picked-up items travel through
                    // TrackItemMoveController rather than through the data object.
                    dragData.SetData("args", "");

                    //进行DargDrop
                    DragDrop.DoDragDrop(sender as FrameworkElement, dragData, DragDropEffects.Copy);
                    // DoDragDrop blocks until the drop ends, so the items are put down only after
                    // the drag finishes.
                    TrackItemMoveController.PutDownTrackItems(false, true);
                }
                else if (TrackItem.SelectedItems.OfType<ZoomTrackItem>().Count() > 0)  //Zoom 拖拽操作
                {
                    var zoomTrackItems = new List<TrackItem>();
                    zoomTrackItems.AddRange(TrackItem.SelectedItems.OfType<ZoomTrackItem>());

                    var owner = (sender as ListBox)?.DataContext as ITrack;
                    // Zoom items are dragged only inside a list that belongs to a TrackItem.
                    if (owner is TrackItem)
                    {
                        TrackItemMoveController.PickUpTrackItems(owner, zoomTrackItems, e.GetPosition(sender as ListBox));

                        DataObject dragData = new DataObject();
                        dragData.SetData("args", "");

                        //进行DargDrop
                        DragDrop.DoDragDrop(sender as FrameworkElement, dragData, DragDropEffects.Copy);
                        TrackItemMoveController.PutDownTrackItems(false, true);
                    }
                }
            }
            if (DragObject is DescriptionBase)
            {
                // Lists bound to a TrackDesign never start a description drag. Senders that are
                // not lists, such as the transition parts handled by
                // TrackMove_MouseLeftButtonDown, pass this check.
                if (!(sender is ListBox) || !((sender as ListBox).DataContext is TrackDesign))
                {
                    if ((DragObject as DescriptionFileBase)?.IsValid == false) //视频、图片、媒体库素材  IsValid==false无效素材，如已添加至轨道
                    {
                        return;
                    }

                    DataObject dragData = new DataObject();
                    var descbaselist = new List<DescriptionBase>();
                    
                    // SourceFile lists are enumerated through the list being dragged from (the local
                    // files or a sub-list), other sources through Items.
                    dynamic source = (this.DataContext as SourceCategoryViewModel).Current.Value;
                    if (source is SourceFile)
                    {
                        // The list being dragged from is preferred. The SourceFile's View is used
                        // when the sender is not a list or has no ItemsSource.
                        source = (sender as ListBox)?.ItemsSource ?? (source as SourceFile).View;
                    }
                    else
                    {
                        source = source.Items;
                    }
                    // A library drag collects every item in the source whose IsSelected is set. If
                    // none is selected, the pressed object alone is used, so dragging an
                    // unselected clip still works.
                    if (MoveMark == 0)
                    {
                        //描述模型List
                        foreach (DescriptionBase item in source)
                        {
                            if (item.IsSelected.Value)  //被选中的项目   媒体库中 IsSelected被设为true
                            {
                                descbaselist.Add((DescriptionBase)item.JsonToString().JsonFromString<object>());
                            }
                        }
                        if (descbaselist.Count == 0)  //视频、图片
                        {
                            descbaselist.Clear();
                            descbaselist.Add(DragObject.JsonToString().JsonFromString<DescriptionBase>());
                        }
                        OperatingViewModel.IsDraggingSubject.OnNext(descbaselist);  //执行拖拽项目事件  描述模型descbaselist
                        // This position is relative to this control, while the other branches pick
                        // up items at a position relative to the sender list.
                        TrackItemMoveController.CreateDropItemsAndPickUp(descbaselist, e.GetPosition(this));

                        dragData.SetData("args", descbaselist);
                    }
                    else if (MoveMark == 1)  //没有拖转场
                    {
                        var trackItemList = new List<TrackItem>();
                        // Example of what the rules below move: a clip plus a zoom item on a main
                        // track moves only the clip; two zoom items move both zooms; a clip plus a
                        // zoom inside a zoom list moves nothing.
                        foreach (var trackItem in TrackItem.SelectedItems)
                        {
                            trackItemList.Add(trackItem);
                            descbaselist.Add((trackItem as TrackItem).DescriptionBase.Value);
                        }

                        var owner = (sender as ListBox)?.DataContext as ITrack;  //轨道
                        //只选中了zoom片段 操作主体转变为zoom
                        if (TrackItem.SelectedItems.OfType<ZoomTrackItem>().Count() > 0 && TrackItem.SelectedItems.OfType<ZoomTrackItem>().Count() == TrackItem.SelectedItems.Count)
                        {
                            trackItemList.Clear();
                            trackItemList.AddRange(TrackItem.SelectedItems.OfType<ZoomTrackItem>());
                        }
                        else if (owner is TrackItem)
                        {
                            // A mixed selection inside a list owned by a TrackItem returns without
                            // starting any drag.
                            return;
                        }
                        //如果操作主体包括zoom片段 则将zoom片段剔除
                        else
                        {
                            trackItemList.RemoveAll(item => (item is ZoomTrackItem));
                        }
                        TrackItemMoveController.PickUpTrackItems(owner, trackItemList, e.GetPosition(sender as ListBox));
                        
                        OperatingViewModel.IsDraggingSubject.OnNext(descbaselist);  //执行拖拽项目事件

                        dragData.SetData("args", trackItemList);
                    }
                    else if (MoveMark == 2)  //拖转场
                    {
                        var owner = (sender as ListBox)?.DataContext as ITrack;
                        // With no transition item, the data object carries no "args" entry, but
                        // DoDragDrop still runs.
                        if (DragTransitionItem != null)
                        {
                            TrackItemMoveController.PickUpTrackItems(owner, new List<TrackItem> { DragTransitionItem }, e.GetPosition(sender as ListBox));
                            dragData.SetData("args", DragTransitionItem);
                        }
                    }

                    try
                    {
                        // Cleared before the blocking DoDragDrop, so a later move with the button
                        // still down does not restart this description drag.
                        DragObject = null;
                        DragDrop.DoDragDrop(sender as FrameworkElement, dragData, DragDropEffects.Copy);
                    }
                    finally
                    {
                        // The finally block puts picked-up items down and tells subscribers the
                        // drag has ended with a null, even if the drop throws.
                        TrackItemMoveController.PutDownTrackItems(false, true);
                        OperatingViewModel.IsDraggingSubject.OnNext(null);
                        GlobalVariable.StrikeTip(GlobalVariable.LimitType);
                        GlobalVariable.StrikeVipTip();
                    }
                }
            }
        }

        #region 鼠标拖拽
        private void Li_MouseMove(object sender, MouseEventArgs e)
        {
            //左键被按下 执行拖动 拖放
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                System.Windows.Point mvPoint = Mouse.GetPosition(this);
                // Only list senders are handled here, since this handler is registered on ListBox
                // alone.
                if (sender is ListBox)
                {
                    if ((sender as ListBox).SelectedItems.Count > 0 || TrackItem.SelectedItems.Count > 0)  //侧边栏被选中 是Media库选中
                    {
                        // Lists bound to a SubtitleItem never start a drag.
                        if ((sender as ListBox).DataContext is SubtitleItem)
                        {
                            return;
                        }
                        // The Manhattan distance must exceed 6 pixels. For example, 4 right and 3
                        // down gives 7, which starts the drag; 3 and 3 gives 6, which does not.
                        if (Math.Abs(mvPoint.X - mdPoint.X) + Math.Abs(mvPoint.Y - mdPoint.Y) > 6)  //拖动过程中，鼠标移动会持续执行此事件
                        {
                            App.ActionManager.RunWithOutUndo(() => Dodrag(sender, e));
                        }
                    }
                }
            }
        }

        #endregion

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        /// <summary>
        /// Hands each drag event to the SourceFile property of the same name, which checks the
        /// files and imports them on the drop.
        /// </summary>
        private void Library_FileDrag(object sender, DragEventArgs e)
        {
            // Without a SourceCategoryViewModel or its File, drag events are ignored.
            var file = (DataContext as SourceCategoryViewModel)?.File;
            if (file == null) return;
            // Any event other than the three preview events, such as Drop, goes to file.Drop.
            var target = e.RoutedEvent == PreviewDragEnterEvent ? file.PreviewDragEnter
                : e.RoutedEvent == PreviewDragOverEvent ? file.PreviewDragOver
                : e.RoutedEvent == PreviewDropEvent ? file.PreviewDrop : file.Drop;
            target.Value = e;
        }

        /// <summary>
        /// A click in the library clears the timeline selection; one on a list's empty area also
        /// clears that list's selection and plays the timeline again.
        /// </summary>
        private void Library_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            ((ICommand)(DataContext as SourceCategoryViewModel)?.PreviewMouseDownCommand)?.Execute(e);
        }

        /// <summary>
        /// Fills MenuManager.MenusEdit, the library's context menu: a local file's own menu, or the
        /// menu of the selected item or of the list.
        /// </summary>
        private void Library_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // The general menu command runs first. The local-file command runs after it only when
            // the element under the mouse is bound to a DescriptionFile.
            var viewModel = DataContext as SourceCategoryViewModel;
            ((ICommand)viewModel?.ContextMenuOpeningCommand)?.Execute(e);
            if ((e.OriginalSource as FrameworkElement)?.DataContext is DescriptionFile file)
            {
                ((ICommand)viewModel?.ContextLocalFileMenuOpeningCommand)?.Execute(file);
            }
        }

        /// <summary>
        /// A press on a transition already on the timeline sets the same shared state as a press on
        /// a library transition, with MoveMark 2, so Dodrag moves this existing item instead of
        /// creating one.
        /// </summary>
        private void TrackMove_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if ((sender as FrameworkElement).DataContext is TransitionItem)
            {
                // Only the transition's left part or whole part starts a move.
                if ((sender as FrameworkElement).Name == "LeftPartTransition" || (sender as FrameworkElement).Name == "PartTransition")
                {
                    mdPoint = Mouse.GetPosition(this);
                    var model = (DescriptionTrans)((sender as FrameworkElement).DataContext as TrackItem).DescriptionBase.Value;
                    DragTransitionItem = (sender as FrameworkElement).DataContext as TransitionItem;
                    DragTransitionItem.MovingTrackWidth = DragTransitionItem.TrackWidth.Value;

                    DragObject = model;
                    (sender as FrameworkElement).CaptureMouse();
                    MoveMark = 2;
                }
            }
        }

        /// <summary>
        /// The same drag start as Li_MouseMove, but with a 10-pixel threshold, for example 6 right
        /// and 5 down.
        /// </summary>
        private void TrackMove_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                System.Windows.Point mvPoint = Mouse.GetPosition(this);

                if (Math.Abs(mvPoint.X - mdPoint.X) + Math.Abs(mvPoint.Y - mdPoint.Y) > 10)
                {
                    App.ActionManager.RunWithOutUndo(() => Dodrag(sender, e));
                }
            }
        }

        private void TrackMove_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Acts only while a transition press is pending. Once Dodrag has cleared DragObject,
            // this handler does nothing.
            if (DragObject is DescriptionTrans)
            {
                if (MoveMark == 2)
                {
                    MoveMark = 0;
                }

                DragTransitionItem = null;
                DragObject = null;

                (sender as FrameworkElement).ReleaseMouseCapture();
            }
        }
    }
}
