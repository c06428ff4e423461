/*
 * Static helpers for OperatingViewModel's reactive bindings. Most are null-tolerant checks over an
 * OutputMedia and its tracks, such as whether a split is possible at a position, plus small
 * selectors for track items. Others act on shared static state: OutputMedia.Current,
 * TrackItem.EditingItem, WindowMainViewModel.SettingOpen and the BehaviorHelper usage records.
 * Several take a Unit argument they never read, so each can serve as a callback with a fixed
 * parameter list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Model.Track;
using static Zenvitor.VideoEditor.Services.PlayerService;
using Zenvitor.VideoEditor.SubtitleEdit;
using ReactiveUI;

namespace Zenvitor.VideoEditor.ViewModel
{
    using Reactive.Bindings;
    internal partial class OperatingViewModel : ReactiveObjectEx, IViewFor<PlayerServer>
    {
        private static bool HasDescriptions(List<DescriptionBase> descriptions)
        {
            // A null list and an empty list both give false.
            return descriptions != null && descriptions.Any();
        }

        private static void ResetCurrentOutputMedia()
        {
            // Replaces the shared media with a new instance rather than clearing the old one, so
            // anything observing Current sees the change.
            OutputMedia.Current.Value = new OutputMedia();
        }

        private static ReadOnlyReactiveProperty<bool> GetIsEmpty(OutputMedia media)
        {
            // A null media yields null rather than a property, so callers must handle a missing
            // value.
            return media?.IsEmpty;
        }

        private static ReactiveProperty<bool> GetIsEmptyByHidden(OutputMedia media)
        {
            return media?.IsEmptyByHidden;
        }

        private static bool CanSplitAt(double pos, Unit unit, OutputMedia outputMedia)
        {
            // True when any track reports it can split at pos; null media or a null item list
            // gives false.
            return outputMedia?.Items?.Any(track => track.CanSplit(pos)) ?? false;
        }

        private static bool Negate(bool value)
        {
            return !value;
        }

        private static bool IsNotBlank(string text)
        {
            return !string.IsNullOrWhiteSpace(text);
        }

        private static bool CanSplitSelectedAt(double pos, Unit unit, OutputMedia outputMedia)
        {
            // First pass over video tracks only: a selected VideoItem must strictly contain pos,
            // meaning TrackLeft < pos < TrackLeft + TrackWidth. With left 100 and width 50, pos
            // 120 passes while 100 and 150 fail. Items whose lower-cased file name contains "flv"
            // never count.
            var hasSelectedVideo = outputMedia?.Items?.Any(track =>
            {
                var videoTrack = track as VideoTrack;
                if (videoTrack == null)
                {
                    return false;
                }
                return videoTrack.Items?.OfType<VideoItem>()
                                 .Where(b => b.IsSelected.Value)
                                 .Any(b => b.TrackLeft.Value < pos && b.TrackLeft.Value + b.TrackWidth.Value > pos && !b.FileName.ToLower().Contains("flv")) ?? false;
            }) ?? false;
            if (hasSelectedVideo)
            {
                return true;
            }

            // Reached only when no video item matched: the same containment and "flv" rules are
            // applied to selected FrameImageItems on image tracks.
            return outputMedia?.Items?.Any(track =>
            {
                var imageTrack = track as ImageTrack;
                if (imageTrack == null)
                {
                    return false;
                }
                return imageTrack.Items?.OfType<FrameImageItem>()
                                 .Where(b => b.IsSelected.Value)
                                 .Any(b => b.TrackLeft.Value < pos && b.TrackLeft.Value + b.TrackWidth.Value > pos && !b.FileName.ToLower().Contains("flv")) ?? false;
            }) ?? false;
        }

        private static bool IsItemSelected(TrackItem item)
        {
            return item.IsSelected.Value;
        }

        private static bool IsBeforeEndWithoutEditItem(double pos, Unit unit, OutputMedia outputMedia, IEditable editItem)
        {
            // pos must lie below the product of duration and frame rate, and no item may be in
            // editing. With Duration 10 and FrameRate 30 the limit is 300, so 299.5 passes and 300
            // fails.
            return (double)(outputMedia.Duration.Value * TrackBasedObject.FrameRate.Value) > pos && editItem == null;
        }

        private static void RecordSliderAdjustment(object sender)
        {
            // The slider's Tag names the adjustment; a sender that is not a Slider, or has no tag,
            // records nothing.
            var tag = (string)(sender as Slider)?.Tag;
            if (tag == null)
            {
                return;
            }
            // Tags must match these strings exactly. The colour tags share one key and store the
            // tag itself as the value, textOpacity stores a fixed "1", and any other tag is
            // ignored.
            switch (tag)
            {
                case "contracst":
                case "highlight":
                case "saturation":
                case "brightness":
                case "hue":
                case "shadow":
                    Zenvitor.VideoEditor.Helper.BehaviorHelper.FunctionUsing.SetData("color_adjusted", tag);
                    break;
                case "textOpacity":
                    Zenvitor.VideoEditor.Helper.BehaviorHelper.FunctionUsing.SetData("text_opacity_adjusted", "1");
                    break;
            }
        }

        private static void SetRecCloudDirectory(string directory)
        {
            // A null or empty directory leaves the stored setting unchanged.
            if (!string.IsNullOrEmpty(directory))
            {
                WindowMainViewModel.SettingOpen.RecCloudDir.Value = directory;
            }
        }

        private static void SetTextDesignable(bool isPreviewTextMotion)
        {
            if (TrackItem.EditingItem.Value == null)
            {
                return;
            }
            // Only text items are touched; while text motion is being previewed the segment is
            // made non-designable, and otherwise designable.
            if (TrackItem.EditingItem.Value is TextItem || TrackItem.EditingItem.Value is VideoTextItem)
            {
                var segment = (AssCommon.GetTextItem(TrackItem.EditingItem.Value).DescriptionBase.Value as DescriptionText).CacheSegment.Value as SegmentText;
                // A cached segment that is not a SegmentText yields null here and is skipped.
                if (segment != null)
                {
                    segment.IsDesignable.Value = !isPreviewTextMotion;
                }
            }
        }

        private static ITransition GetTransitionSender(IObservedChange<ITransition, TransitionItem> change)
        {
            return change.Sender;
        }

        private static IEnumerable<TrackItem> GetTrackItems(ITrack track)
        {
            return track.Items;
        }

        private static double GetTrackLeft(TrackItem item)
        {
            return item.TrackLeft.Value;
        }

        private static double GetTotalDuration(ITrack track)
        {
            return track.TotalDuration;
        }

        private static bool IsTrackItemsControl(DependencyObject element)
        {
            // The match is ordinal and case-sensitive; an element that is not an ItemsControl
            // gives false.
            return string.Equals((element as ItemsControl)?.Name, "TrackItemsControl", System.StringComparison.Ordinal);
        }

        private static void StoreTempLeftValues(ITrack track)
        {
            // Only video tracks are handled: each item's current TrackLeft is kept in
            // TrackItemTempLeftValue. Other track types are left as they are.
            if (track is VideoTrack)
            {
                foreach (TrackItem item in track.Items)
                {
                    var baseItem = item as VideoTrackBaseItem;
                    baseItem.TrackItemTempLeftValue = baseItem.TrackLeft.Value;
                }
            }
        }

        private static void SetSubtitleSelfEditorValue(TrackItem item)
        {
            AssCommon.SetSelfEditorValue(item as SubtitleItem);
        }

        private static async Task ConvertSelectedAudioToTextAsync(AudioTrack track)
        {
            // Only the first selected audio item is converted; if none is selected, nothing is
            // awaited.
            var selected = track?.Items?.OfType<AudioItem>().FirstOrDefault(b => b.IsSelected.Value);
            if (selected != null)
            {
                await selected.ToTextAsync();
            }
        }

        private static async Task ConvertSelectedVideoToTextAsync(VideoTrack track)
        {
            // Same rule as the audio version: the first selected VideoItem only.
            var selected = track?.Items?.OfType<VideoItem>().FirstOrDefault(b => b.IsSelected.Value);
            if (selected != null)
            {
                await selected.ToTextAsync();
            }
        }

        private static void RecordTextToAudioLength(TextItem selectedTextItem)
        {
            // The value recorded is the length of the item's text data, as a string.
            Zenvitor.VideoEditor.Helper.BehaviorHelper.TextAudioConvert.SetData("Text2AudioConvertLength", selectedTextItem.GetTextData().Length.ToString());
        }

        private static bool IsWithinTextLimit(TextItem selectedTextItem)
        {
            // CheckLimited returns true for valid text (1 to 500 characters). The call waits
            // synchronously on the task.
            return selectedTextItem.CheckLimited(selectedTextItem.GetTextData()).Result;
        }
    }
}
