using System;
using System.Windows.Media;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Zenvitor.VideoEditor.Infrastructure
{
    /// <summary>
    /// Menu entries that show a dot beside them.
    /// </summary>
    internal class MenuItemModelWithDot : MenuItemModel
    {
        public MenuItemModelWithDot(bool isSeparator = false) : base(isSeparator)
        {
        }

        [Reactive]
        public bool IsDotVisible { get; set; }
    }

    internal class MenuItemModelWithNumber : MenuItemModelWithDot
    {
        public MenuItemModelWithNumber(bool isSeparator = false) : base(isSeparator)
        {
        }

        [Reactive]
        public int? MessageCount { get; set; }
    }

    /// <summary>
    /// A top-level entry with its dot on the right. OnSubmenuOpened runs each time its submenu opens.
    /// </summary>
    internal class MenuItemModelWithRightDot : MenuItemModelWithDot
    {
        public MenuItemModelWithRightDot() : base(false)
        {
            SubmenuOpened = ReactiveCommand.Create(() => OnSubmenuOpened?.Invoke());
        }

        public Action OnSubmenuOpened { get; set; }
    }

    internal class MenuItemModelText : MenuItemModel
    {
        public MenuItemModelText() : base(false)
        {
        }

        [Reactive]
        public Brush TextBrush { get; set; }
    }

    internal class MenuItemModelImageText : MenuItemModelText
    {
    }
}
