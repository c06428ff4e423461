/*
 * Keeps the audio items of one track, at most two such tracks, and turns them into audio entries
 * for the render timeline. The constructor wires two reactions. One is a speed command that speeds
 * up the item being edited so it ends before the next item, then asks the editing area to lay out
 * its sources again. The other copies the track's mute flag onto every item. AdjustTrackItem
 * places or resizes an item only where it overlaps no other item. ToTimeLine collects the audible
 * items in start order, tags them with a shared split index, and appends them after any audio
 * entries the timeline already holds.
 */
using Zenvitor.VideoEditor.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.Serialization;
using System.Windows;
using Newtonsoft.Json;
using ReactiveUI;
using Zenvitor.VideoEditor.Infrastructure;

namespace Zenvitor.VideoEditor.Model.Track
{
    using Reactive.Bindings;
    class AudioTrack : Track<AudioItem>
    {
        [JsonIgnore]
        public ReactiveCommand SpeedChangedCommand { get; set; } = new ReactiveCommand();

        [JsonIgnore] public List<AudioContext> AudioContexts;

        public AudioTrack() : base()
        {
            // The new speed scales the item's current span to the gap before the next item. For
            // example, width 10 at speed 1 with the next item starting 5 later gives 10 × 1 / 5 =
            // 2. The speed never drops below 0.2, and it is never lowered below the current value.
            // With no next item the speed is left as it is, but the layout refresh still runs.
            SpeedChangedCommand.Subscribe(p =>
            {
                var audio = TrackItem.EditingItem.Value as AudioItem;
                var next = this.NextItem(audio);
                if (next != null)
                {
                    var speed = (decimal)audio.TrackWidth.Value * audio.Speed.Value / (decimal)(next.TrackLeft.Value - audio.TrackLeft.Value);
                    speed = Math.Max(0.2m, speed);
                    audio.Speed.Value = Math.Max(audio.Speed.Value, speed);
                }
                ViewModel.ViewModelLocator.Instance.AreaOperating.LayoutInitSourceCommand.Execute(null);
            });

            // DistinctUntilChanged keeps repeated mute values from rewriting every item; the
            // subscription ends when Canceller is cancelled.
            this.WhenAnyValue(track => track.IsMuted).DistinctUntilChanged().Subscribe(value =>
            {
                foreach (var audioItem in Items.OfType<AudioItem>())
                {
                    audioItem.AudioInfo.IsMuted = value;
                }
            }, Canceller.Token);
        }

        [IgnoreDataMember]
        public override TrackType Type => TrackType.Audio;

        [IgnoreDataMember]
        public override int MaxTrackCount
        { get { return 2; } }

        public override bool AdjustTrackItem(TrackItem trackItem, double trackleft, double trackwidth)
        {

            // The moving item itself is excluded, so an item may be shifted within its own old
            // span. The rectangle height of 10 is arbitrary, since only the horizontal spans are
            // compared.
            var otherItem = Items.Where(item => item != trackItem).FirstOrDefault(item =>
            {
                var itemRect = new Rect(item.TrackLeft.Value, 0, item.TrackWidth.Value, 10);
                // WPF Rect.IntersectsWith counts touching edges as overlap, so the spans are
                // compared strictly: the candidate may start where a preceding item ends, or end
                // where a following item starts.
                var requestedRect = new Rect(trackleft, 0, trackwidth, 10);
                return itemRect.Left < requestedRect.Right && requestedRect.Left < itemRect.Right;
            });
            // On a clash the item keeps its old position and width, and the caller gets false.
            if (otherItem != null)
            {
                return false;
            }

            // The left edge is set before the duration, so SetDuration works from the new start.
            trackItem.TrackLeft.Value = trackleft;
            trackItem.SetDuration(trackwidth, -1, false);
            return true;
        }

        public static int ScriptAudioIndex { get; set; }

        public override TimeLine ToTimeLine(Size size, TimeLine timeLine, bool isTrackMuted = false, bool isOutput = false)
        {
            if (IsHidden)
            {
                return timeLine;
            }

            // A hidden track adds nothing. A muted track, or one with no audible unmuted item,
            // falls back to the base conversion instead of building audio entries.
            if (isTrackMuted ||
                    IsMuted ||
                    !Items.OfType<AudioItem>().Any() ||
                        Items.OfType<AudioItem>().All(item => item.HasAudio?.Value != true || (item.AudioInfo?.IsMuted ?? false)))
            {
                return base.ToTimeLine(size, timeLine, isTrackMuted, isOutput);
            }

            // The list is reused between calls and emptied first, so it only ever holds the
            // entries from the latest conversion.
            if (AudioContexts == null)
            {
                AudioContexts = new List<AudioContext>();
            }
            else
            {
                AudioContexts.Clear();
            }
            try
            {
                // Items with a negative start are dropped, and the rest are sorted by start so
                // their entries appear in timeline order.
                var audioItems = Items.OfType<AudioItem>()
                     .Where(item => item.HasAudio?.Value == true && item.AudioInfo?.IsMuted != true && item.TrackLeft.Value >= 0).OrderBy(item => item.TrackLeft.Value).Distinct()
                     .ToList();
                // The index is one past the highest split index already in the timeline. For
                // example, existing entries with 0 and 1 give 2, while a highest of 2 gives 3,
                // which wraps back to 0.
                int viceAudioTrackIndex = 0;
                if (timeLine.AudioTrack != null)
                {
                    foreach (var item in timeLine.AudioTrack)
                    {
                        if (item.splitindex >= viceAudioTrackIndex)
                        {
                            viceAudioTrackIndex = item.splitindex + 1;
                        }
                    }
                }

                viceAudioTrackIndex = viceAudioTrackIndex > 2 ? 0 : viceAudioTrackIndex;
                audioItems.ForEach(item =>
                {
                    // The item builds its own AudioContext here, and that context is read just
                    // below. Items without a file still run this call but add no entry.
                    item.ToTimeLine(size, timeLine, isTrackMuted, false);
                    if (item.HasFile)
                    {
                        var audioContext = new AudioContext();
                        audioContext = item.AudioContext;
                        audioContext.splitindex = viceAudioTrackIndex;
                        AudioContexts.Add(audioContext);
                    }
                });
                //将剩余时间轴的数据添加上
                if (timeLine.AudioTrack == null)
                {
                    timeLine.AudioTrack = AudioContexts.ToArray();
                }
                else
                {
                    // Entries from earlier tracks are kept, and this track's entries are appended
                    // after them.
                    timeLine.AudioTrack = timeLine.AudioTrack.Concat(AudioContexts.ToArray()).ToArray();
                }
            }
            catch (Exception e)
            {
            }
            return timeLine;
        }
    }
}
