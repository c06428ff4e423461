/*
 * A menu entry model for data binding that holds display flags, text and localization keys,
 * command wiring, three icon states and a child list for submenus. The constructor fills in
 * defaults and builds one pipeline per icon state. Each pipeline converts the raw icon value into
 * a read-only ImageSource property. The pipelines are added to the inherited Disposer, so
 * disposing the model stops all of them together.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reactive.Disposables;
using ReactiveUI;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ReactiveUI.Fody.Helpers;
using System.Reactive.Linq;
using Zenvitor.VideoEditor.Converters.Types;

namespace Zenvitor.VideoEditor.Infrastructure
{
    internal class MenuItemModel : ReactiveObjectEx
    {
        /// <summary>
        /// One shared instance is returned on every access, so a change to its properties shows in
        /// every menu that uses it.
        /// </summary>
        public static MenuItemModel Separator { get; } = new MenuItemModel(true);

        public MenuItemModel(IEnumerable<MenuItemModel> items) : this(items, false)
        {
        }

        public MenuItemModel(bool isSeparator = false) : this(null, isSeparator)
        {
        }

        private MenuItemModel(IEnumerable<MenuItemModel> initialChildren, bool isSeparator)
        {
            // A ReactiveList passed in is used as-is, so later edits to that list show up in
            // Children. Any other sequence is copied into a new list.
            this.Children = initialChildren as ReactiveList<MenuItemModel> ?? new ReactiveList<MenuItemModel>(initialChildren);
            this.IsSeparator = isSeparator;
            // Separators start disabled and every other item starts enabled.
            this.IsEnabled = !isSeparator;
            this.IsVisible = true;
            this.PreseveHeight = 20;
            this.PreseveStretch = Stretch.None;
            // On every IconNormal change, a fresh converter turns the value into an ImageSource.
            // The `as` cast gives null when the result is not an ImageSource, and ToPropertyEx
            // publishes the result as IconNormalData.
            this.WhenAnyValue(model => model.IconNormal)
                .Select(o => new SvgImageSourceConverter(false, false).ConvertFrom(o) as ImageSource)
                .ToPropertyEx(this, model => model.IconNormalData)
                .DisposeWith(Disposer);
            // Same pipeline as IconNormal, feeding IconHoverData.
            this.WhenAnyValue(model => model.IconHover)
                .Select(o => new SvgImageSourceConverter(false, false).ConvertFrom(o) as ImageSource)
                .ToPropertyEx(this, model => model.IconHoverData)
                .DisposeWith(Disposer);
            // Same pipeline as IconNormal, feeding IconDownData.
            this.WhenAnyValue(model => model.IconDown)
                .Select(o => new SvgImageSourceConverter(false, false).ConvertFrom(o) as ImageSource)
                .ToPropertyEx(this, model => model.IconDownData)
                .DisposeWith(Disposer);
        }
        public ReactiveList<MenuItemModel> Children { get; }

        public bool IsSeparator { get; }

        [Reactive]
        public double PreseveHeight { get; set; }

        [Reactive]
        public Stretch PreseveStretch { get; set; }

        [Reactive]
        public bool IsVisible { get; set; }

        [Reactive]
        public bool IsEnabled { get; set; }

        [Reactive]
        public bool IsCheckable { get; set; }

        [Reactive]
        public bool IsChecked { get; set; }

        [Reactive]
        public string Text { get; set; }

        [Reactive]
        public string TextKey { get; set; }

        [Reactive]
        public string ToolTip { get; set; }

        [Reactive]
        public string ToolTipKey { get; set; }

        [Reactive]
        public string InputGestureText { get; set; }

        [Reactive]
        public object IconNormal { get; set; }

        /// <summary>
        /// Has no setter. Its value comes only from the IconNormal pipeline wired in the
        /// constructor.
        /// </summary>
        [ObservableAsProperty]
        public ImageSource IconNormalData { get; }

        [Reactive]
        public object IconHover { get; set; }

        [ObservableAsProperty]
        public ImageSource IconHoverData { get; }

        [Reactive]
        public object IconDown { get; set; }

        [ObservableAsProperty]
        public ImageSource IconDownData { get; }

        [Reactive]
        public ICommand SubmenuOpened { get; set; }

        [Reactive]
        public ICommand Command { get; set; }

        [Reactive]
        public object CommandParameter { get; set; }

        [Reactive]
        public IInputElement CommandTarget { get; set; }

        [Reactive]
        public bool IsPictureVisible { get; set; }

        [Reactive]
        public bool IsShowVIP { get; set; }
    }
}
