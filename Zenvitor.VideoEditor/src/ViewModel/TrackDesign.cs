/*
 * Holds one track's view-model state: the bound Items, the selected Current object, the
 * SourceItems loaded from a saved file, and RelationItems, which maps bound objects to their
 * TrackItem. The members below resolve the selection and test the contents.
 */
using System.Collections.Generic;
using System.Linq;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.SubtitleEdit;
using Newtonsoft.Json;
using Reactive.Bindings;

namespace Zenvitor.VideoEditor.ViewModel
{
    /// <summary>
    /// 轨道设计 对应一个轨道的ViewModel
    /// </summary>
    public class TrackDesign
    {
        /// <summary>
        /// 绑定轨道里的元素
        /// </summary>
        public ReactiveCollection<object> Items { get; set; } = new ReactiveCollection<object>();

        /// <summary>
        /// 当前选中的元素
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<object> Current { get; set; } = new ReactiveProperty<object>();

        /// <summary>
        /// 保存的文件中的TrackItem,加载后添加到 RelationItems Items
        /// </summary>
        public List<object> SourceItems { get; set; } = new List<object>();

        /// <summary>
        /// 关系集合 - - 每次操作时同时更新绑定集合和关系集合，不符合双向绑定规则
        /// </summary>
        internal Dictionary<object, TrackItem> RelationItems = new Dictionary<object, TrackItem>();

        /// <summary>
        /// 获取当前正在编辑的TrackItem
        /// </summary>
        internal TrackItem CurrentEditingItem
        {
            get
            {
                // Every object set as Current must be a key in RelationItems, or the Dictionary
                // indexer throws KeyNotFoundException.
                return Current.Value == null ? null : RelationItems[Current.Value];
            }
        }

        /// <summary>
        /// Searches SourceItems, not Items, for the first selected TextItem or VideoTextItem, and
        /// is true when GetTextItem returns non-null for it.
        /// </summary>
        public bool IsOperatingText => (SourceItems.FirstOrDefault(o => (o is TextItem || o is VideoTextItem) && ((o as TrackItem).IsSelected.Value)) as TrackItem).GetTextItem() != null;

        internal bool IsIncludeSegment(SegmentBase segmentBase)
        {
            // Matches by OnlyId rather than by reference; a null segment gives false.
            if (segmentBase != null && Items.OfType<SegmentBase>().Any(o => o.OnlyId == segmentBase.OnlyId))
            {
                return true;
            }
            return false;
        }
    }
}
