/*
 * Overlay track that renders its overlay items in start order and appends each item's overlay
 * context to the shared timeline under one split index.
 */
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.Serialization;
using System.Windows;

namespace Zenvitor.VideoEditor.Model.Track
{
    internal class OverlayTrack : Track<OverlayItem>
    {
        /// <summary>
        /// Rebuilt on each ToTimeLine call; not serialized.
        /// </summary>
        [JsonIgnore] public List<SubVideoContext> OverlayContexts;

        public OverlayTrack()
            : base()
        {
        }

        [IgnoreDataMember] public override TrackType Type => TrackType.Overlay;
        [IgnoreDataMember] public override int MaxTrackCount => 2;

        public override TimeLine ToTimeLine(Size size, TimeLine timeLine, bool isTrackMuted = false, bool isOutput = false)
        {
            if (IsHidden)
                return timeLine;

            if (OverlayContexts == null)
                OverlayContexts = new List<SubVideoContext>();
            else
                OverlayContexts.Clear();

            try
            {
                var list = Items.OfType<OverlayItem>().Where(item => item.TrackLeft.Value >= 0D)
                    .OrderBy(item => item.TrackLeft.Value).Distinct().ToList();

                // One past the highest split index already on the timeline, reset to 0 above 7;
                // with indexes 0–3 present it is 4.
                var splitIndex = 0;
                if (timeLine.SubVideoTrack != null)
                    foreach (var subVideoContext in timeLine.SubVideoTrack)
                        if (subVideoContext.splitindex >= splitIndex)
                            checked { splitIndex = subVideoContext.splitindex + 1; }
                splitIndex = splitIndex > 7 ? 0 : splitIndex;

                list.ForEach(item =>
                {
                    // Every item gets the split index, which is set on the OverlayContext its
                    // ToTimeLine just built.
                    item.ToTimeLine(size, timeLine, isTrackMuted);
                    SubVideoContext itemSubVideo = new SubVideoContext();
                    itemSubVideo = item.OverlayContext;
                    itemSubVideo.splitindex = splitIndex;
                    OverlayContexts.Add(itemSubVideo);
                });

                // Assigned last, so when anything above throws, the timeline returns without this
                // track's contexts.
                timeLine.SubVideoTrack = timeLine.SubVideoTrack == null ? OverlayContexts.ToArray() : timeLine.SubVideoTrack.Concat(OverlayContexts.ToArray()).ToArray();
            }
            catch (Exception ex) { }
            
            return timeLine;
        }
    }
}
