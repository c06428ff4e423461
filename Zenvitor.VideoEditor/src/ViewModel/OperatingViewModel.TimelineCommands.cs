/*
 * Handles the timeline commands of the operating view model: play output, fit to view, delete,
 * copy, edit, split, freeze frame and marker points. Most handlers either run on the UI dispatcher
 * through SafeInvokeAsync or on a background task. They act on the tracks of OutputMedia.Current,
 * the static TrackItem selection and edit state, and PlayerService. PointPosition is measured in
 * frames, player progress in seconds (frames / FrameRate), and a long argument to SetPlayOutput in
 * microseconds. Split and Holding wrap their track edits in one GuiLabs undo transaction, while
 * Delete and Copy run inside CommonExtension.RunAsTransition.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Zenvitor.VideoEditor.Helper;
using GuiLabs.Undo;
using Reactive.Bindings.Extensions;
using ReactiveUI;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.Services;
using Zenvitor.VideoEditor.SubtitleEdit;
using Zenvitor.VideoEditor.View;
using SubtitleState = Zenvitor.VideoEditor.SubtitleEdit.SubtitleState;

namespace Zenvitor.VideoEditor.ViewModel
{
    internal partial class OperatingViewModel : ReactiveObjectEx, IViewFor<PlayerService.PlayerServer>, IActivatable
    {
        private async Task SetPlayOutputCommandImpl(object o, CancellationToken token)
        {
            { await Application.Current.SafeInvokeAsync(async () => 
            {
                // Stops before any work when the command was cancelled or nothing is being
                // previewed.
                if (token.IsCancellationRequested || PlayerService.PreviewingObject.Value == null) return;
                if (OutputMedia.Current.Value?.IsEmpty.Value == false)
                {
                    // A boxed long argument is taken as a microsecond position; any other argument
                    // leaves position at 0 and the playhead decides instead.
                    var position = o as long? ?? 0;
                    if (o is long)
                    {
                        // Converts microseconds to frames, e.g. 2,000,000 µs at 25 fps gives 2 ×
                        // 25 = 50 frames; decimal division keeps the ratio exact before the final
                        // conversion to double.
                        PointPosition = Convert.ToDouble(Decimal.Divide((decimal)position, 1000000) * TrackBasedObject.FrameRate.Value);
                    }
                    else
                    {
                        // The reverse conversion from frames to microseconds, e.g. 50 frames at 25
                        // fps gives 2,000,000; a NaN playhead counts as 0.
                        position = Convert.ToInt64(double.IsNaN(PointPosition) ? 0 : Convert.ToDecimal(PointPosition) / TrackBasedObject.FrameRate.Value * 1000000);
                    }
                    // Playback restarts from PointPosition, and the call is tagged with the
                    // command name.
                    await this.PlayOutputVideo(OutputMedia.Current.Value, new InitSourceParam("SetPlayOutputCommandImpl", PointPosition));
                }
                else
                {
                    // With no output or an empty one, the main player shows the media editor's
                    // Out_Convert_task result as a still image instead of playing.
                    PlayerService.SetImage(PlayerService.MainPlayer, OutputMedia.Current.Value?.MediaEditor.Out_Convert_task, null, true);
                }
                
            }, token, System.Windows.Threading.DispatcherPriority.Normal); }
        }

        /// <summary>
        /// Runs on a worker thread and honours cancellation only before it starts scrolling and
        /// scaling.
        /// </summary>
        private async Task AutoFitCommandImpl(object o, CancellationToken token)
        {
            await Task.Run(() =>
            {
                if (!token.IsCancellationRequested)
                {
                    // Scrolls the time ruler back to the start through the message bus, so the
                    // fitted view begins at offset 0.
                    MessageBus.Current.SendMessage(true, "ScrollViewerTime.ScrollToHorizontalOffset.0");
                    if (OutputMedia.Current.Value?.IsEmpty.Value == false)
                    {
                        // The rightmost point reached by any item on any track, in timeline width
                        // units.
                        var furthestItemEnd = OutputMedia.Current.Value.Items.SelectMany(track => track.Items).Max(trackitem => trackitem.TrackLeft.Value + trackitem.TrackWidth.Value);
                        // Scales the view box so that this point lands at the viewport edge, e.g.
                        // TotalWidth 2000, viewport 1000 and furthest end 4000 give 500; the > 0
                        // check avoids dividing by zero.
                        if (furthestItemEnd > 0)
                            ViewBoxWidth = TotalWidth * Convert.ToDouble(TrackBasedObject.ViewportWidth.Value) / furthestItemEnd;
                    }
                }
            }, token);
        }

        private static async Task DeleteCommandImpl(object o, CancellationToken token)
        {
            CommonExtension.RunAsTransition(() =>
            {
                var assReset = false;
                // Remembered before deletion because the selection is gone afterwards, and the ASS
                // preview must be rebuilt only when text was removed.
                if (TrackItem.SelectedItems.Any(m => m is TextItem))
                {
                    assReset = true;
                }
                // The leftmost selected item decides where the playhead goes after the delete.
                var selectFirstItem = TrackItem.SelectedItems.OrderBy(m => m.TrackLeft.Value).FirstOrDefault();
                if (selectFirstItem != null)
                {
                    var firstItemLeft = selectFirstItem.TrackLeft.Value;
                    // When the only selected item is one half of the current split mark and the
                    // playhead sits on that mark, the seek target moves 30 units to the left.
                    if (VideoTrack.SplitMark != null && TrackItem.SelectedItems.Count == 1)
                    {
                        var item = TrackItem.SelectedItems.FirstOrDefault();
                        if (item == VideoTrack.SplitMark.LeftTrackItem || item == VideoTrack.SplitMark.RightTrackItem)
                        {
                            if (ViewModelLocator.Instance.AreaOperating.PointPosition == VideoTrack.SplitMark.PointPosition)
                                firstItemLeft = firstItemLeft - 30;
                        }
                    }
                    // The split mark is dropped in any case, because one of its halves may be
                    // deleted.
                    VideoTrack.SplitMark = null;
                    //定位播放位置
                    PlayerService.SetProgress(PlayerService.MainPlayer, Convert.ToDouble(Convert.ToDecimal(firstItemLeft < 0 ? 0 : firstItemLeft) / TrackBasedObject.FrameRate.Value));
                }
                // The left edge of the first selected subtitle is read before the tracks delete,
                // and is 0 when no subtitle is selected.
                var selectSubtitle = SubtitleSource.Instance.Items.Where(subtitleItem => subtitleItem.IsSelected.Value).FirstOrDefault();
                var selectedSubtitleLeft = selectSubtitle?.TrackLeft.Value ?? 0;
                // Deletion is delegated to every track of the current output; the subtitle source
                // is refreshed afterwards and then told where the removed subtitle sat.
                OutputMedia.Current.Value.Items.ForEach(track => track.Delete());
                SubtitleSource.Instance.SourceRefresh();
                SubtitleSource.Instance.DeleteSubtitleOperate(selectedSubtitleLeft);
                // Asks WPF to re-evaluate CanExecute, since commands such as copy or delete depend
                // on the selection that just changed.
                CommandManager.InvalidateRequerySuggested();

                if (assReset == true)
                {
                    // The ASS preview is rebuilt synchronously on the UI dispatcher, as it touches
                    // the player preview.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        AssCommon.SetPreviewAss();
                    });
                }
            });
            // The transition work has already run synchronously; this only gives the async method
            // something to await.
            await Task.Yield();
        }

        private static async Task CopyCommandImpl(object o, CancellationToken token)
        {
            CommonExtension.RunAsTransition(() =>
            {
                // Every track's copy buffer is cleared first, so hidden or disabled tracks end up
                // with nothing copied rather than stale content.
                OutputMedia.Current.Value.Items.ForEach(track => track.ClearCopy());
                OutputMedia.Current.Value.Items.Where(p => (p.IsVisible && p.IsEnabled)).ToList().ForEach(track => track.Copy());
                CommandManager.InvalidateRequerySuggested();
            });
            await Task.Yield();
        }

        private async Task EditDoubleClickCommandImpl(object o, CancellationToken token)
        {
            // For a text item, the player is sought back to the playhead 300 ms later on the UI
            // dispatcher, and then the shared edit logic runs.
            if (o != null && o is TextItem)// 防止双击控件时出现播放器顿抖问题
            {
                Observable.Timer(TimeSpan.FromMilliseconds(300)).ObserveOnUIDispatcher().Subscribe(p => PlayerService.SetProgress(PlayerService.MainPlayer, Convert.ToDouble(Convert.ToDecimal(PointPosition) / TrackBasedObject.FrameRate.Value))); 
            }
            await EditCommandImpl(o, token);
        }

        private async Task EditCommandImpl(object o, CancellationToken token)
        {
            await Task.Run(() =>
            {
                if (token.IsCancellationRequested) return;
                // A TrackItem argument is edited directly; any other argument, including the
                // "rightClick" string, falls back to the first selected item.
                var trackItem = o as TrackItem ?? TrackItem.SelectedItems.FirstOrDefault();
                // Subtitle focus is set only when the command is invoked without an argument.
                if (trackItem is SubtitleItem && o == null)
                {
                    IsSubtitleFouce = true;
                }

                if (trackItem != null)
                {
                    // A right-click on a video item opens editor tab 3, and a right-click on a
                    // frame image item opens sub-tab 2.
                    if (trackItem is VideoItem && o != null && o.ToString() == "rightClick")
                    {
                        ViewModelLocator.Instance.AreaOperating.EditeSelect = 3;
                    }
                    if (trackItem is FrameImageItem && o != null && o.ToString() == "rightClick")
                    {
                        ViewModelLocator.Instance.AreaOperating.SubEditeSelect = 2;
                    }

                    var lastediting = this.IsDisabledEditing;
                    // Editing is re-enabled and the item is put into the Normal state before
                    // EditOnTrack is broadcast, so listeners see it as editable.
                    this.IsDisabledEditing = false;
                    var laststate = trackItem.State.Value;
                    trackItem.State.Value = EditState.Normal;
                    MessageBus.Current.SendMessage(trackItem, "EditOnTrack");
                    // Switching to another item updates the ASS state while ToEditItem still holds
                    // the previous item, then sets the new target and returns without
                    // re-initialising the player source.
                    if (TrackItem.ToEditItem.Value != trackItem)
                    {
                        Application.Current.SafeInvoke(() => DealWithAss(trackItem));

                        TrackItem.ToEditItem.Value = trackItem;
                        TrackItem.EditingVideoItem.Value = null;
                        return;
                    }
                    else
                    {
                        // Editing the same item again caches its text item's ASS on the UI thread,
                        // and then falls through to re-initialise the source.
                        var editTrackItem = TrackItem.ToEditItem.Value;
                        if (editTrackItem != null)
                        {
                            var editTrackItemText = AssCommon.GetTextItem(editTrackItem);
                            if (editTrackItemText != null)
                            {
                                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                {
                                    AssCommon.SetCacheAss(editTrackItemText);
                                });
                            }
                        }
                    }
                    // Playback resumes only if the player reports that it is playing (a null
                    // answer counts as not playing) and either editing is disabled or the item is
                    // not an image, frame image or text item.
                    var isPlaying = (this.IsDisabledEditing || !(trackItem is ImageItem || trackItem is FrameImageItem || trackItem is TextItem)) && (PlayerService.GetPlaying(PlayerService.MainPlayer) ?? false);
                    MessageBus.Current.SendMessage(new InitSourceParam("Operating EditCommand", this.PointPosition, isPlaying), "InitSource");
                }
            }, token);
        }

        /// <summary>
        /// Expects TrackItem.ToEditItem to still hold the previously edited item, as
        /// EditCommandImpl guarantees by calling it before the reassignment.
        /// </summary>
        private void DealWithAss(TrackItem trackItem)
        {
            // Moving from one text item to another enters the Switch state only from Normal, and
            // only if both items contain nothing but text.
            if (trackItem is TextItem && TrackItem.ToEditItem.Value is TextItem) //同个轨道切换
            {
                if (AssCommon.SubtitleState == SubtitleState.Normal)
                {
                    if (AssCommon.OnlyIncludeText(trackItem as TextItem) && AssCommon.OnlyIncludeText(TrackItem.ToEditItem.Value as TextItem))
                    {
                        AssCommon.SubtitleState = SubtitleState.Switch;
                    }
                }
            }
            else if (trackItem is TextItem && TrackItem.ToEditItem.Value == null)  //字幕轨道切换
            {
                // Coming from no edit target, a text-only item also enters the Switch state when
                // the state is Normal.
                if (AssCommon.SubtitleState == SubtitleState.Normal && AssCommon.OnlyIncludeText(trackItem as TextItem))
                {
                    AssCommon.SubtitleState = SubtitleState.Switch;
                }
            }

            // Skipped only when the new item is text and the previous one is a video-track item.
            if (!(trackItem is TextItem) || !(TrackItem.ToEditItem.Value is VideoTrackBaseItem))
            {
                // For a new text or video-text item, pending property changes of the previous item
                // are cleared and the preview is rebuilt.
                if (trackItem is TextItem || trackItem is VideoTextItem)
                {
                    if (AssCommon.IsSegmentProperytyChange(TrackItem.ToEditItem.Value))
                    {
                        AssCommon.SetProperytyChange(TrackItem.ToEditItem.Value, false);
                        AssCommon.SetPreviewAss();
                    }
                }
                else
                {
                    // For any other new item, the previous text item's edit box is hidden and the
                    // cached ASS in the media library is reset.
                    if (TrackItem.ToEditItem.Value is VideoTextItem)
                    {
                        AssCommon.SetEditBoxVisib(TrackItem.ToEditItem.Value, false);
                        AssCommon.SetPreviewAss();
                        MediaLib.SetCacheAss("");
                    }
                    else if(TrackItem.ToEditItem.Value is TextItem) 
                    { 
                        AssCommon.SetEditBoxVisib(TrackItem.ToEditItem.Value, false);

                        if (AssCommon.IsSegmentProperytyChange(TrackItem.ToEditItem.Value))
                        {
                            AssCommon.SetProperytyChange(TrackItem.ToEditItem.Value, false);
                            AssCommon.SetPreviewAss();
                        }
                        MediaLib.SetCacheAss("");
                    }
                }
            }
        }

        private static async Task CopyPasteCommandImpl(object o, CancellationToken token)
        {
            await Task.Yield();
        }

        private async Task SplitCommandImpl(object o, CancellationToken token)
        {
            await Application.Current.SafeInvokeAsync(() =>
            {
                // A double argument gives the split position in frames; otherwise the playhead is
                // used.
                var position = o as double? ?? this.PointPosition;
                _splitting = true;

                // All track splits go into one undo transaction, so a single undo reverts the
                // split on every track.
                using (var transaction = Transaction.Create(App.ActionManager))
                {
                    OutputMedia.Current.Value.Items.ForEach(track => track.Split(position));
                }
                // With editing disabled and the flyout open, the subtitle editor reselects its
                // item instead of the player source being re-initialised.
                if (ViewModelLocator.Instance.AreaOperating.IsDisabledEditing && FlyoutContainer.Instance.IsOpen)
                {
                    SubtitleSource.Instance.SelectedEdit();
                }
                else
                {
                    MessageBus.Current.SendMessage(new InitSourceParam("Operating SplitCommand", position), "InitSource");
                }
                _splitting = false;
            }, token);
        }

        private async Task HoldingCommandImpl(object o, CancellationToken token)
        {
            await Application.Current.SafeInvokeAsync(() =>
            {
                // Records the freeze action in the edit behaviour data before the split happens.
                BehaviorHelper.Edit.SetData("EditFrozen", 1);
                var position = o as double? ?? this.PointPosition;
                _splitting = true;
                using (var transaction = Transaction.Create(App.ActionManager)) {
                    // Only video and image tracks can hold a frame; every other track type is left
                    // untouched.
                    OutputMedia.Current.Value.Items.Where(m => m is VideoTrack || m is ImageTrack).ForEach(track => track.SplitAndHolding(position));
                }
                MessageBus.Current.SendMessage(new InitSourceParam("Operating HoldingCommand", position), "InitSource");
                _splitting = false;
            }, token);
        }

        private async Task MarkDownPointCommandImpl(object o, CancellationToken token)
        {
            await Application.Current.SafeInvokeAsync(()=>
            { 
                // Markers can be added only while no item is being edited, that is when
                // EditingItem or its value is null or its state is None.
                if (TrackItem.EditingItem == null || TrackItem.EditingItem?.Value == null || (TrackItem.EditingItem?.Value?.State?.Value == EditState.None))
                {
                        BehaviorHelper.Edit.SetData("MarkDownPoint", 1);
                        var position = o as double? ?? this.PointPosition;
                        if (MarkDownPoints == null)
                        {
                            MarkDownPoints = new ObservableCollection<MarkdownPoint>();
                        }
                        var markerPositions = MarkDownPoints.Select(item => item.Position).ToList();
                        // Positions are compared exactly, so a marker at 120.0 blocks another one
                        // at 120.0 but not one at 120.5; MarkDownPoint changes only when a point
                        // is added.
                        if (markerPositions.Contains(position) == false)//只能插入一次
                        {
                            MarkDownPoint = new MarkdownPoint {Position = position};
                            MarkDownPoints.Add(MarkDownPoint);
                        }
                    return;
                }
            }, token);

        }

        private async Task MarkPointChangedCommandImpl(object o, CancellationToken token)
        {
            await Application.Current.SafeInvokeAsync(() =>
            {
                if (MarkDownPoint != null)
                {
                    var position = Convert.ToDouble(MarkDownPoint.Position);
                    // Seeks only to markers before the end of the output, e.g. a 10 s duration at
                    // 30 fps allows positions below 300 frames.
                    if (Convert.ToDouble(OutputMedia.Current.Value.Duration.Value * TrackBasedObject.FrameRate.Value) > position)
                    {
                        this.PointPosition = position;
                        AnotarLogger.Debug("MarkPointChanged sendMessage play.");
                        PlayerService.SetProgress(PlayerService.MainPlayer, Convert.ToDouble(Convert.ToDecimal(PointPosition) / TrackBasedObject.FrameRate.Value));
                    }
                        
                }
            }, token);
        }

        private async Task DeleteMarkPointCommandImpl(object o, CancellationToken token)
        {
            await Application.Current.SafeInvokeAsync(() => 
            {
                if (MarkDownPoints != null && MarkDownPoint != null)
                {
                    var position = o as double? ?? MarkDownPoint.Position;
                    // Matches by exact position; when no marker matches, Remove receives null and
                    // the collection stays unchanged.
                    var model = MarkDownPoints.Where(item => item.Position == position).FirstOrDefault();
                    MarkDownPoints.Remove(model);
                }
            }, token);
        }

        private async Task DeleteAllMarkPointCommandImpl(object o, CancellationToken token)
        {
            await Application.Current.SafeInvokeAsync(() =>
            {
                // The collection is replaced rather than cleared, and MarkDownPoint keeps its
                // current value.
                MarkDownPoints = new ObservableCollection<MarkdownPoint>();
            }, token);
        }
    }
}
