/*
 * Models the main video track of the timeline: it lays video items out back to back, keeps the
 * transition items between neighbouring items consistent, and turns the track into export
 * contexts. Layout packs the static items left to right from zero. Then, inside a block the undo
 * manager does not record, it walks the items in time order to drop orphaned half transitions and
 * to clamp each transition's length to the items it touches. Split and SplitAndHolding record
 * Begin/End layout actions around their changes, and dropping a transition calls Layout.
 * ToTimeLine rebuilds VideoContexts and TextVideoContexts on each call, adds filler clips at the
 * start, at the end and up to the output duration, and writes them into the given TimeLine.
 */
using Zenvitor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Adorners;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Undo;
using Zenvitor.VideoEditor.View;
using Zenvitor.VideoEditor.ViewModel;
using GuiLabs.Undo;
using Newtonsoft.Json;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Reactive.Bindings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;

namespace Zenvitor.VideoEditor.Model.Track
{
    class VideoTrack : Track<VideoTrackBaseItem>
    {
        /// <summary>
        /// When false, Layout, Layout1 and VideoItemLayout return at once without moving anything;
        /// it is not serialized.
        /// </summary>
        [JsonIgnore]
        public bool CanLayout { get; set; } = true;
        /// <summary>
        /// Executing this with an item copies that item's SpeedProperty into its Speed value,
        /// through the subscription set up in the constructor.
        /// </summary>
        [JsonIgnore]
        public ReactiveCommand<VideoTrackBaseItem> UpDateSpeed { get; } = new ReactiveCommand<VideoTrackBaseItem>();

        public VideoTrack() : base()
        {
            UpDateSpeed.Subscribe((item) =>
            {
                item.Speed.Value = item.SpeedProperty;
            });
            // Lays out whatever items the base constructor left in place; CanLayout is true by
            // default, so this runs.
            Layout();
            // On each change of IsMuted, the new value is pushed to the AudioInfo of the
            // VideoItems in the track at that moment; the subscription ends when Canceller.Token
            // is cancelled.
            this.WhenAnyValue(track => track.IsMuted).DistinctUntilChanged().Subscribe((value) =>
            {
                Items.OfType<VideoItem>().ForEach((item) =>
                {
                    item.AudioInfo.IsMuted = value;
                });
            }, Canceller.Token);
            // If either the mute or the lock flag is set, the transition area marks the video
            // track as forbidden; nothing happens while that area's Trans is null.
            this.WhenAnyValue(track => track.IsMuted,track=>track.IsLocked).DistinctUntilChanged().Subscribe((o)=> {
                if (ViewModelLocator.Instance.AreaSource.Trans != null)
                    ViewModelLocator.Instance.AreaSource.Trans.IsVideoTrackForbidden.Value = (o.Item1 || o.Item2);
            });
        }

        public override TrackType Type
        {
            get { return TrackType.Video; }
        }
     
        /// <summary>
        /// InitObservers disposes the previous watcher each time this property is replaced.
        /// </summary>
        [JsonIgnore]
        [Reactive]
        IDisposable TransitionItemsWatcher { get; set; }

        /// <summary>
        /// Null until the first ToTimeLine call, which then clears and refills it on every call.
        /// </summary>
        [JsonIgnore]
        public List<Helper.VideoContext> VideoContexts;
        /// <summary>
        /// Filled by ToTimeLine with the text contexts of the VideoTextItems in the track.
        /// </summary>
        [JsonIgnore]
        public List<SubVideoContext> TextVideoContexts;

        /// <summary>
        /// 分割产生的记录
        /// </summary>
        [JsonIgnore]
        public static SplitMark SplitMark { get; set; }
        /// <summary>
        /// Packs the static items like Layout, then sizes each transition from the pair of items on
        /// either side of it, without the half-transition handling or the undo suppression that
        /// Layout uses.
        /// </summary>
        public void Layout1()
        {
            if (!CanLayout)
                return;
            // The offset collects the widths so items sit with no gaps from zero: widths 30 and 50
            // give lefts 0 and 30, and the offset ends at 80. DragingTrackleft is set to match so
            // that drag maths starts from the packed position.
            var offset = 0d;
            StaticTrackItems.OfType<VideoTrackBaseItem>().OrderBy(p=>p.TrackLeft.Value).ToList().ForEach(trackitem =>
            {
                trackitem.TrackLeft.Value = offset;
                trackitem.DragingTrackleft = offset;
                offset += trackitem.TrackWidth.Value;
            });
            VideoTrackBaseItem preitem = null;
            Items.OfType<VideoTrackBaseItem>().OrderBy(b=>b.TrackLeft.Value).ForEach(trackitem =>
            {
                if (preitem != null && preitem.TransitionItem != null)
                {
                    // Maximum width is the larger of 10 frames' worth and the shorter neighbour:
                    // at 25 fps with widths 100 and 40 it is max(250, 40) = 250. The duration is
                    // then clamped to the right item, and both items get MinTrackWidth = min(4,
                    // transition width).
                    preitem.TransitionItem.MaxTrackWidth.Value = Convert.ToInt64(Math.Max(10 * Convert.ToDouble(TrackBasedObject.FrameRate.Value), Math.Min(preitem.TrackWidth.Value, trackitem.TrackWidth.Value)));
                    double dTrackwidth = Math.Min(preitem.TransitionItem.TrackWidth.Value, trackitem.TrackWidth.Value);
                    preitem.TransitionItem.SetDuration(dTrackwidth);
                    preitem.MinTrackWidth = trackitem.MinTrackWidth = Math.Min(4, preitem.TransitionItem.TrackWidth.Value);
                }
                preitem = trackitem;
            });
            if (preitem != null && preitem.TransitionItem != null)
            {
                preitem.TransitionItem.SetDuration(Math.Min(preitem.TransitionItem.TrackWidth.Value, preitem.TrackWidth.Value));
                preitem.TransitionItem.MaxTrackWidth.Value = Convert.ToInt64(preitem.TrackWidth.Value);
            }

        }
        /// <summary>
        /// Packs the items, then makes the transitions agree with the new order: it removes half
        /// transitions that lost a neighbour and clamps the length of every transition that
        /// remains.
        /// </summary>
        public override void Layout()
        {
            if (!CanLayout)
                return;
            var offset = 0d;
            // While an item move is in progress the items keep their current positions; the
            // transition pass below still runs.
            if(!TrackItemMoveController.IsWorking)
            StaticTrackItems.OfType<VideoTrackBaseItem>().OrderBy(p=>p.TrackLeft.Value).ToList().ForEach(trackitem =>
            {
                trackitem.TrackLeft.Value = offset;
                trackitem.DragingTrackleft = offset;
                offset += trackitem.TrackWidth.Value;
            });

            // Transition fix-ups made here are not recorded as undo steps.
            App.ActionManager.RunWithOutUndo(() => //for document stack panel
            {
                VideoTrackBaseItem preitem = null;
                // preitem trails one item behind in TrackLeft order. Its RecordTransitionItem is
                // cleared on each step and is set again only in the branch further down.
                Items.OfType<VideoTrackBaseItem>().OrderBy(b=>b.TrackLeft.Value).ForEach(trackitem =>
                {
                    #region 视频过渡重新处理
                    if (preitem != null)
                    {
                        preitem.RecordTransitionItem = null;
                        if (preitem.TransitionItem != null)
                        {
                            // A half transition on the left item stays only if its LeftHost is the
                            // current item. If LeftHost is some other item, both that item's link
                            // and preitem's link are cleared. If LeftHost is null, nothing
                            // changes.
                            if (preitem.TransitionItem.IsHalf)//(半个过渡
                            {
                                if (preitem.TransitionItem.LeftHost != trackitem)
                                {
                                    if (preitem.TransitionItem.LeftHost != null)
                                    {
                                        preitem.TransitionItem.LeftHost.LeftTransitionItem = null;
                                        preitem.TransitionItem = null;
                                    }
                                }
                                else//两个视频都存在
                                {
                                    // Example: a transition of 60 between items of widths 20 and
                                    // 50 becomes min(60, min(40, 100)) = 40.
                                    double mintrackwidth = Math.Min(preitem.TransitionItem.TrackWidth.Value, Math.Min(preitem.TrackWidth.Value * 2, trackitem.TrackWidth.Value * 2));
                                    preitem.TransitionItem.SetTranDurantion(mintrackwidth);
                                }
                            }
                            else
                            {
                                // For a full transition, the current item's left link is cleared,
                                // and the transition is clamped to the width of the item that
                                // hosts it.
                                if (trackitem.LeftTransitionItem != null)
                                    trackitem.LeftTransitionItem = null;//这里删掉了，combine播放的时候就有问题
                                double mintrackwidth = Math.Min(preitem.TransitionItem.TrackWidth.Value, preitem.TrackWidth.Value);//拖拽过渡.时候删除项目会有bug
                                preitem.TransitionItem.SetTranDurantion(mintrackwidth);
                            }
                        }
                        else
                        {
                            // The previous item has no transition of its own. A half left
                            // transition on the current item is dropped together with its host's
                            // link. A full one is clamped to the current item's width and recorded
                            // on the previous item.
                            if (trackitem.LeftTransitionItem != null)
                            {
                                if (trackitem.LeftTransitionItem.IsHalf)//过渡时间只有一般,那么也删除掉
                                {
                                    if (trackitem.LeftTransitionItem.Host != null)
                                        trackitem.LeftTransitionItem.Host.TransitionItem = null;
                                    trackitem.LeftTransitionItem = null;
                                }
                                else
                                {
                                    //工具栏添加的后一个跟前一个没有过渡,又有前面的过渡(...)需要把过渡作为记录
                                    preitem.RecordTransitionItem = trackitem.LeftTransitionItem;
                                    double mintrackwidth = Math.Min(trackitem.LeftTransitionItem.TrackWidth.Value, trackitem.TrackWidth.Value);
                                    trackitem.LeftTransitionItem.SetTranDurantion(mintrackwidth);
                                }
                            }
                        }
                    }
                    else//这时是第一个item
                    {
                        // The first item has no left neighbour, so a half left transition cannot
                        // stand and is removed. A full one is clamped to the item's width.
                        if (trackitem.LeftTransitionItem != null)
                        {
                            if (trackitem.LeftTransitionItem.IsHalf)//过渡时间只有一般,那么也删除掉
                            {
                                if (trackitem.LeftTransitionItem.Host != null)
                                    trackitem.LeftTransitionItem.Host.TransitionItem = null;
                                trackitem.LeftTransitionItem = null;
                            }
                            else
                            {
                                double mintrackwidth = Math.Min(trackitem.LeftTransitionItem.TrackWidth.Value, trackitem.TrackWidth.Value);
                                trackitem.LeftTransitionItem.SetTranDurantion(mintrackwidth);
                            }
                        }
                    }

                    preitem = trackitem;
                    #endregion
                });

                //最后一个item的过渡item截掉
                if (preitem != null && preitem.TransitionItem != null)
                {
                    // The last item has no right neighbour, so its half transition is dropped and
                    // a full one is clamped to its own width.
                    preitem.RecordTransitionItem = null;
                    if (preitem.TransitionItem.IsHalf == true)
                        preitem.TransitionItem = null;
                    else
                    {
                        double mintrackWidth = Math.Min(preitem.TransitionItem.TrackWidth.Value, preitem.TrackWidth.Value);
                        preitem.TransitionItem.SetTranDurantion(mintrackWidth);
                    }
                }
            });
        }
        /// <summary>
        /// Runs only the packing step: it has no transition handling and does not check whether an
        /// item move is in progress.
        /// </summary>
        public void VideoItemLayout()
        {
            if (!CanLayout)
                return;
            var offset = 0d;
            StaticTrackItems.OfType<VideoTrackBaseItem>().OrderBy(p=>p.TrackLeft.Value).ToList().ForEach(trackitem =>
            {
                trackitem.TrackLeft.Value = offset;
                trackitem.DragingTrackleft = offset;
                offset += trackitem.TrackWidth.Value;
            });
        }
        /// <summary>
        /// A transition belongs here when its Host, or failing that its LeftHost, is in Items; one
        /// with neither falls through to the base check. A zoom item is judged by its HostItem.
        /// </summary>
        public override bool HasChild(TrackItem item)
        {
            if (item is TransitionItem)
            {
                if ((item as TransitionItem).Host != null)
                {
                    return Items.Contains((item as TransitionItem).Host);
                }
                else if ((item as TransitionItem).LeftHost != null)
                {
                    return Items.Contains((item as TransitionItem).LeftHost);
                }
            }
            else if(item is ZoomTrackItem)
            {
                return base.HasChild((item as ZoomTrackItem).HostItem);
            }
            return base.HasChild(item);

        }
        /// <summary>
        /// A zoom item is first adjusted through its host item, and a false result from the host
        /// stops everything. A transition takes only the new width; any other item, zoom items
        /// included, takes both width and left.
        /// </summary>
        public override bool AdjustTrackItem(TrackItem trackItem, double trackleft, double trackwidth)
        {
            if(trackItem is ZoomTrackItem)
            {
                if (!(trackItem as ZoomTrackItem).HostItem.AdjustTrackItem(trackItem, trackleft, trackwidth))
                    return false;
            }
            if (trackItem is TransitionItem)
            {
                (trackItem as TransitionItem).SetTranDurantion(trackwidth);
            }
            else
            {
                trackItem.SetDuration(trackwidth, trackleft);
            }
            return true;
        }

        /// <summary>
        /// Split the specified progress.
        /// 视频轨道开始被frameimage视频穿插，需要加if判断
        /// </summary>
        /// <param name="progress">Progress.</param>
        public override TrackItem SplitAndHolding(double progress)
        {
            // The Begin and End layout actions bracket the split's recorded actions in the undo
            // history.
            var layout = new BeginLayoutAction() { VideoTrack = this };
            App.ActionManager.RecordAction(layout);

            // Only a selected item that strictly contains progress is split. For an item at 100
            // with width 50, progress 120 splits it, while 100 or 150 finds nothing.
            TrackItem splitmediaitem = Items.Where(item => item.IsSelected.Value).FirstOrDefault(item => item.TrackLeft.Value < (progress) && item.TrackLeft.Value + item.TrackWidth.Value > (progress));
            TrackItem[] otheritems = (Items.Where(item => item.TrackLeft.Value > progress).ToArray());
            var newSplitItems = splitmediaitem?.SplitAndHolding(progress, null);

            if (newSplitItems != null && newSplitItems.Length != 0)
            {
                // Items starting after progress are moved 2 units right, and this happens only
                // when the split produced new pieces.
                otheritems.ForEach(item => { item.TrackLeft.Value += 2; });

                // Adding the pieces through an AddItemAction means undo removes them again with
                // RemoveRange.
                var addtracknitemsaction = new AddItemAction<List<TrackItem>>(AddRange, RemoveRange, newSplitItems.ToList());
                App.ActionManager.RecordAction(addtracknitemsaction);

                TrackItem.SelectThisCommand.Execute(newSplitItems.FirstOrDefault()).Subscribe();
            }
            if (splitmediaitem!=null)
            {
                // The transition on the item before progress is clamped to the split item's
                // current width.
                var preitem = PreItem(progress);
                var transItem = preitem?.TransitionItem;
                if (transItem != null)
                    transItem.SetDuration(Math.Min(transItem.TrackWidth.Value, Convert.ToInt64(splitmediaitem.TrackWidth.Value)));
            }

            var layoutend = new EndLayoutAction() { VideoTrack = this };
            App.ActionManager.RecordAction(layoutend);


            // Returns the item that was split, not the new pieces, or null when no selected item
            // covered progress.
            return splitmediaitem;
        }

        /// <summary>
        /// Split the specified progress.
        /// </summary>
        /// <param name="progress">Progress.</param>
        public override TrackItem Split(double progress)
        {
            // The base class does the split; this method then re-applies the transition length of
            // the item before progress and records the split point.
            var layout = new BeginLayoutAction() { VideoTrack = this };
            App.ActionManager.RecordAction(layout);

            // Taken before base.Split changes the item list.
            VideoTrackBaseItem preitem = PreItem(progress);
            var rightItem = base.Split(progress);
            if (preitem != null&&rightItem!=null&&preitem.TransitionItem!=null)
            {
                preitem.TransitionItem.SetTranDurantion(preitem.TransitionItem.TrackWidth.Value);
            }
            // SplitMark is static, so the latest split of a VideoItem on any video track replaces
            // the previous record.
            if (rightItem is VideoItem)
                SplitMark = new SplitMark() { LeftTrackItem = preitem, RightTrackItem = rightItem, PointPosition = progress };

            var layoutend = new EndLayoutAction() { VideoTrack = this };
            App.ActionManager.RecordAction(layoutend);
            return rightItem;
        }

        public override void InitObservers()
        {
            base.InitObservers();

            // Disposes the old TransitionItemsWatcher whenever a new one is assigned, until
            // Canceller.Token is cancelled.
            this.WhenAnyValue(item => item.TransitionItemsWatcher).DisposeWhenChanged(Canceller.Token);
        }

        /// <summary>
        /// Collects the selected transitions first: any selected TransitionItem, and a selected
        /// LeftTransitionItem only when it is not half. It then calls Delete on each item and
        /// removes the selected items and those transitions in one undoable action.
        /// </summary>
        public override void Delete()
        {
            var deleteTransitionItems = new List<TransitionItem>();
            Items.OfType<VideoTrackBaseItem>().ForEach(item =>
            {
                if (item.TransitionItem != null)//过渡item的删除判断
                {
                    if (item.TransitionItem?.IsSelected.Value == true)
                    {
                        deleteTransitionItems.Add(item.TransitionItem);
                    }
                }

                if (item.LeftTransitionItem != null)
                {
                    if (item.LeftTransitionItem?.IsSelected.Value == true && !item.LeftTransitionItem.IsHalf)
                    {
                        deleteTransitionItems.Add(item.LeftTransitionItem);
                    }
                }
            });
            // Delete is called on every video item, not only the selected ones; what each item
            // does is decided in its own class.
            Items.OfType<VideoTrackBaseItem>().ForEach(item => item.Delete());
            var temp = Items.Where(item => item.IsSelected.Value).ToList();
            deleteTransitionItems.ForEach(item => temp.Add(item));
            // Nothing is recorded when nothing is selected. Change notifications are held back
            // while the action is recorded, and an exception is logged instead of rethrown.
            if (temp.Count > 0)
                using (Items.SuppressChangeNotifications())
                    try
                    {
                        var removeItemsAction = new RemoveItemAction<List<TrackItem>>(AddRange, RemoveRange, temp);
                        App.ActionManager.RecordAction(removeItemsAction);
                    }
                    catch(Exception ex)
                    {
                        AnotarLogger.Error("Delect error :",ex);
                    }
        }
        private static log4net.ILog AnotarLogger = log4net.LogManager.GetLogger("Zenvitor.VideoEditor.Model.Track.VideoTrack");
        
        /// <summary>
        /// 是否有过渡item被选中
        /// </summary>
        /// <returns></returns>
        public bool HasSelectedChild()
        {
            // True when any item's outgoing transition is selected.
            return Items.Where(item => (item as VideoTrackBaseItem).TransitionItem?.IsSelected.Value == true).Count() > 0;
        }

        /// <summary>
        /// Moves the dragged items to a snap point and pushes the static items aside to make room
        /// for them.
        /// </summary>
        public void AdjustItemsRect(List<VideoTrackBaseItem> items, Point location)
        {
            if (items.IsNullOrEmpty())
                return;
            /*
             * 确定新的索引  location.X是新位置的左边
             * 在移动过程中无法确保location是否排在前面
             * 比如  a 长度10 位置0 ，  b 长度8 位置10 ，  此时拖动移动（原来b在a右侧）
             * 先拖动到a左侧  然后再拖动到a右侧 此时不能按照原来的方式迭代的
             * 否则 a长度10 位置  8 ，  b 长度8 位置0
             */
            var targetItem = StaticTrackItems.OfType<VideoTrackBaseItem>().Where(o => !o.IsDelete.Value).OrderByDescending(p => p.TrackLeft.Value).FirstOrDefault(o => Math.Round(o.DragingTrackleft + o.TrackWidth.Value / 2, MidpointRounding.AwayFromZero) < location.X);
            // The target is the right-most non-deleted static item whose midpoint
            // (DragingTrackleft + width/2, rounded) lies left of location.X. The dragged items go
            // right after it, or at 0 when there is none.
            if (targetItem == null)
            {
                location.X = 0;
            }
            else
                location.X = targetItem.DragingTrackleft + targetItem.TrackWidth.Value;

            items.OrderBy(item => item.TrackLeft.Value).Where(o => !o.IsDelete.Value).ForEach(trackitem =>
            {
                trackitem.TrackLeft.Value = location.X;
                location.X += trackitem.TrackWidth.Value;
            });


            double left = items.Min(item => item.TrackLeft.Value);
            double width = items.Sum(item => item.TrackWidth.Value);

            // Example: static a at 0 (width 10) and c at 10 (width 20), with one dragged item of
            // width 8 dropped at X = 18. c's midpoint 20 is not below 18, so a is the target and
            // the item goes to 10. a ends at 10, which is ≤ 10, so it stays, while c moves to 10 +
            // 8 = 18.
            StaticTrackItems.ForEach(item =>
            {
                if (((VideoTrackBaseItem)item).DragingTrackleft + item.TrackWidth.Value <= left)
                    item.TrackLeft.Value = ((VideoTrackBaseItem)item).DragingTrackleft;
                else
                    item.TrackLeft.Value = ((VideoTrackBaseItem)item).DragingTrackleft + width;
            });
            if (StaticTrackItems.Count() == 0)
                GlobalVariable.Instance.PointExecute = 1;
            if (GlobalVariable.Instance.PointExecute == 1)
                GlobalVariable.Instance.PointExecute = 2;
            if (GlobalVariable.Instance.PointExecute == 2)
                GlobalVariable.Instance.PointExecute = 0;
        }
        /// <summary>
        /// Adjusts the draging rectangle.
        /// </summary>
        /// <param name="location">Location.</param>
        public void AdjustDragingRect(Point location) => AdjustItemsRect(DragingTrackItems.OfType<VideoTrackBaseItem>().ToList(), location);
        

        /// <summary>
        /// A lone dragged transition gets its own adjustment against all track items; any other
        /// drag re-flows through AdjustDragingRect.
        /// </summary>
        public override void DragMove(Point position)
        {
            var targetItem = Items.Cast<ITrackDesigneable>().ToList();
            if (DragingTrackItems.Count == 1 && DragingTrackItems[0] is TransitionItem)
            {
                TrackMoveThumb.AdjustTransitionDragingRectOnVideoTrack(DragingTrackItems[0], Items.Cast<ITrackDesigneable>().ToList(), position);
            }
            else
                AdjustDragingRect(position);
        }
        /// <summary>
        /// A transition is attached to the first item whose span contains start, edges included,
        /// and capped at half that item's width: 40 on a host of width 60 becomes 30. When no item
        /// contains start, it is left unattached. Any other item is appended at the end of the
        /// track.
        /// </summary>
        public override void AddItemToTrack(TrackItem trackItem, double start = 0, double duration = 0)
        {
            if (trackItem is TransitionItem)
            {
                var hostitem = Items.OfType<VideoTrackBaseItem>().FirstOrDefault(item => item.TrackLeft.Value <= start && item.TrackLeft.Value + item.TrackWidth.Value >= start);
                if (hostitem != null)
                {
                    trackItem.SetDuration(Math.Min(trackItem.TrackWidth.Value, hostitem.TrackWidth.Value / 2), -1);
                    (trackItem as TransitionItem).Host = hostitem;
                    hostitem.TransitionItem = trackItem as TransitionItem;
                }
            }
            else
            {
                // Starts at the furthest right edge: items ending at 100 and 250 place the new
                // item at 250, or at 0 on an empty track.
                trackItem.TrackLeft.Value = Items.Count == 0 ? 0 : Items.Max(item => item.TrackLeft.Value + item.TrackWidth.Value);
                base.AddItemToTrack(trackItem, trackItem.TrackLeft.Value, trackItem.TrackWidth.Value);
                // Published after adding so that listeners on "LocateTrack" can bring the new item
                // into view.
                ReactiveUI.MessageBus.Current.SendMessage(new LocateTrackPara(this, trackItem), "LocateTrack");
            }
        }
        public override void Drop(Point getPosition)
        {
            if (DragingTrackItems.Count==0) return;
            // A dropped transition re-links itself to its Host and LeftHost, stores its behaviour
            // name, and then Layout clamps it to its new neighbours.
            if (DragingTrackItems.Count == 1 && DragingTrackItems[0] is TransitionItem)
            {
                var transItem = DragingTrackItems[0] as TransitionItem;
                if (transItem.Host != null)
                    transItem.Host.TransitionItem = transItem;
                if (transItem.LeftHost != null)
                    transItem.LeftHost.LeftTransitionItem = transItem;
                BehaviorHelper.UseMaterial.SetData("TransitionName", transItem.DescriptionBase.Value.GetBehaviorName());
                Layout();
            }
            else
            {
                // The span runs from the leftmost dragged item and is as wide as all dragged items
                // together.
                Rect rect = new Rect(new Point(DragingTrackItems.Min(item => item.TrackLeft.Value), 0), new Size(DragingTrackItems.Sum(item1 => item1.TrackWidth.Value), 0));
                var imageframes = DragingTrackItems.Where(dragingItem => dragingItem is Model.Track.FrameImageItem || dragingItem is Model.Track.ImageItem);
                List<TrackItem> convertDragingVideoItem = new List<TrackItem>();
                if (imageframes != null)
                    imageframes.ForEach(dragingItem =>
                    {
                        // Image and frame-image items are replaced by new items created for this
                        // track's type, with their data copied from the originals.
                        var item = TrackItem.CreateTrackItemDirect(this.Type, dragingItem.DescriptionBase.Value);
                        (item as MediaExtensionItem).CopyFrom(dragingItem as MediaExtensionItem);
                        convertDragingVideoItem.Add(item);
                    });
                if (convertDragingVideoItem.Count > 0)
                {
                    var otherDragingItems = DragingTrackItems.Where(dragingItem => !(dragingItem is Model.Track.FrameImageItem || dragingItem is Model.Track.ImageItem)).ToList();
                    // After the rebuild, the items that were not converted come first and the
                    // converted items follow them.
                    DragingTrackItems.Clear();
                    DragingTrackItems.AddRange(otherDragingItems);
                    DragingTrackItems.AddRange(convertDragingVideoItem);
                }
                // Items starting inside the span move right by its width: with a span of 100 to
                // 150, items at 100 and 140 move to 150 and 190, while one at 150 stays.
                Items.Where(trackitem => trackitem.TrackLeft.Value >= rect.X && trackitem.TrackLeft.Value < rect.X + rect.Width).ForEach((track2) =>
                {
                    track2.TrackLeft.Value += rect.Width;
                });
                base.Drop(getPosition);
            }
        }
        /// <summary>
        /// Clamps the position into the first selected video item's span, selects that item, and
        /// adds a description at the offset inside it. For an item at 100 with width 50, position
        /// 170 becomes 150, so the offset is 50. Nothing happens without a selection.
        /// </summary>
        public void AddZoom(double pointPosition)
        {
            var selectTrackItem = TrackItem.SelectedItems.OfType<VideoTrackBaseItem>().FirstOrDefault();
            if (selectTrackItem != null)
            {
                if (selectTrackItem.TrackLeft.Value > pointPosition)
                    pointPosition = selectTrackItem.TrackLeft.Value;
                if (pointPosition > selectTrackItem.TrackLeft.Value + selectTrackItem.TrackWidth.Value)
                    pointPosition = selectTrackItem.TrackLeft.Value + selectTrackItem.TrackWidth.Value;
                TrackItem.SelectThisCommand.Execute(selectTrackItem).Subscribe();
                // The new item returned by AddDescriptionToTrack becomes the item being edited.
                TrackItem.ToEditItem.Value = selectTrackItem.AddDescriptionToTrack(null, pointPosition - selectTrackItem.TrackLeft.Value, 0);
            }
        }

        public override TimeLine ToTimeLine(System.Windows.Size size, TimeLine timeLine,bool isTrackMuted =false,bool isOutput=false)
        {
            if (VideoContexts == null)
                VideoContexts = new List<Helper.VideoContext>();
            else VideoContexts.Clear();
            if (TextVideoContexts == null)
                TextVideoContexts = new List<SubVideoContext>();
            else TextVideoContexts.Clear();
            // A hidden track contributes no video items, but the timeline settings and filler
            // clips below are still applied.
            var videoitems = IsHidden ? new List<VideoTrackBaseItem>() : Items.OfType<VideoTrackBaseItem>().OrderBy(item => item.TrackLeft.Value).ToList();
            var videoItems2 = Items.OfType<VideoItem>().Where(item => item.HasAudio.Value).OrderBy(item => item.TrackLeft.Value).Distinct().ToList();
            // Sets up the output: frame rate 20 when the output frame rate is 0, and 1 channel
            // when the layout equals the literal checked here, otherwise 2.
            MediaLib.TimelineSet((int)OutputMedia.Current.Value.MediaEditor.Out_Convert_task.out_framerate ==0?20: (int)OutputMedia.Current.Value.MediaEditor.Out_Convert_task.out_framerate, (int)size.Width, (int)size.Height, OutputMedia.Current.Value.MediaEditor.Out_Convert_task.out_samplerate,
                  OutputMedia.Current.Value.MediaEditor.Out_Convert_task.out_channel_layout == "momo" ? 1 : 2, GlobalVariable.Instance.BackgroundColorLast,isOutput,GlobalVariable.Instance.BackgroundPicturePathLast);
            // When the first item has a left transition, a short filler clip is put in front of
            // it. The clip takes a copy of that transition with factor set to 0.
            if (videoitems.Count > 0 && videoitems[0].LeftTransitionItem != null)
            {
                Helper.VideoContext backgroundblack = new Helper.VideoContext()
                {
                    header = new Helper.MediaHeader()
                    {
                        path = "|000000",
                        start = 0,
                        end = 0.05f,
                        speed = 1
                    }
                };
                backgroundblack.transition = videoitems[0].LeftTransitionItem.GetTransition();
                backgroundblack.transition.factor = 0;
                VideoContexts.Add(backgroundblack);
            }
            // Each item builds its own VideoContext, which is appended in track order; text
            // contexts from VideoTextItems are gathered separately.
            videoitems.ForEach(item =>
            {
                item.ToTimeLine(size, timeLine,isTrackMuted);

                VideoContexts.Add(item.VideoContext);
                if (item is VideoTextItem)
                {
                    var textitem = item as VideoTextItem;
                    if (textitem.TextContexts.Length != 0)
                        TextVideoContexts = TextVideoContexts.Concat(textitem.TextContexts.ToList()).ToList();
                }
            });

            //最后一个是过渡片段需要加一个黑色片段
            if (videoitems.Count > 0 && videoitems.LastOrDefault().TransitionItem != null)
            {
                // A filler clip is added after the last item when that item has an outgoing
                // transition.
                Helper.VideoContext backgroundblackvideo1 = new Helper.VideoContext()
                {
                    header = new Helper.MediaHeader()
                    {
                        path = "|000000",
                        start = 0,
                        end = 0.06f,
                        speed = 1
                    }
                };
                VideoContexts.Add(backgroundblackvideo1);
            }


            // Track positions are in frames, because they are compared with duration × FrameRate.
            decimal videotimelen =0;
            if (videoitems.Count > 0)
            {
                videotimelen =Convert.ToDecimal( videoitems[videoitems.Count-1].TrackLeft.Value+videoitems[videoitems.Count-1].TrackWidth.Value);
            }
            // Example: a 10 s output at 25 fps gives 250 frames. If the last item ends at 200, a
            // filler of 10 − 200/25 = 2 s is added.
            var totaldurantion =  OutputMedia.Current.Value.Duration.Value * TrackBasedObject.FrameRate.Value;
            if (videotimelen <totaldurantion)
            { 
                var value=OutputMedia.Current.Value.Duration.Value-(videotimelen/TrackBasedObject.FrameRate.Value);             
                Helper.VideoContext timelineblackvideo = new Helper.VideoContext(true)
                {
                    header = new Helper.MediaHeader()
                    {
                        path = "|000000",
                        start = 0,
                        end = (float)value,
                        speed = 1
                    }
                };
                VideoContexts.Add(timelineblackvideo);
            }

            // VideoTrack is replaced outright, while the text contexts are appended to any
            // SubVideoTrack already on the timeline.
            timeLine.VideoTrack = VideoContexts.ToArray();
            if(TextVideoContexts.Count>0)
                timeLine.SubVideoTrack = timeLine.SubVideoTrack==null?TextVideoContexts.ToArray(): timeLine.SubVideoTrack.Concat(TextVideoContexts.ToArray()).ToArray();
            return timeLine;
        }
    }
}
