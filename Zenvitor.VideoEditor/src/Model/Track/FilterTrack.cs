/*
 * Keeps the filter items of one track, at most two such tracks, and adds their filter contexts to
 * the render timeline. Each item, in order of start, is asked to build its context. The context is
 * then given the track's layer, and it is appended after any filter entries already present.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using Zenvitor.VideoEditor.Helper;
using Newtonsoft.Json;
using Zenvitor.VideoEditor.Infrastructure;
using Reactive.Bindings;
using ReactiveUI;
using Zenvitor.VideoEditor.Infrastructure.Extension;

namespace Zenvitor.VideoEditor.Model.Track
{
    class FilterTrack : Track<FilterItem>
    {

        /// <summary>
        /// Reused between calls and emptied first, so it holds only the contexts from the latest
        /// conversion.
        /// </summary>
        [JsonIgnore]
        public List<FilterContext> FilterContexts;

        public FilterTrack() : base()
        {
        }


        [IgnoreDataMember]
        public override TrackType Type => TrackType.Filter;

        [IgnoreDataMember]
        public override int MaxTrackCount => 2;

        public override TimeLine ToTimeLine(Size size, TimeLine timeLine, bool isTrackMuted = false, bool isOutput = false)
        {


            if (IsHidden)
            {
                return timeLine;
            }

            if (FilterContexts == null)
            {
                FilterContexts = new List<FilterContext>();
            }
            else
            {
                FilterContexts.Clear();
            }
            try
            {

                // Items with a negative start are left out, and the rest are sorted by start.
                var filterItems = Items.OfType<FilterItem>()
                    .Where(item => item.TrackLeft.Value >= 0).OrderBy(item => item.TrackLeft.Value).Distinct()
                    .ToList();
                //获取特效轨道的索引作为特效层级
                var grade = (timeLine.SubVideoTrack?.Count() > 0 ? timeLine.SubVideoTrack?.Count() : 0) ?? 0;
                //根据顺序存入临时变量，将来给所有filtertrack
                filterItems.ForEach(item =>
                {
                    // ToTimeLine fills the item's FilterContext, which must exist before the layer
                    // is assigned on the next line.
                    item.ToTimeLine(size, timeLine, isTrackMuted, false);
                    item.FilterContext.grade = grade;
                    // Contexts marked with type −1 are left out of the timeline.
                    if (item.FilterContext.type != -1)
                        FilterContexts.Add(item.FilterContext);
                });
                //根据顺序赋值FilterContext给timline的filtertrack
                if (timeLine.FilterTrack == null)
                {
                    timeLine.FilterTrack = FilterContexts.ToArray();
                }
                else
                {
                    timeLine.FilterTrack = timeLine.FilterTrack.Concat(FilterContexts.ToArray()).ToArray();
                }
            }
            catch (System.Exception e)
            {
            }
            return timeLine;
        }
    }
}
