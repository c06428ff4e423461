/*
 * Keeps a selection of track items sorted by left position and reports the span they cover. It
 * also supplies the drag hooks that derived groups override; only Move does anything here.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Zenvitor.VideoEditor.Model.Track
{
    internal abstract class SelectedTrackItemsGroupBase
    {
        private List<TrackItem> items;
        public abstract bool HasMainTrack { get; }
        public string GroupName { get; set; } = "defult";

        /// <summary>
        /// Span from the first item's left to the last item's right edge. Example: lefts 10 and 40,
        /// with the last width 20, give 50. A null list gives 0.
        /// </summary>
        public double TrackWidth => Items?.LastOrDefault()?.TrackLeft.Value + Items?.LastOrDefault()?.TrackWidth.Value - Items?.FirstOrDefault()?.TrackLeft.Value ?? 0;

        public double TrackLeft => Items?.FirstOrDefault()?.TrackLeft.Value ?? 0;
        public List<TrackItem> Items
        {
            get
            {
                return items;
            }
            set
            {
                // Stores a sorted copy, so the first item is leftmost and the last is rightmost as
                // of assignment. Later moves don't re-sort, and null stays null.
                items = value?.OrderBy(item => item.TrackLeft.Value).ToList();
            }
        }

        public TrackItem MouseDownItem { get; set; }

        public virtual void BeginMove() { }

        /// <summary>
        /// Shifts every item by the same offset; Items must be set first.
        /// </summary>
        public virtual void Move(double offset)
        {
            this.Items.ForEach((item) =>
            {
                item.TrackLeft.Value = item.TrackLeft.Value + offset;
            });
        }

        public virtual void EndMove() { }

        public virtual void AdjustDragingRects(List<TrackItem> _allSegments,ITrack dragItemTrack, List<ITrack> tracks, Point mousePoint,List<double> pointPositions = null,double xOffset=0){ }

        public virtual void AdjustRects(List<ITrack> tracks, ITrack dragItemTrack) { }
    }
}
