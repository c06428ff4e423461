/*
 * Places clips on a track and finds their neighbours. AdjustTrackItem accepts a requested span
 * only when it overlaps no other clip, and only then writes the clip's left edge and duration.
 * NextItem and PreItem pick the nearest clip by left edge. The range methods move a batch into or
 * out of a track, update selection, and refresh the area below video tracks unless the track is a
 * video track.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.ViewModel;
using Zenvitor.VideoEditor.Infrastructure.Extension;


namespace Zenvitor.VideoEditor.Model.Track
{
    static class TrackExt
    {
        /// <summary>
        /// Returns false and leaves trackItem untouched when the span overlaps another item.
        /// trackItem itself is skipped by reference, so a clip may move within its own old span.
        /// Example: an item at 10 with width 5 covers 10 to 15, so a request at 15 with width 5
        /// fits.
        /// </summary>
        public static bool AdjustTrackItem(IEnumerable<TrackItem> Items,TrackItem trackItem, double trackleft, double trackwidth)
        {
            //-------防止trackItem在同一索引中与其他item堆叠放置--------
            var cross = Items.Where(item => item != trackItem)
                .FirstOrDefault(item =>
                {
                    Rect itemRect = new Rect(item.TrackLeft.Value, 0, item.TrackWidth.Value, 10);
                    // WPF IntersectsWith counts shared edges as a hit, so the spans are compared
                    // strictly: a clip may start exactly where another ends, or end exactly where
                    // another starts. Both rects have height 10, so only the horizontal span decides.
                    Rect requestedRect = new Rect(trackleft, 0, trackwidth, 10);
                    return itemRect.Left < requestedRect.Right && requestedRect.Left < itemRect.Right;
                });
            if (cross != null)
            {
                return false;
            }
            
            //----------------------------------------------------
            trackItem.TrackLeft.Value = trackleft;
            trackItem.SetDuration(trackwidth);
            return true;
        } 
        public static TrackItem NextItem(this ITrack track, TrackItem trackitem)
        {
            // Items whose left edge equals trackitem's are skipped; null comes back when nothing
            // lies to the right.
            return track.Items.Where(item1 => item1.TrackLeft.Value > trackitem.TrackLeft.Value).OrderBy(item1 => item1.TrackLeft.Value).FirstOrDefault();
        }
        public static TrackItem PreItem(this ITrack track, TrackItem trackitem)
        { 
            return track.Items.Where(item1 => item1.TrackLeft.Value < trackitem.TrackLeft.Value).OrderByDescending(item1 => item1.TrackLeft.Value).FirstOrDefault();
        }
        public static void RemoveRangeImpl(this ITrack track, List<TrackItem> items)
        {
            if (track != null)
            { 
                track.RemoveItemsToTrackWithNoAdjuest(items); 
            }

            // Deselects each removed item, rightmost first. This also runs when track is null.
            items.OrderByDescending(item => item.TrackLeft.Value).ForEach(item1 => TrackItem.DeselectThisCommand.Execute(item1).Subscribe());

            //删除贴纸、hand_write文字、录制添加音频时，刷新一下track相关界面
            if (!(track is VideoTrackBaseItem))
            {
                // A null track also reaches this refresh, since null is never a
                // VideoTrackBaseItem.
                ViewModelLocator.Instance.AreaOperating.UpdateVideoTracksBelow();
            }
        }
        public static void AddRangeImpl(this ITrack track, List<TrackItem> items)
        {
            if (track != null)
            {
                track.AddItemsToTrackWithNoAdjuest(items); 
            }
            // The whole batch goes to one command call, while removal deselects item by item.
            TrackItem.SelectThisCommand.Execute(items).Subscribe();

            //删除贴纸、hand_write文字、录制添加音频时，刷新一下track相关界面
            if (!(track is VideoTrackBaseItem))
            {
                ViewModelLocator.Instance.AreaOperating.UpdateVideoTracksBelow();
            }
        }
    }
}
