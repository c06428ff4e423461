/*
 * Splits the selected clip at the position Progress as an undoable step. With layout switched off,
 * execution splits the selected item that spans Progress and adds the new piece to the track. It
 * then caps the transition of the last clip that ends before Progress to the split clip's width
 * and lays the track out once. Undo removes the added piece.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Model.Track;
using GuiLabs.Undo;

namespace Zenvitor.VideoEditor.Undo
{
    [System.CLSCompliant(false)]
    public class VideoTrackSplitAction:AbstractAction
    {
        internal VideoTrack track { get; set; }
        public double Progress { get; set; } = 0;

        internal TrackItem TrackItem { get; set; }

        private TrackItem NewItem { get; set; }

        protected override void ExecuteCore()
        {
            track.CanLayout = false;

            //找到上一个信息，设置转场的duration不能超过前后视频时长

            var frontBase = track.Items.OfType<VideoTrackBaseItem>()
                .OrderBy(item => item.TrackLeft.Value)
                .Where(item => (item.TrackLeft.Value + item.TrackWidth.Value) < this.Progress)
                .LastOrDefault();

            // The bounds are strict, so a Progress exactly at an item's start or end splits
            // nothing and leaves TrackItem null.
            var currentItem = track.Items.Where(b => b.IsSelected.Value)
                .FirstOrDefault(b => b.TrackLeft.Value < this.Progress && b.TrackLeft.Value + b.TrackWidth.Value > this.Progress);

            NewItem = currentItem?.Split(Progress);

            if (NewItem != null)
            {
                NewItem.TrackLeft.Value = currentItem.TrackLeft.Value + 1;
                track.AddRange(new List<TrackItem>() { NewItem});
            }

            if (frontBase != null && currentItem !=null && frontBase.TransitionItem != null)
            {
                // currentItem's width is read after Split. For example, a transition 500 wide with
                // 300 left after the split gives SetDuration(300).
                frontBase.TransitionItem.SetDuration(Math.Min(frontBase.TransitionItem.TrackWidth.Value,
                    Convert.ToInt64(currentItem.TrackWidth.Value)));
            }


            track.CanLayout = true;
            track.Layout();

            this.TrackItem = currentItem;
        }

        protected override void UnExecuteCore()
        {
            track.CanLayout = false;
            track.RemoveRange(new List<TrackItem>() { this.NewItem });
            track.CanLayout = true;
            track.Layout();
        }
    }
}
