using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Zenvitor.VideoEditor.Model.Track;

namespace Zenvitor.VideoEditor.Model.Layout
{
    using Reactive.Bindings;

    /// <summary>
    /// A split-screen clip whose tiles each hold a material.
    /// </summary>
    internal class LayoutItem : TrackItem
    {
        public LayoutMaterialCollection MaterialItemCollection { get; } = new LayoutMaterialCollection();

        /// <summary>
        /// True while the layout has too few materials and shows its empty background.
        /// </summary>
        public bool IsLayoutItem { get; set; }

        public bool IsEditingLayout { get; set; }

        public Task UpdateTileGap()
        {
            return Task.CompletedTask;
        }
    }

    internal class LayoutMaterialCollection : ObservableCollection<LayoutTileItem>
    {
        public ObservableCollection<LayoutTileItem> TileMaterialItems => this;
    }

    internal class LayoutTileItem
    {
        public ReactiveProperty<bool> IsActive { get; } = new ReactiveProperty<bool>();
    }

    internal class LayoutModel
    {
        public LayoutModel(LayoutItem item)
        {
            Item = item;
        }

        public LayoutItem Item { get; }
    }

    internal class LayoutSourceParam
    {
        public LayoutModel Model { get; set; }
    }
}
