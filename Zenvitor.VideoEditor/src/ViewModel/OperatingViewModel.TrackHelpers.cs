/*
 * Timeline helpers for the operating view model. They convert between player progress in seconds
 * and the timeline point position in frames. They handle mouse-downs on the ruler and on track
 * items by seeking and selecting, and they build observables for transition changes.
 * InitSourceAsync decides whether a source re-initialization should replay the output, comparing a
 * CRC of the serialized tracks against InitSourceCRC and firstCRC, the latter guarded by
 * crcChangeLock. Seeks go through SetPlayOutputCommand in microseconds, computed as frames divided
 * by the frame rate, times 1e6.
 */
using Zenvitor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Model.Track;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Keyboard = System.Windows.Input.Keyboard;
using Zenvitor.VideoEditor.Controls;
using Zenvitor.VideoEditor.SubtitleEdit;
using System.Windows.Controls;
using PreviewType = Zenvitor.VideoEditor.SubtitleEdit.PreviewType;

namespace Zenvitor.VideoEditor.ViewModel
{
    internal partial class OperatingViewModel : ReactiveObjectEx, IViewFor<Services.PlayerService.PlayerServer>
    {
        private static async Task ConvertSelectedFrameImageToTextAsync(ImageTrack track)
        {
            // Takes the first selected FrameImageItem; a null track, null Items or no selection
            // leaves nothing to convert.
            var item = track?.Items?.OfType<FrameImageItem>().FirstOrDefault(b => b.IsSelected.Value);
            if (item != null)
            {
                await item.ToTextAsync();
            }
        }

        private bool MatchesAtPointPosition(ITrack trk, DescriptionBase item)
        {
            return trk.Match(item, PointPosition, false, false);
        }

        private static DescriptionBase CloneDescription(DescriptionBase item)
        {
            // Deep copy by JSON round-trip; TypeNameHandling.All embeds type names so
            // deserializing as object rebuilds the concrete subclass before the cast, while
            // default-valued members are omitted and come back as the type's defaults.
            return (DescriptionBase)item
                .JsonToString(true, true, Formatting.None, DefaultValueHandling.Ignore, TypeNameHandling.All)
                .JsonFromString<object>(null, DefaultValueHandling.Ignore);
        }

        private static IObservable<TArgs> WhenTransitionItemChanged<TArgs>(ITransition transition,
            Func<Tuple<TrackItem[], object>, TArgs> createArgs)
        {
            return transition.WhenAny(trans => trans.TransitionItem, change => change.Sender)
                .Select(itransition =>
                {
                    // Records which side changed so subscribers of the shared argument type can
                    // tell a TransitionItem change from a LeftTransitionItem change; the item
                    // array is always empty.
                    itransition.ChangedTransitionItem = itransition.TransitionItem;
                    return createArgs(Tuple.Create(new TrackItem[0], (object)itransition));
                });
        }

        private static IObservable<TArgs> WhenLeftTransitionItemChanged<TArgs>(ITransition transition,
            Func<Tuple<TrackItem[], object>, TArgs> createArgs)
        {
            return transition.WhenAny(trans => trans.LeftTransitionItem, change => change.Sender)
                .Select(itransition =>
                {
                    itransition.ChangedTransitionItem = itransition.LeftTransitionItem;
                    return createArgs(Tuple.Create(new TrackItem[0], (object)itransition));
                });
        }

        private double ProgressToPointPosition(Services.PlayerService.PlayerServer server, double progress)
        {
            var offset = server.OffsetBottomSlider;
            // && binds tighter than ||, so PointExecute == 2 forces the conversion even when the
            // offset, progress or ruler-drag checks fail.
            if (offset >= 0d
                && progress >= 0d
                && !server.ChangingProgressOnRuler
                || GlobalVariable.Instance.PointExecute == 2)
            {
                // Resetting the flag makes the forced conversion one-shot.
                GlobalVariable.Instance.PointExecute = 0;
                offset = double.IsNaN(offset) ? 0d : offset;
                var frameRate = server.FrameRate;
                // Falls back to the track frame rate when the player reports NaN or a non-positive
                // rate.
                if (double.IsNaN(frameRate) || frameRate <= 0d) frameRate = Convert.ToDouble(TrackBasedObject.FrameRate.Value);
                // Example: progress 2.5 s, offset 0.5, rate 30 gives (2.5 + 0.5) * 30 = 90 frames.
                return (progress + offset) * frameRate;
            }
            // Otherwise the current position is kept unchanged.
            return PointPosition;
        }

        private double PointPositionToProgress(Services.PlayerService.PlayerServer server, double pos)
        {
            var offset = server.OffsetBottomSlider;
            // Converts back only while the progress is being changed from the ruler; otherwise the
            // player's own progress wins.
            if (offset >= 0d
                && pos >= 0d
                && server.ChangingProgressOnRuler)
            {
                var frameRate = server.FrameRate;
                if (double.IsNaN(frameRate) || frameRate <= 0d) frameRate = Convert.ToDouble(TrackBasedObject.FrameRate.Value);
                if (frameRate == offset)
                {
                    AnotarLogger.Debug("InitObservers frameRare == offset???");
                    return 0d;
                }
                // Example: pos 90, rate 30, offset 0.5 gives 90 / 30 - 0.5 = 2.5 s, the inverse of
                // ProgressToPointPosition.
                return pos / frameRate - offset;
            }
            return server.Progress;
        }

        private async Task HandleTrackMouseDownAsync(MouseButtonEventArgs args)
        {
            var element = args.OriginalSource as FrameworkElement;
            // Looks one level deeper when the element's DataContext is itself a FrameworkElement.
            var contextMenu = element?.DataContext as IContextMenu
                              ?? (element?.DataContext as FrameworkElement)?.DataContext as IContextMenu;
            var clickedItem = contextMenu as TrackItem;

            if (args.ChangedButton == MouseButton.Left && element is Ruler)
            {
                // The X coordinate is treated as a frame count, clamped to [0, longest track
                // TotalDuration]; e.g. X 150 at 30 fps seeks to 5 s, sent as 5,000,000 µs.
                var position = Math.Max(0d, args.GetPosition(element).X);
                position = Math.Min(position, OutputMedia.Current.Value.Items.Max(track => track.TotalDuration));
                position /= Convert.ToDouble(TrackBasedObject.FrameRate.Value);
                await ViewModelLocator.Instance.AreaOperating.SetPlayOutputCommand.Execute(Convert.ToInt64(position * 1e6));
                return;
            }

            ItemsControl itemsControl = null;
            if (args.ChangedButton == MouseButton.Left && clickedItem != null)
            {
                var source = args.Source as DependencyObject;
                itemsControl = (source == null
                    ? null
                    : UIExt.FindVisualAncestor(source,
                        o => string.Equals((o as ItemsControl)?.Name, "TrackItemsControl", StringComparison.Ordinal)))
                    as ItemsControl;
            }
            // Keeps the click point relative to the enclosing TrackItemsControl only for left
            // clicks on an item; any other click clears it.
            _clickedItem = itemsControl != null
                ? Tuple.Create(args.GetPosition(itemsControl), clickedItem)
                : null;

            // Selection is skipped only when the clicked item is already selected and the
            // selection has several items or contains it, so dragging a multi-selection keeps it
            // intact.
            var shouldSelect = args.ChangedButton == MouseButton.Left
                               && clickedItem != null
                               && (!(TrackItem.SelectedItems.Count > 1 || TrackItem.SelectedItems.Contains(clickedItem))
                                   || !clickedItem.IsSelected.Value);

            // While an item is being edited, clicks on empty space neither seek nor change the
            // selection.
            if (TrackItem.EditingItem.Value == null || clickedItem != null)
            {
                if (clickedItem == null)
                {
                    // A click on empty track space passes null to SetPlayOutputCommand.
                    await ViewModelLocator.Instance.AreaOperating.SetPlayOutputCommand.Execute(null);
                }
                else
                {
                    // Keeps the playhead if it lies inside the item, otherwise jumps to its left
                    // edge; with left 100 and width 50, position 120 stays, position 200 becomes
                    // 100.
                    var frame = MathExt.IsClamp(PointPosition - clickedItem.TrackLeft.Value, 0d, clickedItem.TrackWidth.Value)
                        ? PointPosition
                        : clickedItem.TrackLeft.Value;
                    var seconds = frame / Convert.ToDouble(TrackBasedObject.FrameRate.Value);
                    await ViewModelLocator.Instance.AreaOperating.SetPlayOutputCommand.Execute(Convert.ToInt64(seconds * 1e6));
                }

                // Ctrl-clicking a selected item deselects it and remembers it in _deselectedItem.
                if ((Keyboard.Modifiers & ModifierKeys.Control) != 0 && (clickedItem?.IsSelected.Value ?? false))
                {
                    _deselectedItem = clickedItem;
                    await TrackItem.DeselectThisCommand.Execute(clickedItem);
                }
                else if (shouldSelect)
                {
                    await TrackItem.SelectThisCommand.Execute(clickedItem);
                }
            }

            // After each mouse-down, every video item's current left is snapshotted into
            // TrackItemTempLeftValue.
            OutputMedia.Current?.Value.Items.ForEach(track =>
            {
                if (track is VideoTrack)
                {
                    foreach (TrackItem item in track.Items)
                    {
                        var videoItem = item as VideoTrackBaseItem;
                        videoItem.TrackItemTempLeftValue = videoItem.TrackLeft.Value;
                    }
                }
            });
        }

        private async Task InitSourceAsync(object obj, CancellationToken token)
        {
            if (token.IsCancellationRequested)
                return;
            // Without an InitSourceParam, cmd stays empty and matches none of the command checks
            // below.
            string cmd = "";
            if (obj != null && obj is Model.Track.InitSourceParam)
            {
                Console.WriteLine(
                    (obj as Model.Track.InitSourceParam).Source);
                cmd = (obj as Model.Track.InitSourceParam).Source;
            }

            // While an item is in an edit state, re-init is suppressed for items where
            // OnlyIncludeText2 holds unless the last preview type is Preview; commands containing
            // "Rebuild" bypass this.
            if (
                Model.Track.TrackItem.EditingItem.Value as Model.Track.TrackItem != null
                && (Model.Track.TrackItem.EditingItem.Value as Model.Track.TrackItem).State
                        .Value !=
                    Model.Track.EditState.None
                && !cmd.Contains("Rebuild"))
            {
                var editingItem = Model.Track.TrackItem.EditingItem.Value as
                    Model.Track.TrackItem;
                if (AssCommon.OnlyIncludeText2(editingItem) &&
                    AssCommon.LastPreviewType != PreviewType.Preview)
                    return;
            }

            if (cmd == "MediaItem convert end")
            {
                // Frames to microseconds in decimal; e.g. position 90 at 30 fps gives 3,000,000.
                decimal time =
                    Convert.ToDecimal(pointPosition) /
                    TrackBasedObject.FrameRate.Value *
                    (decimal) 1000000;
                var localTime = Convert.ToInt64(time);
                Services.PlayerService.SetTask(Services.PlayerService.MainPlayer,
                    OutputMedia.Current.Value.MediaEditor.Out_Convert_task, false,
                    true, localTime, 0, null);
                return;
            }

            var output = OutputMedia.Current.Value;
            if(output != null)
            {
                //记录轨道CRC
                AnotarLogger.Info("InternalInitSourceCommandImpl GetCRC Begin...");
                // CRC of the serialized track list identifies the current timeline content.
                var crc = output.Items.JsonToString().GetCRC();
                AnotarLogger.Info($"InternalInitSourceCommandImpl GetCRC End... crc = {crc}");
                // The lock keeps firstCRC and App.DoTrackOption consistent between concurrent
                // calls.
                lock(crcChangeLock)
                {
                    // The first CRC differing from the recorded baseline sets the TrackOption
                    // funnel data once, after which DoTrackOption stops further updates.
                    if (!string.IsNullOrEmpty(firstCRC) && firstCRC != crc && !App.DoTrackOption)
                    {
                        BehaviorHelper.Funnel.SetData("TrackOption", "1");
                        App.DoTrackOption = true;
                    }

                    // The baseline follows the content only while tracks exist and no change has
                    // been recorded.
                    if (output.Items.Count > 0 && !App.DoTrackOption)
                    {
                        firstCRC = crc;
                    }
                }

                // Unchanged content skips playout unless the last preview type is Preview.
                if (InitSourceCRC == crc)
                {
                    Console.WriteLine("No need play~~~~~~~~~~");
                    if (AssCommon.LastPreviewType != PreviewType.Preview) return;
                }
                else
                {
                    // Changed content marks the project unsaved.
                    App.HasSaved = false;
                }

                InitSourceCRC = crc;
            }

            // Playout is skipped while the track item move controller is working.
            if (!Model.Track.TrackItemMoveController.IsWorking)
            {
                AnotarLogger.Info("do playout.");
                await PlayOutputVideo(output, obj as Model.Track.InitSourceParam);
            }
            else
            {
                AnotarLogger.Info("TrackItemMoveController.IsWorking");
            }
        }
    }
}
