/*
 * Specializes the text track as a subtitle track with a fixed track type and a limit of one track.
 */
using System;
using System.Runtime.Serialization;

namespace Zenvitor.VideoEditor.Model.Track
{
    class SubtitleTrack : TextTrack
    {
        /// <summary>
        /// Both computed properties are marked to stay out of serialized data.
        /// </summary>
        [IgnoreDataMember]
        public override TrackType Type
        {
            get { return TrackType.Subtitle; }
        }

        [IgnoreDataMember]
        public override int MaxTrackCount
        {
            get { return 1; }
        }
    }
}
