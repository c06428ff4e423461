/*
 * Command handlers for timeline selection: cut (copy then delete), select all items, box
 * selection, stretch an item to fill its free space on the track, edit an item's start and
 * duration in a dialog, and set a colour on selected media items. Every Execute handler returns
 * early when its token is cancelled. The item-based handlers use the argument if it is a
 * TrackItem, otherwise the first selected item. After timing edits, a message is sent on
 * MessageBus.Current under "InitSource" with a position, so subscribers can rebuild the playback
 * source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Collections.Concurrent;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Microsoft.Win32;
using Zenvitor.Infrastructure;
using System.Net.WebSockets;
using Zenvitor.VideoEditor.View;
using GuiLabs.Undo;
using Zenvitor.VideoEditor.Properties;
using Zenvitor.VideoEditor.Helper;
using Xceed.Wpf.Toolkit;
using Action = System.Action;
using System.Windows.Interop;
using Zenvitor.CommUtilities;
using System.Reactive.Disposables;
using Zenvitor.VideoEditor.Services;
using System.Reactive.Concurrency;
using MaterialDesignThemes.Wpf;
using System.Windows.Resources;
using ReactiveUI;
using Newtonsoft.Json;
using Zenvitor.VideoEditor.DependencyProperties;
using Zenvitor.VideoEditor.SubtitleEdit;
using static Zenvitor.VideoEditor.Services.PlayerService;

namespace Zenvitor.VideoEditor.ViewModel
{
    /// <summary>
    /// 整体状态
    /// </summary>
    partial class OperatingViewModel : ReactiveObjectEx, IViewFor<Services.PlayerService.PlayerServer>
    {
        /// <summary>
        /// 执行剪切命令
        /// </summary>
        /// <param name="o"></param>
        /// <param name="token"></param>
        private async Task ExecuteCopyCommand(object o, CancellationToken token)
        {
            // With nothing selected there is nothing to cut, so playback is left untouched.
            if (token.IsCancellationRequested || TrackItem.SelectedItems.IsEmpty)
            {
                return;
            }

            Services.PlayerService.SetPlaying(Services.PlayerService.MainPlayer, false);
            // CopyCommand is awaited before DeleteCommand, so the copy runs before the delete;
            // this order is what makes the pair a cut.
            await CopyCommand.Execute(o);
            await DeleteCommand.Execute(null);
        }

        /// <summary>
        /// 选中所有轨道项
        /// </summary>
        /// <param name="o"></param>
        /// <param name="token"></param>
        private async Task ExecuteSelectAllCommand(object o, CancellationToken token)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            // Items from all tracks are flattened into one sequence. If there is no current
            // output, null is passed on to SelectThisCommand.
            await TrackItem.SelectThisCommand.Execute(OutputMedia.Current.Value?.Items.SelectMany(track => track.Items));
        }

        /// <summary>
        /// 设置素材时长填满轨道
        /// </summary>
        /// <param name="o"></param>
        /// <param name="token"></param>
        private async Task ExecuteSelectThisTrackItem(object o, CancellationToken token)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            TrackItem trackItem = o as TrackItem ?? TrackItem.SelectedItems.FirstOrDefault();
            if (null == trackItem)
            {
                return;
            }

            await Application.Current.SafeInvokeAsync(async () =>
            {
                // The track is the one that contains the item. The code below assumes such a track
                // exists.
                ITrack track = OutputMedia.Current.Value.Items.FirstOrDefault(t => t.HasChild(trackItem));
                BehaviorHelper.FunctionUsing.SetData("set_duration_fill_track_by_rightmenu", track.GetType().ToString());
                // A lone item starts at zero and spans the whole output. Duration is decimal
                // seconds, converted to whole milliseconds by truncation: 12.3456 becomes 12345
                // ms.
                if (track.Items.Count == 1)
                {
                    if (trackItem.TimeOfStartFrame != null)
                    {
                        trackItem.TimeOfStartFrame.Value = TimeSpan.Zero;
                    }


                    trackItem.TimeOfDuration = new TimeSpan(0,0, 0, 0, (int) ((OutputMedia.Current.Value.Duration.Value) * 1000M));
                }
                else
                {
                    // Earlier items are those whose left edge lies left of this item's left edge.
                    // The right-most of them sets the new start at its end: a start of 2 s plus a
                    // duration of 3 s gives 5 s.
                    List<TrackItem> prevTrackItems =
                        track.Items.Where(item => item.TrackLeft.Value < trackItem.TrackLeft.Value).ToList();
                    if (prevTrackItems != null && prevTrackItems.OrderBy(item => item.TrackLeft.Value).Count() > 0)
                    {
                        TrackItem lastTrackItem = prevTrackItems.OrderBy(item => item.TrackLeft.Value).Last();
                        // With no earlier item, the start is reset to zero.
                        trackItem.TimeOfStartFrame.Value = lastTrackItem.TimeOfStartFrame.Value + lastTrackItem.TimeOfDuration;
                    }
                    else
                    {
                        trackItem.TimeOfStartFrame.Value = TimeSpan.Zero;
                    }


                    // Later items start at or after this item's right edge (TrackLeft +
                    // TrackWidth). This uses the layout from before the start change above.
                    List<TrackItem> nextTrackItems =
                        track.Items.Where(
                            item => item.TrackLeft.Value >= trackItem.TrackLeft.Value + trackItem.TrackWidth.Value).ToList();
                    if (nextTrackItems != null && nextTrackItems.OrderBy(item => item.TrackLeft.Value).Count() > 0)
                    {
                        TrackItem nextTrackItem = nextTrackItems.OrderBy(item => item.TrackLeft.Value).First();
                        // The duration runs up to the nearest later item: a start of 5 s and a
                        // next item at 9 s give 4 s.
                        trackItem.TimeOfDuration = nextTrackItem.TimeOfStartFrame.Value - trackItem.TimeOfStartFrame.Value;
                    }
                    else
                    {
                        // With no later item, the duration reaches the end of the output: 20 s
                        // minus a start of 5 s gives 15 s.
                        trackItem.TimeOfDuration = new TimeSpan(0, 0, 0, 0,
                                                        (int) ((OutputMedia.Current.Value.Duration.Value) * 1000M)) -
                                                   trackItem.TimeOfStartFrame.Value;
                    }

                
                }
                if (trackItem is TextItem)
                {
                   if ((trackItem as TextItem).State.Value == EditState.Normal)
                   {
                       //从非保存状态切换为保存状态，如果不刷新，编辑窗会出现文字渲染等问题
                       AssCommon.SetCacheAss(trackItem as TextItem, false, false);
                   }
                   // The subtitle preview for text items is refreshed because their timing
                   // changed.
                   AssCommon.SetPreviewAss(trackItem as TextItem, false);
                }               
                // The rebuild message is sent with the current PointPosition, not the item's
                // position.
                MessageBus.Current.SendMessage(new InitSourceParam("SetDurationFillTrack", PointPosition, false), "InitSource");
            }, token);
        }

        /// <summary>
        /// 编辑素材的开始时间和时长
        /// </summary>
        /// <param name="o"></param>
        /// <param name="token"></param>
        private async Task ExecuteEditStartDuration(object o, CancellationToken token)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            TrackItem trackItem = o as TrackItem ?? TrackItem.SelectedItems.FirstOrDefault();
            if (null == trackItem)
            {
                return;
            }

            await Application.Current.SafeInvokeAsync(async () =>
            {
                TrackItem copy = null;
                // The output duration is captured before the edit, so the code can detect whether
                // the edit changed the overall length.
                decimal durationBeforeEdit = OutputMedia.Current.Value.Duration.Value;
                App.ActionManager.RunWithOutUndo(() =>
                {
                    // A deep copy is made through a JSON round trip. TypeNameHandling.All keeps
                    // the concrete subtype, so the cast to TrackItem holds. The dialog edits this
                    // copy, so cancelling leaves the live item unchanged.
                    copy = (TrackItem)JsonExtension.JsonFromString<object>(
                        JsonExtension.JsonToString(trackItem, true, true, Formatting.None,
                            DefaultValueHandling.Ignore, TypeNameHandling.All), null, DefaultValueHandling.Ignore);
                });

                var dialog = new DialogContainer(copy, LanguageManager.Instance["set_duration"], "pop/pop-setting", "")
                {
                    DialogButton = DialogButton.OKCancel,
                    ContentTemplate = (DataTemplate)Application.Current.Resources["IStartDuration"]
                };
                // Any result whose text is not "OK" discards the edited copy.
                if ((await DialogHostHelper.Show(dialog)).ToString() != "OK")
                {
                    return;
                }

                // Only the copy's TrackLeft and TrackWidth are applied back, through the owning
                // track's AdjustTrackItem. If no track contains the item, nothing is applied.
                OutputMedia.Current.Value.Items.FirstOrDefault(track => track.HasChild(trackItem))
                    ?.AdjustTrackItem(trackItem, copy.TrackLeft.Value, copy.TrackWidth.Value);
                if (trackItem is TextItem)
                {
                    AssCommon.SetPreviewAss(trackItem as TextItem, false);
                    // Text items trigger a rebuild only if IsLoadTimeLine reports so or the output
                    // duration changed. Other items always trigger one.
                    if (AssCommon.IsLoadTimeLine(new List<TrackItem>() { trackItem }) ||
                        OutputMedia.Current.Value.Duration.Value != durationBeforeEdit)
                    {
                        MessageBus.Current.SendMessage(new InitSourceParam("EditStartDurationCommand Rebuild", trackItem.TrackLeft.Value, false), "InitSource");
                    }
                }
                else
                {
                    MessageBus.Current.SendMessage(new InitSourceParam("EditStartDurationCommand Rebuild", trackItem.TrackLeft.Value, false), "InitSource");
                }
            });
        }

        /// <summary>
        /// 框选轨道项
        /// </summary>
        /// <param name="o"></param>
        /// <param name="token"></param>
        private async Task ExecuteSelectCommand(object o, CancellationToken token)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            // If the argument is not a BoxSelectionPara or has no intersecting items, an empty
            // array is selected.
            TrackItem[] trackItems = (o as BoxSelectionPara)?.HasIntersectPara?.OfType<TrackItem>().ToArray() ?? new TrackItem[0];
            await TrackItem.SelectThisCommand.Execute(trackItems);
        }

        /// <summary>
        /// Applies a colour to each selected MediaItem and skips other item types. The unsigned
        /// value is reinterpreted as a signed Int32 with the same bits. The method then resets the
        /// cursor to Arrow and returns an already completed task.
        /// </summary>
        private Task SetAllItemGreenCurtainColor(uint color)
        {
            TrackItem.SelectedItems.ForEach(item =>
            {
                if (item is MediaItem)
                {
                    Int32 signedColor = 0;
                    if (color > 2147483647U)
                    {
                        AnotarLogger.Info("color is too big, " + color.ToString());
                        // Values above Int32.MaxValue wrap into the negative range: 4278255360
                        // becomes 2130771713 after the subtraction, then −16711936 after adding
                        // −2147483649. This is the same 32-bit pattern.
                        signedColor = (Int32)((color - 2147483647U) + -2147483648L - 1L);
                    }
                    else
                    {
                        signedColor = (Int32)color;
                    }

                    (item as MediaItem).SetGreenCurtainItemColor(signedColor);
                }
            });
            // The cursor is reset to Arrow once all selected items have been processed.
            ViewModelLocator.Instance.WindowMain.CursorStyle = Cursors.Arrow;
            return Task.FromResult(0);
        }
    }
}
