/*
 * Timeline marker with a default yellow colour. Position is a frame count, and the constructor's
 * subscription keeps PositionTime formatted as hours:minutes:seconds.frame using
 * TrackBasedObject.FrameRate.
 */
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Model.Track;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;

namespace Zenvitor.VideoEditor.Model
{
    class MarkdownPoint : ReactiveObjectEx
    {
        [Reactive]
        public string MarkdownColor { get; set; }

        [Reactive]
        public double Position { get; set; }

        [Reactive]
        public string PositionTime { get; set; }

        [Reactive]
        public string Title { get; set; }

        [Reactive]
        public string Tag { get; set; }

        public MarkdownPoint()
        {
            MarkdownColor = "#FFF8D951";

            this.WhenAnyValue(item => item.Position).Subscribe(value =>
            {
                // Frames are divided by the frame rate, and the remainder within the second is
                // turned back into a frame number. At 30 fps, 95 gives 3.1667 s and then
                // "00:00:03.05". Days are not shown.
                var time = new TimeSpan(Convert.ToInt64(Convert.ToDecimal(value) / TrackBasedObject.FrameRate.Value * 10000000));
                this.PositionTime = $"{time.Hours:d2}:{Convert.ToInt32(time.Minutes):d2}:{Convert.ToInt32(time.Seconds):d2}.{Convert.ToInt16(time.Ticks%10000000M*TrackBasedObject.FrameRate.Value/10000000):d2}";
            });
        }

        private void PositionAction(double value)
        {
            var time = new TimeSpan(Convert.ToInt64(Convert.ToDecimal(value) / TrackBasedObject.FrameRate.Value * 10000000));
            this.PositionTime = $"{time.Hours:d2}:{Convert.ToInt32(time.Minutes):d2}:{Convert.ToInt32(time.Seconds):d2}.{Convert.ToInt16(time.Ticks % 10000000M * TrackBasedObject.FrameRate.Value / 10000000):d2}";
        }
    }
}
