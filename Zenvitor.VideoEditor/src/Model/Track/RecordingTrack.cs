/*
 * Audio track type for recorded items, reporting the recording track type and a track count of
 * one. Its drag helper snaps a proposed left edge to the left edge of an existing recording item
 * that the proposed edge falls at or before the end of.
 */
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Zenvitor.VideoEditor.Model.Track
{
    internal class RecordingTrack : AudioTrack
    {
        [JsonIgnore]
        public List<AudioContext> RecordContexts;

        [IgnoreDataMember]
        public override TrackType Type
        {
            get { return TrackType.Recording; }
        }

        [IgnoreDataMember]
        public override int MaxTrackCount
        {
            get { return 1; }
        }

        /// <summary>
        /// Scans recording items from rightmost left edge down and returns the left of the first
        /// whose right edge reaches leftPoint, else leftPoint; e.g. items 0–10 and 20–25: 22 gives
        /// 20, 12 gives 20, 30 gives 30.
        /// </summary>
        public double AdjustDragingRect(double leftPoint)
        {  
            return StaticTrackItems.OfType<RecordingItem>().OrderByDescending(p => p.TrackLeft.Value).
                 FirstOrDefault(trackitem => (trackitem.TrackLeft.Value + trackitem.TrackWidth.Value) >= leftPoint)?.TrackLeft.Value ?? leftPoint;
        }
    }
}
