/*
 * Models a timeline track as a reactive list of track items. It handles dragging, dropping,
 * adding, splitting, deleting, copying and pasting those items, and decides which material
 * descriptions the track accepts. The constructor ties IsHidden, IsLocked and IsEnabled together
 * and merges every change source of Items into ItemsChanged. InitObservers, which the
 * deserialization hook calls, builds on that stream to derive IsEmpty, CanRemove, _Duration,
 * IsVisible and Selecting. Undoable edits are recorded on App.ActionManager as add or remove
 * actions whose callbacks are AddRange and RemoveRange. Dragged input is staged in
 * DragingTrackItems before TrackItemMoveController places it, and many branches test the concrete
 * subclass and the per-track limit App.MaterialNumber.
 */
using Zenvitor.VideoEditor.Adorners;
using Zenvitor.VideoEditor.Components.MVVMLight.Command;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.Serialization;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.ViewModel;
using System.Reactive;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Undo;
using System.Reactive.Subjects;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using Anotar.Log4Net;
using GuiLabs.Undo;
using Zenvitor.VideoEditor.Helper;
using System.Windows;
using Zenvitor.VideoEditor.View;
using System.Reactive.Threading.Tasks;
using log4net;
using Zenvitor.VideoEditor.SubtitleEdit;
using Newtonsoft.Json;

namespace Zenvitor.VideoEditor.Model.Track
{
    /// <summary>
    /// 使用于媒体类轨道。
    /// 因为图片类轨道支持多次插入到同一轨道范围，
    /// 因而图片轨道至少可以放
    /// 0 <= n <= int.Max 个图片。
    /// 0 <= m <= 1 个媒体剪切片段
    /// </summary>
    internal abstract class Track<T> : ReactiveObjectEx, ITrack
        where T : TrackItem
    {
        /// <summary>
        /// Each subclass reports its kind; Match, InitObservers, GroupDragingTrackItems and Paste
        /// compare against or copy this value.
        /// </summary>
        public abstract TrackType Type { get; }
        [IgnoreDataMember]
        public string ClipName => "audioclip";
        [IgnoreDataMember]
        public virtual int MaxTrackCount => 1;
        /// <summary>
        /// The base implementation hands back the timeline it was given, unchanged; overrides may
        /// add this track's content to it.
        /// </summary>
        public virtual TimeLine ToTimeLine(Size size, TimeLine timeLine, bool isTrackMuted = false, bool isOutput = false)
        {
            return timeLine;
        }

        /// <summary>
        /// Stays false while the constructor runs and becomes true at its end. WhenAnyValue emits
        /// the current IsHidden at subscription, so this flag keeps that first emission from
        /// refreshing the whole project.
        /// </summary>
        public bool IsInit { get; set; }

        [JsonIgnore]
        private TrackItem[] GroupDragingTrackItems => OutputMedia.Current?.Value?.Items?
                .Where(track => track.Type == Type)
                .SelectMany(track => track.DragingTrackItems)
                .Distinct().ToArray() ?? new TrackItem[0];

        [JsonIgnore]
        public RelayCommand RemoveWithoutUndo => new RelayCommand(() =>
        {
            // ToList takes a snapshot first, so Items can be changed while that snapshot is
            // walked.
            Items.OfType<ISelectable>()//Items是ReactiveList<TrackItem>
                .Where(p => p.IsSelected.Value == true).ToList()
                .ForEach(item => Items.Remove((T)item));
            GC.Collect();
        });

        [JsonIgnore]
        public double TrackHeight
        {
            get
            {
                if (App.IsTrackExpand)
                {
                    if (this is VideoTrack) return 100;
                    else if (this is ImageTrack) return 58;
                    else return 42;
                }
                else
                {
                    if (this is VideoTrack) return 60;
                    else return 32;
                }
            }
        }

        [JsonIgnore]
        public double HeadHeight
        {
            get
            {
                if (App.IsTrackExpand)
                {
                    if (this is VideoTrack) return 101;
                    else if (this is ImageTrack) return 59;
                    else return 43;
                }
                else
                {
                    if (this is VideoTrack) return 61;
                    else return 33;
                }
            }
        }

        [DebugShow(IsHidden = true)]
        [JsonIgnore]
        public IEnumerable<TrackItem> MovingTrackItems=> Items.Where(trackitem => trackitem != null && trackitem.IsMoving).ToArray();

        [JsonIgnore]
        [DebugShow(IsHidden = true)]
        public IEnumerable<TrackItem> StaticTrackItems=> Items.Where(trackitem => trackitem != null && !trackitem.IsMoving).ToArray();

        /// <summary>
        /// Call after items start or stop moving, so views re-read the moving and static snapshots.
        /// </summary>
        public void RefreshMoving()
        {
            this.RaisePropertyChanged("MovingTrackItems");
            this.RaisePropertyChanged("StaticTrackItems");
        }


        /// <summary>
        /// True when a selected item strictly contains progress. For an item with left 10 and width
        /// 20, progress 15 gives true, while 10 or 30 (the edges) give false.
        /// </summary>
        public virtual bool CanSplit(double progress)
        {
            if (Items.Where(b => b.IsSelected.Value).FirstOrDefault(b => b.TrackLeft.Value < progress && (b.TrackLeft.Value + b.TrackWidth.Value) > progress)
                != null)
            {
                return true; 
            }
            return false;
        }

        public virtual TrackItem SplitAndHolding(double progress)
        {
            return null;
        }

        /// <summary>
        /// Splits the first selected item that straddles progress and returns that original item,
        /// or null when none straddles it. The new right-hand piece reaches the track through the
        /// AddRange callback of a recorded AddItemAction, so undo takes it away again with
        /// RemoveRange.
        /// </summary>
        public virtual TrackItem Split(double progress)
        {
            var track = Items.Where(b => b.IsSelected.Value).FirstOrDefault(b => b.TrackLeft.Value < progress && (b.TrackLeft.Value + b.TrackWidth.Value) > progress);
            var trackItem = track?.Split(progress, null);
            if (trackItem != null)
            {
                // The original's transition is read before anything else changes, so it can be
                // handed to the new piece afterwards.
                TransitionItem transItem = null;
                if (trackItem is VideoTrackBaseItem)
                {
                    transItem = (track as VideoTrackBaseItem).TransitionItem;
                }
                // An audio piece carries over the original's front clip offset and front file
                // path.
                if (trackItem is AudioItem)
                {
                    var audio = track as AudioItem;
                    (trackItem as AudioItem).FrontClipTimeOffset = audio.FrontClipTimeOffset;
                    (trackItem as AudioItem).FrontFilePath = audio.FrontFilePath;
                }
                var action = new AddItemAction<List<TrackItem>>(AddRange, RemoveRange, new List<TrackItem>() { trackItem });
                App.ActionManager.RecordAction(action);
                // The transition moves to the new piece and is cleared on the original, so the two
                // pieces never share one transition.
                if (trackItem is VideoTrackBaseItem)
                {
                    (trackItem as VideoTrackBaseItem).SetTransSplit(transItem, true);
                    (track as VideoTrackBaseItem).TransitionItem = null;
                }
            }
            return track;
        }

        public virtual bool HasChild(TrackItem item)
        {
            return Items.Contains(item);
        }

        public void ItemAdjustOnAdding()
        {
        }

        /// <summary>
        /// Turns dropped descriptions into staged items in DragingTrackItems and enforces
        /// App.MaterialNumber on every track except text tracks. Video tracks are handled in the
        /// first pass, where each item is placed next to the drop point; all other tracks are
        /// handled in the second pass. The whole body runs without undo, and with positionJump the
        /// track pointer moves to the end of what the second pass staged.
        /// </summary>
        public virtual void AddDescriptionToDragingTrack(List<DescriptionBase> matchdescription, Point point, bool positionJump)
        {
            // An empty list stages nothing and leaves the global tip flags untouched.
            if (matchdescription.Count > 0)
            {
                // From here on, the list GlobalVariable.DealwithMaterialVip returns is the one
                // used, including for the last-name check below.
                matchdescription = GlobalVariable.DealwithMaterialVip(matchdescription);
                //其他轨道内拖动素材时,让绘图类型的轨道没有撤销的效果
                App.ActionManager.RunWithOutUndo(() =>
                {
                    // Only items with a non-negative TrackLeft count toward the limit. With
                    // MaterialNumber 10 and seven such items, canAddCount is 3 and isNotTip is
                    // true.
                    var validItemNumber = Items.Where(o => o.TrackLeft.Value >= 0);
                    var curTrackItemCount = validItemNumber.Count();
                    var canAddCount = App.MaterialNumber - curTrackItemCount;
                    var isNotTip = (canAddCount > 0);

                    // If any description is a transition, the full limit is granted regardless of
                    // how many items the track already holds.
                    if (matchdescription.Any(o => o is DescriptionTrans))
                    {
                        canAddCount = App.MaterialNumber;
                        isNotTip = true;
                    }

                    // Set to "text" only on text tracks.
                    GlobalVariable.LimitType = this is TextTrack ? "text" : "";

                    var tempList = Items.Cast<ITrackDesigneable>().ToList();
                    var addTrackItems = new List<ITrackDesigneable>();
                    matchdescription.ForEach(des =>
                    {
                        // A description that yields no item is skipped without using up a slot.
                        var trackitem = TrackItem.CreateTrackItemDirect(Type, des);
                        if (trackitem == null)
                        {
                            return;
                        }

                        if (this is VideoTrack)
                        {
                            if (!(this is TextTrack))
                            {
                                // IsStrikeTip is raised as soon as no slot is left. With
                                // canAddCount 2 and three descriptions, the first two are staged
                                // (2 to 1 to 0), and the third sets the tip and is skipped.
                                GlobalVariable.IsStrikeTip = canAddCount <= 0;

                                if (!isNotTip)
                                {
                                    return;
                                }
                            }

                            // A MediaExtensionItem restore target is copied into the freshly
                            // created item; any other restore target replaces it outright.
                            if (this is VideoTrack && des.RestoreTrackItem != null)
                            {
                                if (des.RestoreTrackItem is MediaExtensionItem)
                                {
                                    ((MediaExtensionItem)trackitem).CopyFrom((MediaExtensionItem)des.RestoreTrackItem);
                                }
                                else
                                {
                                    trackitem = des.RestoreTrackItem;
                                }
                            }

                            // Finds the rightmost non-deleted item whose midpoint is at or left of
                            // the drop X. With items [0,40] and [40,100] (left, width) and X = 60,
                            // the second midpoint is 70, so the first item is chosen and the new
                            // item's left becomes 40.
                            var videotrackitem = Items
                                .Where(o => o.IsDelete.Value == false)
                                .OrderByDescending(p => p.TrackLeft.Value)
                                .FirstOrDefault(item => item.TrackLeft.Value + item.TrackWidth.Value / 2 <= point.X);
                            // Transitions are positioned against the items of the first VideoTrack
                            // in the current output media, not against this track's items.
                            if (des is DescriptionTrans)
                            {
                                TrackMoveThumb.AdjustTransitionDragingRectOnVideoTrack(trackitem,OutputMedia.Current.Value.Items.OfType<VideoTrack>().FirstOrDefault().Items.Cast<ITrackDesigneable>().ToList(), point);
                            }
                            else
                            {
                                // An empty track, or one with no item whose midpoint is left of
                                // the drop, puts the item at 0.
                                trackitem.TrackLeft.Value = Items.Count == 0 || videotrackitem == null ? 0 : videotrackitem.TrackLeft.Value + videotrackitem.TrackWidth.Value;
                            }
                            // Drops the fractional part of the width, so 12.9 becomes 12.
                            trackitem.TrackWidth.Value = Math.Truncate(trackitem.TrackWidth.Value);
                            DragingTrackItems.Add(trackitem);

                            // The drag rectangle is adjusted when the current description has the
                            // same Name as the last entry in the list.
                            if (des.Name == matchdescription[matchdescription.Count - 1].Name)
                            {
                                (this as VideoTrack).AdjustDragingRect(point);
                            }
                            Console.WriteLine($"! Track left value:{trackitem.TrackLeft.Value}");

                            // The decrement happens after staging, so the next description sees
                            // isNotTip false once the count reaches zero.
                            canAddCount--;
                            isNotTip = (canAddCount > 0);
                        }
                    });

                    //非视频轨道重新整理
                    matchdescription.ForEach(des =>
                    {
                        //视频轨道做了特殊处理，所以不为视频轨道
                        if (!(this is VideoTrack))
                        {
                            // Audio, image and ass tracks honour a restore target in the same way
                            // as the video pass does; other tracks always create a fresh item.
                            TrackItem trackitem = null;
                            if (this is AudioTrack || this is ImageTrack || this is AssTrack)
                            {
                                if (des.RestoreTrackItem != null)
                                {
                                    if (des.RestoreTrackItem is MediaExtensionItem)
                                    {
                                        trackitem = TrackItem.CreateTrackItemDirect(Type, des);
                                        ((MediaExtensionItem)trackitem)?.CopyFrom((MediaExtensionItem)des.RestoreTrackItem);
                                    }
                                    else
                                    {
                                        trackitem = des.RestoreTrackItem;
                                    }
                                }
                                else
                                {
                                    trackitem = TrackItem.CreateTrackItemDirect(Type, des);
                                }
                            }
                            else
                            {
                                trackitem = TrackItem.CreateTrackItemDirect(Type, des);
                            }

                            if (trackitem == null)
                            {
                                return;
                            }

                            trackitem.TrackWidth.Value = Math.Truncate(trackitem.TrackWidth.Value);
                            // On these tracks the slot check comes after the item is created, and
                            // the count drops only when the item is actually staged.
                            if (!(this is TextTrack))
                            {
                                GlobalVariable.IsStrikeTip = canAddCount <= 0;

                                if (!isNotTip)
                                {
                                    return;
                                }


                                canAddCount--;
                                isNotTip = (canAddCount > 0);
                            }

                            // addTrackItems feeds only the pointer jump below, so items staged in
                            // the video pass never move the pointer.
                            addTrackItems.Add(trackitem);
                            tempList.Add(trackitem);
                            DragingTrackItems.Add(trackitem);
                        }
                    });

                    // The pointer is sent to one unit before the right edge of the staged item
                    // with the greatest left. For left 100 and width 50, it goes to 149.
                    if (!addTrackItems.IsEmpty() && positionJump)
                    {
                        var lastAddItemLeft = addTrackItems.OrderBy(item => item.TrackLeft.Value).Last();
                        MessageBus.Current.SendMessage(lastAddItemLeft.TrackLeft.Value + lastAddItemLeft.TrackWidth.Value - 1, "LocateTrackPointer");
                    }
                });
            }
        }

        /// <summary>
        /// Stages ready-made items with the same limit rules as the description overload. No items
        /// are created or positioned here, and the body does not run inside RunWithOutUndo.
        /// </summary>
        public virtual void AddDescriptionToDragingTrack(List<TrackItem> trackItem, Point point, bool positionJump)
        {
            //首先获得轨道上的素材数作为基数
            var curTrackItemCount = Items.Where(o => o.TrackLeft.Value >= 0).Count();
            var canAddCount = App.MaterialNumber - curTrackItemCount;

            var isNotTip = (canAddCount > 0);

            if (trackItem.Any(o => o is TransitionItem))
            {
                canAddCount = App.MaterialNumber;
                isNotTip = true;
            }

            GlobalVariable.LimitType = this is TextTrack ? "text" : "";

            trackItem.ForEach(item =>
            {
                if (!(this is TextTrack))
                {
                    GlobalVariable.IsStrikeTip = (canAddCount <= 0);

                    if (!isNotTip)
                    {
                        return;
                    }

                    canAddCount--;
                    isNotTip = (canAddCount > 0);
                }

                DragingTrackItems.Add(item);
            });
        }

        /// <summary>
        /// Used, together with AddRange, as the callbacks of the add and remove undo actions.
        /// </summary>
        public void RemoveRange(List<TrackItem> items)
        {
            TrackExt.RemoveRangeImpl(this, items);
        }

        public void AddRange(List<TrackItem> items)
        {
            // After the items are added, the name of each material kind used is stored in
            // BehaviorHelper.UseMaterial under a key chosen by the item's type.
            TrackExt.AddRangeImpl(this, items);

            items?.ForEach(item =>
            {
                switch (item)
                {
                    case TextItem text:
                        BehaviorHelper.UseMaterial.SetData("TextName", text.DescriptionBase.Value.GetBehaviorName());
                        break;
                    case FilterItem filter:
                        BehaviorHelper.UseMaterial.SetData("FilterName", filter.DescriptionBase.Value.GetBehaviorName());
                        break;
                    case OverlayItem overlay:
                        BehaviorHelper.UseMaterial.SetData("OverlayName", overlay.DescriptionBase.Value.GetBehaviorName());
                        break;
                    // Audio is recorded only when its description is a DescriptionMusic.
                    case AudioItem audio when audio.DescriptionBase.Value is DescriptionMusic music:
                        BehaviorHelper.UseMaterial.SetData("MusicName", music.GetBehaviorName());
                        break;
                }
                // Both a media item with a DescriptionDlc and a video item whose DescriptionFile
                // has IsDlc write to the same "MotionName" key, so the later write wins.
                if (item is MediaItem && (item as MediaItem).DescriptionBase.Value is DescriptionDlc description)
                {
                    BehaviorHelper.UseMaterial.SetData("MotionName", description.GetBehaviorName());
                }
                if (item is VideoItem && (item as VideoItem).DescriptionBase.Value is DescriptionFile videoDescription && videoDescription.IsDlc)
                {
                    BehaviorHelper.UseMaterial.SetData("MotionName", videoDescription.GetBehaviorName());
                }
            });
        }

        public virtual void DragMove(Point position)
        {
        }

        /// <summary>
        /// Every item is deselected first, even when nothing is staged. When the main window's
        /// guide is showing, the guide switches to "CutTrack" 50 ms later on the UI dispatcher.
        /// </summary>
        public virtual void Drop(Point getPosition)
        {
            Items.ForEach(item => item.IsSelected.Value = false);
            if (DragingTrackItems.Count == 0)
            {
                return;
            }

            if (ViewModelLocator.Instance.WindowMain.ShouldShowGuide.Value)
            {
                Observable.Timer(TimeSpan.FromMilliseconds(50)).ObserveOnUIDispatcher().Subscribe(p =>
                  {
                      ViewModelLocator.Instance.WindowMain.UpdateGuideValue("CutTrack");
                  });
            }

        }
        /// <summary>
        /// Removes the selected items through a recorded RemoveItemAction whose callbacks are
        /// AddRange and RemoveRange, so undo puts them back. Change notifications are suppressed
        /// inside the block, and any exception is logged and swallowed.
        /// </summary>
        public virtual void Delete()
        {
            var selectedItems = Items.Where(item => item.IsSelected.Value == true).ToList();
            if (selectedItems.Count > 0)
            {
                using (Items.SuppressChangeNotifications())
                {
                    try
                    {
                        var strikeThrough = new RemoveItemAction<List<TrackItem>>(AddRange, RemoveRange, selectedItems);
                        App.ActionManager.RecordAction(strikeThrough);
                    }
                    catch (Exception e)
                    {
                        LogTo.ErrorException("Delect error :", e);
                    }
                }
            }
        }

        /// <summary>
        /// 只删除指定素材
        /// </summary>
        /// <param name="deleteItems"></param>
        public virtual void Delete(List<TrackItem> deleteItems)
        {
            // Only the given items that are on this track are deleted, and Intersect collapses
            // duplicates; if none are on the track, nothing happens.
            var selectedItems = Items.Intersect(deleteItems).ToList();
            if (selectedItems.Count > 0)
            {
                using (Items.SuppressChangeNotifications())
                {
                    try
                    {
                        RemoveItemAction<List<TrackItem>> delItemAction = new RemoveItemAction<List<TrackItem>>(AddRange, RemoveRange, selectedItems);
                        App.ActionManager.RecordAction(delItemAction);
                    }
                    catch (Exception e)
                    {
                        LogTo.ErrorException("Delect error :", e);
                    }
                }
            }
        }


        /// <summary>
        /// Passes the container-level observer setup on to each item.
        /// </summary>
        public virtual void InitObserversOnContainer()
        {
            Items.ForEach(item => item.InitObserversOnContainer());
        }

        [JsonIgnore]
        public IObservable<bool> Selecting { get; set; }


        [JsonIgnore]
        public IObservable<double> DurationChanged { get; set; }

        /// <summary>
        /// Resets each item's edit state, then builds the derived properties from Items,
        /// ItemsChanged and the group flags.
        /// </summary>
        public virtual void InitObservers()
        {
            Items.ForEach(item => item.State.Value = EditState.None);

            // Starts from the current Items.IsEmpty value and follows Items.IsEmptyChanged after
            // that.
            Items.IsEmptyChanged.ToPropertyEx(this, track => track.IsEmpty, Items.IsEmpty).DisposeWith(Disposer);

            // The first empty value seen is skipped, so CanRemove turns true only when the track
            // becomes empty again later. For example, a track that starts empty, gets an item and
            // is then emptied gets CanRemove true, after which the stream completes.
            this.WhenAnyValue(track => track.IsEmpty)
                .DistinctUntilChanged()
                .Where(empty => empty)
                .Skip(1)
                .Take(1)
                .ToPropertyEx(this, track => track.CanRemove).DisposeWith(Disposer);

            // On each item change, builds the largest StartTime plus Duration across the current
            // items; Switch drops the streams of the previous snapshot. Items (0,5) and (3,4) give
            // 7, while an empty or hidden track gives 0.
            this.ItemsChanged
                .Select(items =>
                {
                    if (!items.Item1.Any() || this.IsHidden)
                    {
                        return Observable.Return(0M);
                    }
                    else
                    {
                        return items.Item1.Select(item => item.StartTime.CombineLatest(item.Duration, (v1, v2) => v1 + v2))
                            .CombineLatest(list => list.Max());
                    }
                })
                .Switch()
                .ToPropertyEx(this, track => track._Duration, 0).DisposeWith(Disposer);

            switch (Type)
            {
                case TrackType.Filter:
                case TrackType.Overlay:
                case TrackType.Subtitle:
                case TrackType.Ass:
                    // For filter, overlay, subtitle and ass tracks, a track is visible when it
                    // holds items. When a drag of this track's type is in progress, it is also
                    // visible if it is first in its group, the next group is empty, or it has
                    // staged items. StartWith(false) lets CombineLatest emit before any drag
                    // happens.
                    OperatingViewModel.IsDraggingSubject
                    .DistinctUntilChanged()
                    .Select(args =>
                    {
                        return Observable.Return(args != null && args.Any(item => item?.TrackType == this.Type));
                    })
                    .Switch().StartWith(new bool[] { false })
                    .CombineLatest(this
                        .WhenAnyValue(track => track.IsEmpty, track => track.IsGroupFirst, track => track.IsGroupNextEmpty, track => track.DragingTrackItems), (dragged, items) => dragged && (items.Item2 || items.Item3 || items.Item4.Count() > 0) || !items.Item1)
                    .ToPropertyEx(this, track => track.IsVisible).DisposeWith(Disposer);
                    break;
                case TrackType.Audio:
                case TrackType.Recording:
                case TrackType.Image:
                case TrackType.Text:
                    // These tracks apply the same group and staging rules as above, but do not
                    // wait for a matching drag.
                    this.WhenAnyValue(track => track.IsEmpty, track => track.IsGroupFirst, track => track.IsGroupNextEmpty, track => track.DragingTrackItems)
                        .Select(items => !items.Item1 || items.Item2 || items.Item3 || items.Item4.Count() > 0)
                        .ToPropertyEx(this, track => track.IsVisible, true).DisposeWith(Disposer);
                    break;
                default:
                    // Every other track type is always visible.
                    Observable.Return(true)
                        .ToPropertyEx(this, track => track.IsVisible, true).DisposeWith(Disposer);
                    break;
            }

            // Each ItemsChanged emission replaces the watched set with the IsSelected streams of
            // the new snapshot, and their values are merged into one stream.
            Selecting = this.ItemsChanged
                .Select(items => items.Item1.ToObservable().Select(item => item.IsSelected))
                .Switch().Merge();

            // 进度指示器备注：播放头通知
            this.WhenAnyValue(item => item.IsMuted)
                .Skip(1)
                .Subscribe(value =>
                {
                    MessageBus.Current.SendMessage<InitSourceParam>(null, "InitSource");
                    var logMsg = "Track item.IsMuted sendMessage play.";
                    AnotarLogger.Info($"{logMsg}");
                }, Canceller.Token);
        }


        /// <summary>
        /// The item is built from the description's own TrackType, not this track's Type, and then
        /// added with autoplay.
        /// </summary>
        public virtual TrackItem AddDescriptionToTrack(DescriptionBase description, double start = 0, double duration = 0)
        {
            var trackitem = CreateTrackItem(description);
            AddItemToTrack(trackitem, start, duration);

            return trackitem;
        }
        /// <summary>
        /// On a video track, a transition attaches to the first video item whose span covers start
        /// (edges included) and returns without going through the controller; if no item covers
        /// start, nothing is attached. Any other item on a video track is appended after the
        /// largest right edge, so items [0,30] and [30,50] put it at 80. On other tracks the item
        /// starts at start.
        /// </summary>
        public virtual void AddItemToTrack(TrackItem trackItem, bool autoPlay, double start = 0, double duration = 0, bool withoutUndo = false, bool renewTimeline = true)
        {
            if (this is VideoTrack)
            {
                if (trackItem is TransitionItem)
                {
                    var item = Items.OfType<VideoTrackBaseItem>().FirstOrDefault(target => target.TrackLeft.Value <= start && target.TrackLeft.Value + target.TrackWidth.Value >= start);
                    if (item != null)
                    {
                        (trackItem as TransitionItem).Host = item;
                        item.TransitionItem = (trackItem as TransitionItem);
                    }
                    return;
                }
                else 
                {
                    trackItem.TrackLeft.Value = Items.Count == 0 ? 0 : Items.Max(item => item.TrackLeft.Value + item.TrackWidth.Value);
                }
            }
            else
                trackItem.TrackLeft.Value = start;
            // The controller places the item at start, passing on this method's renewTimeline and
            // withoutUndo flags.
            TrackItemMoveController.CreateDropItemsAndPutDown(new List<TrackItem> { trackItem }, this, new Point(start, 0), false, renewTimeline, withoutUndo);
            if (autoPlay)
                MessageBus.Current.SendMessage(new LocateTrackPara(this, trackItem), "LocateTrack");
        }

        public virtual void AddItemToTrack(TrackItem trackItem, double start = 0, double duration = 0)
        {
            AddItemToTrack(trackItem, true, start, duration);
        }

        /// <summary>
        /// Uses the same placement rules as AddItemToTrack, but calls the controller with its
        /// default flags and never sends LocateTrack.
        /// </summary>
        public virtual void AddItemToTrackWithUndo(TrackItem trackItem, double start = 0, double duration = 0)
        {
            if (this is VideoTrack)
            {
                if (trackItem is TransitionItem)
                {
                    var item = Items.OfType<VideoTrackBaseItem>().FirstOrDefault(target => target.TrackLeft.Value <= start && target.TrackLeft.Value + target.TrackWidth.Value >= start);
                    if (item != null)
                    {
                        (trackItem as TransitionItem).Host = item;
                        item.TransitionItem = (trackItem as TransitionItem);
                    }
                    return;
                }
                else
                {
                    trackItem.TrackLeft.Value = Items.Count == 0 ? 0 : Items.Max(item => item.TrackLeft.Value + item.TrackWidth.Value);
                }
            }
            else
                trackItem.TrackLeft.Value = start;

            TrackItemMoveController.CreateDropItemsAndPutDown(new List<TrackItem> { trackItem }, this, new Point(start, 0));
        }

        /// <summary>
        /// Inserts each item at the front of Items with no positioning, limit check or undo record.
        /// A transition on a video track instead reattaches itself to its left host and its host.
        /// </summary>
        public virtual void AddItemsToTrackWithNoAdjuest(IEnumerable<TrackItem> trackItems)
        {
            var position = ViewModelLocator.Instance.AreaOperating.PointPosition;
            trackItems.ForEach(trackItem =>
            {
                if (this is VideoTrack && trackItem is TransitionItem)
                {
                    if ((trackItem as TransitionItem).LeftHost != null)
                        (trackItem as TransitionItem).LeftHost.LeftTransitionItem = (trackItem as TransitionItem);
                    if ((trackItem as TransitionItem).Host != null)
                        (trackItem as TransitionItem).Host.TransitionItem = (trackItem as TransitionItem);
                }
                else
                {
                    Items.Insert(0, trackItem);
                }
            });
        }

        /// <summary>
        /// The inverse of AddItemsToTrackWithNoAdjuest: a transition is detached from its hosts,
        /// and any other item is removed from Items.
        /// </summary>
        public virtual void RemoveItemsToTrackWithNoAdjuest(IEnumerable<TrackItem> trackItems)
        {
            trackItems.ForEach(trackItem =>
            {
                if (this is VideoTrack && trackItem is TransitionItem)
                {
                    if ((trackItem as TransitionItem).LeftHost != null)
                        (trackItem as TransitionItem).LeftHost.LeftTransitionItem = null;
                    if ((trackItem as TransitionItem).Host != null)
                        (trackItem as TransitionItem).Host.TransitionItem = null;
                }
                else
                {
                    Items.Remove(trackItem);
                }
            });
        }

        /// <summary>
        /// Uses the description's TrackType to pick the item kind.
        /// </summary>
        public TrackItem CreateTrackItem(DescriptionBase description, decimal? start = null)
        {

            return TrackItem.CreateTrackItemDirect(description.TrackType, description);
        }
        /// <summary>
        /// Requests a start at oldItem's right edge; on a video track, that start is only used for
        /// transitions, since other items are appended at the end.
        /// </summary>
        public void InsertItemToTrack(TrackItem trackItem, TrackItem oldItem)
        {
            AddItemToTrack(trackItem, oldItem.TrackLeft.Value + oldItem.TrackWidth.Value, 0);
        }

        #region ptivate

        private static ILog AnotarLogger = LogManager.GetLogger("Zenvitor.VideoEditor.Model.Track.Track`1");
        #endregion

        /// <summary>
        /// Runs a freshly built RemoveWithoutUndo command, so the selected items are removed
        /// without undo.
        /// </summary>
        public void DirectDelete()
        {
            RemoveWithoutUndo.Execute(null);
        }

        public virtual string CopyString { get; set; }
        /// <summary>
        /// Serializes only the first selected item that has a non-zero width and a non-negative
        /// left. TypeNameHandling.All keeps the concrete type for Paste; when no item qualifies,
        /// the copy buffer is cleared.
        /// </summary>
        public virtual void Copy()
        {
            var selectedItems = Items.Where(item => item.IsSelected.Value == true);
            List<TrackItem> copyTrackItems = selectedItems.Where(p => p.TrackWidth.Value != 0 && p.TrackLeft.Value >= 0).ToList();
            if (copyTrackItems.Count > 0)
            {
                CopyString = copyTrackItems[0].JsonToString(format: Newtonsoft.Json.Formatting.None, defaultValueHandling: Newtonsoft.Json.DefaultValueHandling.Ignore, TypeNameHandling: Newtonsoft.Json.TypeNameHandling.All);

                var copyMsg = "Copy" + CopyString;
                AnotarLogger.Debug($"{copyMsg}");
            }
            else
            {
                CopyString = "";
            }
        }

        /// <summary>
        /// Rebuilds the copied item outside undo, checks the material limit on tracks other than
        /// text tracks, and retypes the item's description to this track. It then drops the item at
        /// the mouse X and moves the selection from the currently selected item to the pasted one.
        /// </summary>
        public virtual void Paste()
        {
            using (Items.SuppressChangeNotifications())
            {
                //反序列化出来的item
                TrackItem item = null;
                App.ActionManager.RunWithOutUndo(() =>
                {
                    // Deserializing to object depends on the type names Copy embedded to recover
                    // the concrete TrackItem subclass.
                    item = (TrackItem)CopyString.JsonFromString<object>(defaultValueHandling: Newtonsoft.Json.DefaultValueHandling.Ignore);
                });

                if (item != null)
                {
                    if (!(this is TextTrack))
                    {
                        // The number of free slots left; with MaterialNumber 10 and ten placed
                        // items, this is 0 and the paste is refused with a tip.
                        var right = App.MaterialNumber - Items.Where(o => o.TrackLeft.Value >= 0).Count();
                        if (right <= 0)
                        {
                            GlobalVariable.IsStrikeTip = true;
                            GlobalVariable.StrikeTip(this is TextTrack ? "text" : "");
                            return;
                        }
                    }

                    // Setting the description's TrackType to this track lets an item copied from
                    // another kind of track be pasted here.
                    item.DescriptionBase.Value.TrackType = Type;

                    var BeforePasteString = "Paste" + item.ClipName;
                    AnotarLogger.Debug($"{BeforePasteString}");
                    TrackItemMoveController.CreateDropItemsAndPutDown(new List<TrackItem>() { item }, this, new Point(TrackBasedObject.MousePosition.X, 0), false, true, false, true);

                    // Selecting the pasted item waits until the deselect command has completed.
                    TrackItem.DeselectThisCommand.Execute(Items.FirstOrDefault(item1 => item1.IsSelected.Value))
                        .Subscribe(unit => { TrackItem.SelectThisCommand.Execute(item).Subscribe(); });
                }
            }
        }

        public virtual void ClearCopy()
        {
            CopyString = "";
        }

        public virtual bool AdjustTrackItem(TrackItem trackItem, double trackleft, double trackwidth)
        {
            return TrackExt.AdjustTrackItem(Items, trackItem, trackleft, trackwidth);
        }

        //返回position前面的item
        public T PreItem(double position)
        {
            // Returns the item with the largest left whose right edge is strictly before position.
            // With items [0,10] and [20,10] and position 30, the second item ends at 30, so the
            // first one is returned.
            return Items.OfType<T>().OrderBy(item => item.TrackLeft.Value).LastOrDefault(item => item.TrackLeft.Value + item.TrackWidth.Value < position);
        }

        public TrackItem NextItem(double position)
        {
            // Returns the item with the smallest left that starts strictly after position; an item
            // starting exactly at position is not counted.
            return (TrackItem)Items.OfType<T>().OrderBy(item => item.TrackLeft.Value).FirstOrDefault(item => item.TrackLeft.Value > position);
        }

        public virtual void Layout()
        {

        }


        [ReactiveUI.Fody.Helpers.Reactive]
        public bool IsMuted { get; set; } = false;

        /// <summary>
        /// Recomputed as neither locked nor hidden whenever IsLocked or IsHidden changes, and
        /// pushed to every item.
        /// </summary>
        [ReactiveUI.Fody.Helpers.Reactive]
        public bool IsEnabled { get; set; } = true;

        [ReactiveUI.Fody.Helpers.Reactive]
        public bool IsHidden { get; set; } = false;

        [ReactiveUI.Fody.Helpers.Reactive]
        public bool IsLocked { get; set; } = false;

        [JsonIgnore]
        [ReactiveUI.Fody.Helpers.ObservableAsProperty]
        public bool IsEmpty { get; }

        [ReactiveUI.Fody.Helpers.ObservableAsProperty]
        [JsonIgnore]
        public bool IsVisible { get; }
        [IgnoreDataMember]
        [ReactiveUI.Fody.Helpers.ObservableAsProperty]
        public bool CanRemove { get; }

        [JsonIgnore]
        [ReactiveUI.Fody.Helpers.ObservableAsProperty]
        public decimal _Duration { get; }

        [IgnoreDataMember]
        public double TotalDuration
        {
            get
            {
                var lastItem = Items.OrderByDescending(item => item.TrackLeft.Value).FirstOrDefault();
                if (lastItem != null)
                {
                    return lastItem.TrackLeft.Value + lastItem.TrackWidth.Value;
                }
                return 0;
            }
        }

        [ReactiveUI.Fody.Helpers.Reactive]
        [JsonIgnore]
        public bool IsGroupFirst { get; set; } = false;

        [JsonIgnore]
        [ReactiveUI.Fody.Helpers.Reactive]
        public bool IsGroupNextEmpty { get; set; } = false;
        /// <summary>
        /// Holds items staged by the drag methods until they are placed; its contents also make a
        /// track visible.
        /// </summary>
        [JsonIgnore]
        public ReactiveCollection<TrackItem> DragingTrackItems { get; } = new ReactiveCollection<TrackItem>();
        protected Track(Guid? id = null)
        {
            IsInit = false;
            // Change tracking lets edits to item properties reach the change streams; the list is
            // disposed along with Disposer.
            Items = new ReactiveList<TrackItem>() { ChangeTrackingEnabled = true }.ListDisposeWith(Disposer);
            // Every emission pairs a snapshot array of Items, taken at emission time, with the
            // event that caused it.
            ItemsChanged = new[]
            {
                this.WhenAnyValue(o=>o.IsHidden).Select(args=>Tuple.Create(Items.ToArray(),(object)args)),
                // ⅰ视图变换时会导致集合显示清理，但元素可能
                // 没有绑定任何值变动通知，使我们的视图无法自动更新，必须转变为
                // 自绑定（手动），而此时有可能视图已经销毁，导致错误，
                // 因而这里使用视图hidden变换后触发集合操作通知绕过这个问题
                Items.Changed.Select(args=>Tuple.Create(Items.ToArray(),(object)args)),
                Items.ShouldReset.Select(args=>Tuple.Create(Items.ToArray(),(object)args)),
                Items.CollectionChangedAsObservable().Select(args=>Tuple.Create(Items.ToArray(),(object)args)),
                Items.PropertyChangedAsObservable().Select(args=>Tuple.Create(Items.ToArray(),(object)args)),
            }.Merge();


            IsMuted = false;
            IsEnabled = true;
            IsHidden = false;
            IsLocked = false;

            // ⅰ当视图隐藏时，我们需要响应视图隐藏，并更新相关绑定值
            // （此时销毁视图了，按绑定流程走下去，那么进度计算器会计算新值，因为源头为隐藏，那么全部都会为0，导致猪飞行器计算归0）
            // （后续再出现时，适配器中就不会更新任何根据猪飞行器索引运算的结果，造成猪飞行器偏离，而原理上的缺陷，上述才是正确答案）
            // （另外额外解决隐藏轨道显示进度计算问题）

            // 备注：当轨道被隐藏时，重新加载补充修改
            this.WhenAnyValue(track => track.IsHidden).Subscribe(k =>
            {
                // The project-wide refresh runs only after construction and while no project is
                // being opened.
                IsEnabled = !IsLocked && !IsHidden;
                if (IsInit && !WindowMainViewModel.IsOpenProjecting)
                {
                    // Set to true when no track in the output is both non-empty and visible.
                    OutputMedia.Current.Value.IsEmptyByHidden.Value = !OutputMedia.Current.Value.Items.Any(o => !o.IsEmpty && !o.IsHidden);
                    MessageBus.Current.SendMessage(new InitSourceParam("SetHidden", ViewModelLocator.Instance.AreaOperating.PointPosition), "InitSource");
                    AssCommon.SetPreviewAss();

                }
            }).DisposeWith(Disposer);

            this.WhenAnyValue(track => track.IsLocked).Subscribe(k =>
            {
                IsEnabled = !IsLocked && !IsHidden;
            }).DisposeWith(Disposer);

            // IsEnabled is pushed to every item; when it turns false, this track's selection is
            // also cleared.
            var selectiongChanged = this.WhenAnyValue(track => track.IsEnabled);
            selectiongChanged.Subscribe(value =>
            {
                Items.ForEach(item => item.IsEnabled = (value));
            }, Canceller.Token);

            selectiongChanged.Where(value => !value).Subscribe(async value =>
            {
                await TrackItem.DeselectThisCommand.Execute(this);

            }, Canceller.Token);

            IsInit = true;
        }

        /// <summary>
        /// Checks run in a fixed order and the first match decides: a null description, a disabled
        /// track (unless ignoreEnable), an image track with a hosted description, transitions,
        /// caption text, valid DLC, an equal TrackType, the video and image pair, invalid DLC on
        /// audio, and finally the audio and recording pair.
        /// </summary>
        public bool Match(DescriptionBase description, double location = 0, bool isRightClickOnDlc = false, bool ignoreEnable = false)
        {
            if (description == null)
            {
                return false;
            }

            // ⅰ禁用轨道不作匹配
            if (!IsEnabled && !ignoreEnable)
            {
                return false;
            }

            if (this is ImageTrack && description.HasHost)
            {
                return false;
            }

            if (this is VideoTrack && description is DescriptionTrans)
            {
                // A transition matches a video track only when location is before the track's
                // furthest right edge.
                if (Items.IsEmpty || Items.Max(item => item.TrackLeft.Value + item.TrackWidth.Value) <= location)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }

            var embedOrFixedCaption = false;
            // Text with a caption file goes to video tracks and never to text tracks.
            if (description is DescriptionText && ((DescriptionText)description).CaptionFile != null)
            {
                embedOrFixedCaption = true;
            }

            if (this is VideoTrack && embedOrFixedCaption)
            {
                return true;
            }

            if (this is TextTrack && embedOrFixedCaption)
            {
                return false;
            }

            // Valid DLC fits video or image tracks, but only image tracks when right-clicked.
            if ((description as DescriptionDlc)?.IsValid ?? false)
            {
                if (!isRightClickOnDlc)
                {
                    return Type == TrackType.Video || Type == TrackType.Image;
                }
                else
                {
                    return Type == TrackType.Image;
                }
            }

            if (description.TrackType == Type)
            {
                return true;
            }

            if (Type == TrackType.Video || Type == TrackType.Image)
            {
                if (description.TrackType == TrackType.Video || description.TrackType == TrackType.Image)
                {
                    return true;
                }
            }

            if (Type == TrackType.Audio)
            {
                // Only a DescriptionDlc whose IsValid is false passes here; for a description that
                // is not DLC, the comparison is null and fails.
                if ((description as DescriptionDlc)?.IsValid == false)
                {
                    return true;
                }
            }

            // Audio and recording tracks accept each other's descriptions.
            if (Type == TrackType.Audio && description.TrackType == TrackType.Recording ||
                Type == TrackType.Recording && description.TrackType == TrackType.Audio)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// After deserialization, the observers are rebuilt, and Reset sends a reset notification
        /// so views reload the deserialized items.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            InitObservers();
            Items.Reset();
        }


        #region Container
        /// <summary>
        /// The track's items; the constructor wires every change source of this list into
        /// ItemsChanged.
        /// </summary>
        public ReactiveList<TrackItem> Items { get; }
        [JsonIgnore]
        public IObservable<Tuple<TrackItem[], object>> ItemsChanged { get; }
        #endregion
    }
}
