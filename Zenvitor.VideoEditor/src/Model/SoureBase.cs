/*
 * Holds one category of materials and runs how it is filtered, selected and placed on the
 * timeline. Items holds the materials, and LabelItems and LabelItems2 hold two levels of labels.
 * The refresh methods record the checked label's id in checkedLabelId, then refresh View,
 * LabelView and Label2View. Derived categories fill in the empty virtual hooks for loading,
 * counting and download-all. AddSelectedItemsToTrack reads the current selection and hands it to
 * TrackItemMoveController at the playhead.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Windows;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.ViewModel;
using Newtonsoft.Json;
using ReactiveUI;

namespace Zenvitor.VideoEditor.Model
{
    using Reactive.Bindings;

    /// <summary>
    /// Base of every material category: the items, their labels, the filtered view and the
    /// selection. checkedLabelId is the id of the checked label (-1 all, -3 favourites).
    /// </summary>
    internal class SoureBase<T> : ReactiveObjectEx, ISourceBase where T : class
    {
        /// <summary>
        /// Starts at -1 so nothing is narrowed until a label is checked; only LabelDataRefresh and
        /// Label2DataRefresh write it here.
        /// </summary>
        protected int checkedLabelId = -1;

        public SoureBase()
        {
            // IsCanDownloadAll is a virtual call made from the base constructor, so an override
            // runs before the derived constructor body; the base stream returns false, which keeps
            // download-all disabled.
            DownloadAllCommand = ReactiveUI.ReactiveCommand.Create<string>(DownloadAll, IsCanDownloadAll());
        }

        public ReactiveCollection<T> Items { get; } = new ReactiveCollection<T>();

        [JsonIgnore]
        public ReactiveCollection<LabelType> LabelItems { get; } = new ReactiveCollection<LabelType>();

        [JsonIgnore]
        public ReactiveCollection<LabelType> LabelItems2 { get; } = new ReactiveCollection<LabelType>();

        [JsonIgnore]
        public ReactiveProperty<LabelType> MusicLabelCurrent2 { get; } = new ReactiveProperty<LabelType>();

        [JsonIgnore]
        public ICollectionView View { get; set; }

        [JsonIgnore]
        public ICollectionView LabelView { get; set; }

        [JsonIgnore]
        public ICollectionView Label2View { get; set; }

        [JsonIgnore]
        public ReactiveProperty<T> Current { get; } = new ReactiveProperty<T>();

        [JsonIgnore]
        public ReactiveProperty<bool> IsSelected { get; } = new ReactiveProperty<bool>();

        [JsonIgnore]
        public ReactiveProperty<bool> IsClassification { get; } = new ReactiveProperty<bool>();

        [JsonIgnore]
        public ReactiveProperty<string> Thumb { get; set; } = new ReactiveProperty<string>();

        [JsonIgnore]
        public ReactiveProperty<string> ThumbHover { get; set; } = new ReactiveProperty<string>();

        [JsonIgnore]
        public ReactiveProperty<string> ThumbDown { get; set; } = new ReactiveProperty<string>();

        [JsonIgnore]
        public ReactiveCommand<string[]> AddCommands { get; } = new ReactiveCommand<string[]>();

        [JsonIgnore]
        public ReactiveUI.ReactiveCommand<string, Unit> DownloadAllCommand { get; protected set; }

        [JsonIgnore]
        public string Name => ToString();

        protected void RaisePropertyChanged(string propertyName)
        {
            IReactiveObjectExtensions.RaisePropertyChanged(this, propertyName);
        }

        public virtual void LoadMaterial(IScheduler scheduler)
        {
        }

        public virtual IObservable<bool> IsCanDownloadAll()
        {
            return Observable.Return(false);
        }

        public virtual void DownloadAll(string type)
        {
        }

        public virtual void LabelItemsCountChange()
        {
        }

        /// <summary>
        /// Filters the view by the checked label.
        /// </summary>
        public virtual void LabelDataRefresh()
        {
            // With no checked label, or a checked label without a BaseItem, the id falls back to
            // -1, the "all" label.
            checkedLabelId = LabelItems.FirstOrDefault(o => o.IsChecked)?.BaseItem?.Id ?? -1;
            View?.Refresh();
        }

        /// <summary>
        /// Switches the top label (LabelItems2): the sub labels, the view and the counts follow it,
        /// starting again from the "all" sub label.
        /// </summary>
        public virtual void Label2DataRefresh()
        {
            checkedLabelId = -1;
            // Checks only the sub label whose BaseItem id is -1 and unchecks every other one,
            // including any label that has no BaseItem.
            LabelItems.ForEach(label => label.IsChecked = label.BaseItem?.Id == -1);
            // Null when no top label is checked.
            MusicLabelCurrent2.Value = LabelItems2.FirstOrDefault(o => o.IsChecked);
            LabelView?.Refresh();
            View?.Refresh();
            // Runs after both views are refreshed, so derived counts are taken from the new
            // filter.
            LabelItemsCountChange();
        }

        public virtual void ClearSelection()
        {
            // Only items that implement ISelectable are cleared; other item types are left as they
            // are.
            Items.OfType<ISelectable>().ToList().ForEach(selectable => selectable.IsSelected.Value = false);
            Current.Value = null;
        }

        public virtual bool Contains(object item)
        {
            // False for null or for an object that is not a T.
            return item is T t && Items.Contains(t);
        }

        public virtual void AddRange(List<T> items)
        {
            // A null list is ignored; items are added one at a time through AddOnScheduler, in
            // list order.
            items?.ForEach(item => Items.AddOnScheduler(item));
        }

        public virtual void RemoveRange(List<T> items)
        {
            items?.ForEach(item => Items.RemoveOnScheduler(item));
        }

        /// <summary>
        /// Puts the given item, or the selected items in view order, on the tracks at the playhead.
        /// </summary>
        public virtual void AddSelectedItemsToTrack(DescriptionBase selectedItem = null, bool isRightClickOnDlc = false)
        {
            // An explicit item wins. Otherwise the selected items are taken in View order, so the
            // view's sorting and filtering decide which items go and in what order; View must be
            // set when selectedItem is null.
            var descriptions = selectedItem != null
                ? new List<DescriptionBase> { selectedItem }
                : View.OfType<DescriptionBase>().Where(item => item.IsSelected.Value).ToList();
            // Nothing selected means no drop and no tips.
            if (descriptions.Count == 0)
            {
                return;
            }
            App.ActionManager.RunWithOutUndo(() =>
            {
                // The drop point is the operating area's playhead position on x, with y at 0.
                var position = new Point(ViewModelLocator.Instance.AreaOperating.PointPosition, 0);
                TrackItemMoveController.CreateDropItemsAndPutDown(descriptions, position, true, true, isRightClickOnDlc);
            });
            GlobalVariable.StrikeTip("");
            GlobalVariable.StrikeVipTip();
        }
    }
}
