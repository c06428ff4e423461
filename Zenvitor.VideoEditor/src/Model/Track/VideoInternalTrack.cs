/*
 * Video track variant that reports its type as VideoInternal, inheriting construction and all
 * other behaviour from VideoTrack.
 */
using Zenvitor.VideoEditor.Infrastructure;
using System;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using ReactiveUI;

namespace Zenvitor.VideoEditor.Model.Track
{
    internal class VideoInternalTrack : VideoTrack
    {
        public VideoInternalTrack() : base()
        {

        }
        
        public override TrackType Type
        {
            get
            {
                return TrackType.VideoInternal;
            }

        }
    }
}
