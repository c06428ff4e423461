/*
 * Image track that turns its media items into timeline entries and, through an older path, into an
 * audio mixing script. ToTimeLine renders each item in start order. It then gathers the sub-video
 * contexts the items produced and adds them to the shared timeline under one split index, chosen
 * after the indexes already there. The track's mute flag is pushed into each frame image item's
 * audio settings, which ToAudioScript reads when it builds its script. Editing operations split
 * the selected item, convert dropped video items to this track's type and add zoom descriptions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Windows;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Model.Export;
using GuiLabs.Undo;
using Newtonsoft.Json;
using ReactiveUI;

namespace Zenvitor.VideoEditor.Model.Track
{
    internal class ImageTrack : Track<DesignableMediaItem>
    {
        /// <summary>
        /// Rebuilt on each ToTimeLine call from the items' sub-video contexts, in start order; it
        /// is not serialized.
        /// </summary>
        [JsonIgnore] public List<SubVideoContext> SubVideoContexts;

        public ImageTrack()
        {
            // Keeps every FrameImageItem's audio mute in step with the track; repeats of the same
            // value are skipped, and the subscription ends when Canceller is cancelled.
            this.WhenAnyValue(track => track.IsMuted).DistinctUntilChanged().Subscribe(value =>
            {
                Items.OfType<FrameImageItem>().ForEach(item =>
                {
                    item.AudioInfo.IsMuted = value;
                });
            },Canceller.Token);
        }

        [IgnoreDataMember] public override TrackType Type => TrackType.Image;
        [IgnoreDataMember] public override int MaxTrackCount => 3;
        
        [MethodImpl(MethodImplOptions.Synchronized)]
        [Obsolete]
        public string ToAudioScript(bool isTrackMuted = false)
        {
            // No script is built, and the shared index is left unchanged, when either mute flag is
            // set, there is no FrameImageItem, or none of them has unmuted audio.
            if (isTrackMuted || IsMuted ||
                !Items.OfType<FrameImageItem>().Any() ||
                Items.OfType<FrameImageItem>().All(item => item.HasAudio?.Value != true || (item.AudioInfo?.IsMuted ?? false)) )
                return string.Empty;
          
            try
            {
                // Walks audible items in start order, carrying the end of the previous clip; a gap
                // becomes a BlankAudio_wx line of that length. Clips at 0–100 and 150–200 give the
                // first clip, BlankAudio_wx(50), then the second clip.
                var audiolines = Items
                    .OfType<FrameImageItem>()
                    .Where(item => (item.HasAudio?.Value ?? false) && item.AudioInfo?.IsMuted != true)
                    .OrderBy(item => item.TrackLeft.Value)
                    .Aggregate(new {pos = 0d, result = new List<string>()}, (args, item) =>
                    {
                        var list = args.result;
                        if (item.TrackLeft.Value > args.pos)
                        {
                            list.Add($"BlankAudio_wx({Convert.ToInt32(item.TrackLeft.Value - args.pos)})");
                        }

                        var audioline = string.Empty;
                        // A file listed in OutputMedia.DuplicateClips is referred to by Item3 of
                        // its entry instead of its quoted base64-prefixed name; the other
                        // arguments match, with inner clip times divided by 1,000,000.
                        if (OutputMedia.DuplicateClips.ContainsKey(item.FileName))
                        {
                            // Duplicate prefix + Start_time + Clip Duration
                            var val = OutputMedia.DuplicateClips[item.FileName];
                            audioline =
                            FormattableString.Invariant($"Audio_wx1({val.Item3}, {(double)item.OriginalDuration.Value}, {item.innerClipTime.Start_time / 1000000f}, {item.innerClipTime.Clip_duration / 1000000f}, {Convert.ToDouble(item.Speed.Value)}, 1, {item.AudioInfo.Volume.Value}, {item.AudioInfo.FadeIn.Value}, {item.AudioInfo.FadeOut.Value})");

                        }
                        else{
                        audioline =
                            FormattableString.Invariant($"Audio_wx({"\"" + item.FileName.GetBase64PrefixString() + "\""}, {(double)item.OriginalDuration.Value}, {item.innerClipTime.Start_time / 1000000f}, {item.innerClipTime.Clip_duration / 1000000f}, {Convert.ToDouble(item.Speed.Value)}, 1, {item.AudioInfo.Volume.Value}, {item.AudioInfo.FadeIn.Value}, {item.AudioInfo.FadeOut.Value})");
                        }
                        list.Add(audioline);
                        return new {pos = item.TrackLeft.Value + item.TrackWidth.Value, result = list};
                    }).result;
             
                // Blank lines are dropped, each line gets a \+ prefix, and the list always starts
                // with BlankAudio_wx(0).
                var lines = string.Join(
                    Environment.NewLine,
                        audiolines.Where(s => !string.IsNullOrWhiteSpace(s))
                            .Select(s => $"\\+{s}")
                            .StartWith("BlankAudio_wx(0)")
                    );

                // The last MixAudio argument depends on the shared index: 0 gives 1 - 1/2 = 0.5, 1
                // gives about 0.667; checked makes an int overflow throw.
                return
                    FormattableString.Invariant($"{ClipName} = MixAudio(audioclip{Environment.NewLine}\\, {lines}{Environment.NewLine}\\, {1 - 1f / (checked(AudioTrack.ScriptAudioIndex + 2))})");
            }
            finally
            {
                // Runs whether building succeeded or threw, so each call past the early return
                // advances the shared index by one.
                AudioTrack.ScriptAudioIndex = checked(AudioTrack.ScriptAudioIndex + 1);
            }
        }

        public override TimeLine ToTimeLine(
          Size size,
          TimeLine timeLine,
          bool isTrackMuted = false,
          bool isOutput = false)
        {
            if (IsHidden)
                return timeLine;
            // An empty track uses the base behaviour and leaves SubVideoContexts as it was.
            if (!Items.OfType<DesignableMediaItem>().Any())
                return base.ToTimeLine(size, timeLine, isTrackMuted, isOutput);
            if (SubVideoContexts == null)
                SubVideoContexts = new List<SubVideoContext>();
            else
                SubVideoContexts.Clear();
            try
            {
                // Items placed before zero are left out; the rest are rendered in start order,
                // each reference once.
                var list = Items.OfType<DesignableMediaItem>().Where(item => item.TrackLeft.Value >= 0D).OrderBy(item => item.TrackLeft.Value).Distinct().ToList();
                int splitIndex = 0;

                // The split index is one past the highest already on the timeline and wraps to 0
                // above 7: existing 0 and 2 give 3, an existing 7 gives 8 and then 0.
                if (timeLine.SubVideoTrack != null)
                    foreach (var subVideoContext in timeLine.SubVideoTrack)
                    if (subVideoContext.splitindex >= splitIndex) 
                        checked { splitIndex = subVideoContext.splitindex + 1; }
                splitIndex = splitIndex > 7 ? 0 : splitIndex;
                list.ForEach(item => {
                    item.ToTimeLine(size, timeLine, isTrackMuted);
                    // Only contexts with a media path take the track's split index; the others are
                    // added as the item left them.
                    if (item.SubVideoContext.header.path!=null)
                    {
                        var itemSubVideo = new SubVideoContext();
                        itemSubVideo = item.SubVideoContext;
                        itemSubVideo.splitindex = splitIndex;
                        SubVideoContexts.Add(itemSubVideo);

                    }
                    else
                    {
                        SubVideoContexts.Add(item.SubVideoContext);
                    }
                  
                });
              
                // Assigned last, so when anything above throws, the exception is dropped and the
                // timeline returns without this track's contexts.
                timeLine.SubVideoTrack = timeLine.SubVideoTrack == null ? SubVideoContexts.ToArray() : timeLine.SubVideoTrack.Concat(SubVideoContexts.ToArray()).ToArray();
            }
            catch (Exception)
            {
            }
            return timeLine;
        }

        /// <summary>
        /// Splits the selected FrameImageItem lying strictly across progress and returns it, or
        /// null when there is none.
        /// </summary>
        public override TrackItem SplitAndHolding(double progress)
        {
            var item = Items.Where(_ => _.IsSelected.Value && _ is FrameImageItem).FirstOrDefault(_ => _.TrackLeft.Value < progress && _.TrackLeft.Value + _.TrackWidth.Value > progress);
            if (item != null)
            {

                // Collected before the split and then pushed right by the first new item's width.
                // For example, an item at 0–100 split at 40 yields a new item 30 wide, and a later
                // item at 120 moves to 150.
                var items = Items.Where(_ => _.TrackLeft.Value >= progress).ToArray();
                var newitems = item?.SplitAndHolding(progress);

                if (newitems?.Length > 0)
                {
                    items.ForEach(_ => _.TrackLeft.Value += newitems[0].TrackWidth.Value);
                    // The new items are added through one recorded action, so undo removes them
                    // together.
                    var action = new AddItemAction<List<TrackItem>>(AddRange, RemoveRange, newitems.ToList());
                    App.ActionManager.RecordAction(action);

                    TrackItem.SelectThisCommand.Execute(newitems.FirstOrDefault())
                        .Subscribe();
                }
                
            }
            return item;
        }

        public override bool HasChild(TrackItem item)
        {
            if (item is ZoomTrackItem)
            {
                // A zoom item counts as a child when its host item does.
                return base.HasChild((item as ZoomTrackItem).HostItem);
            }
            return base.HasChild(item);
        }
        public override void Delete()
        {
            Items.OfType<MediaExtensionItem>().ForEach(item => item.Delete());
            base.Delete();
        }

        public override void Drop(Point getPosition)
        {
            // Dragged video and video-image items are recreated as this track's item type from
            // their description, with their settings copied over.
            var canConvertDragingItems = DragingTrackItems.Where(dragingItem => dragingItem is VideoImageItem || dragingItem is VideoItem);
            var convertDragingVideoItem = new List<TrackItem>();
            if (canConvertDragingItems == null)
            {
            }
            else
            {
                canConvertDragingItems.ForEach(dragingItem =>
                {
                    var item = TrackItem.CreateTrackItemDirect(Type, dragingItem.DescriptionBase.Value);
                    (item as MediaExtensionItem).CopyFrom(dragingItem as MediaExtensionItem);
                    convertDragingVideoItem.Add(item);
                });
            }

            // When at least one was converted, the dragged list holds only the converted items.
            if (convertDragingVideoItem.Count > 0)
            {
                DragingTrackItems.Clear();
                DragingTrackItems.AddRange(convertDragingVideoItem);
            }

            base.Drop(getPosition);
        }

        public void AddZoom(double pointPosition)
        {
            var item = (DesignableMediaItem) TrackItem.SelectedItems.OfType<DesignableMediaItem>().FirstOrDefault();
            if (item != null)
            {

                // If the position one unit earlier lies outside the item's span, the width is
                // subtracted. For an item at 100 with width 50, 120 stays 120 (119 is inside), but
                // 200 becomes 150 (199 is outside).
                if (!(item.TrackLeft.Value <= (pointPosition - 1.0) && (pointPosition - 1.0) < item.TrackLeft.Value + item.TrackWidth.Value))
                    pointPosition -= item.TrackWidth.Value;

                TrackItem.SelectThisCommand.Execute(item).Subscribe();

                // The description is placed at an offset from the item's left edge, 20 in the
                // first case above, and opened for editing.
                TrackItem.ToEditItem.Value = item.AddDescriptionToTrack(null, pointPosition - item.TrackLeft.Value);
            }
        }
    }
}
