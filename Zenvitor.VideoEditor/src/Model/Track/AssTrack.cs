/*
 * Gathers the subtitle contexts of the items on this single subtitle track and appends them to a
 * timeline in track order. Each item builds its context through its own ToTimeLine, and the track
 * then reads that context back from the item's AssContext field.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Helper;
using Newtonsoft.Json;
using ReactiveUI.Fody.Helpers;
using System.Collections.Generic;

namespace Zenvitor.VideoEditor.Model.Track
{
    class AssTrack : Track<AssItem>
    {
        [JsonIgnore]
        public List<AssContext> AssContexts;

        [IgnoreDataMember] public override TrackType Type => TrackType.Ass;
        [IgnoreDataMember] public override int MaxTrackCount => 1;

        [Reactive]
        [JsonIgnore]
        public bool IsVip { get; set; }

        public override TimeLine ToTimeLine(Size size, TimeLine timeLine, bool isTrackMuted = false, bool isOutput = false)
        {
            if (IsHidden)
            {
                return timeLine;
            }

            // The list is reused, so it is emptied first to keep repeated calls from piling up old
            // contexts.
            if (AssContexts == null) AssContexts = new List<AssContext>();
            else AssContexts.Clear();

            try
            {
                // Items placed left of zero are skipped, and the rest are sorted by start so the
                // contexts follow their order on the track.
                Items.OfType<AssItem>()
                    .Where(item => item.TrackLeft.Value >= 0)
                    .OrderBy(item => item.TrackLeft.Value)
                    .ToList()
                    .ForEach(item =>
                    {
                        item.ToTimeLine(size, timeLine, isTrackMuted);
                        AssContexts.Add(item.AssContext);
                    });

                // Contexts already on the timeline are kept, and these are added after them.
                timeLine.AssTrack = timeLine.AssTrack == null
                    ? AssContexts.ToArray()
                    : timeLine.AssTrack.Concat(AssContexts.ToArray()).ToArray();
            }
            catch (Exception)
            {
                // ignored
            }

            // If an exception was swallowed before the assignment above, the timeline comes back
            // with its AssTrack unchanged.
            return timeLine;
        }

        public AssTrack() : base()
        {
        }
    }
}
