/*
 * Contract for types that build their context menu as MenuItemModel entries.
 */
using System.Collections.Generic;

namespace Zenvitor.VideoEditor.Infrastructure {
    internal interface IContextMenu
    {
        IEnumerable<MenuItemModel> CreateContextMenu();
    }
}
