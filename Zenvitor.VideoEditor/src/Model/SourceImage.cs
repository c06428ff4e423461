/*
 * Loads and maintains the image materials shown in the editor's source panel. It merges a locally
 * cached list of downloaded images with the cloud catalogue, builds the label tabs, and exposes a
 * sorted, filtered view over Items. LoadMaterial fills Items and LabelItems through the given
 * scheduler. The constructor subscribes to Items.Count so that each change recounts every label,
 * and the view filter reads checkedLabelId to pick which items show.
 */
using Zenvitor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.ViewModel;
using Newtonsoft.Json;
using ReactiveUI;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using ServiceStack;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Data;

namespace Zenvitor.VideoEditor.Model
{
    class SourceImage : SoureBase<DescriptionImage>
    {
        [JsonIgnore]
        public ReactiveCollection<DescriptionImage> DefaultItems { get; set; } = new ReactiveCollection<DescriptionImage>();

        public override string ToString()
        {
            return "images";
        }

        public override void LoadMaterial(IScheduler scheduler)
        {
            SourceImage sourceImages = null;
            if (File.Exists(SourceCategoryViewModel.PathImage))
            {
                sourceImages = File.ReadAllText(SourceCategoryViewModel.PathImage).JsonFromString<SourceImage>();
                if (sourceImages != null)
                {
                    // The matching items are counted first and then removed one at a time, so only
                    // cached items in the Valid state remain.
                    var removeCount = sourceImages.Items.Where(o => o.State != DlcState.Valid).Count();
                    for (int i = 0; i < removeCount; i++)
                        sourceImages.Items.Remove(sourceImages.Items.Where(o => o.State != DlcState.Valid).FirstOrDefault());
                    // The cached images are shown right away; if a cloud list is parsed below,
                    // Items is cleared and refilled with the same objects where they match.
                    Items.AddRangeOnScheduler(SetOrderIndex(sourceImages.Items.ToList()));
                }
            }

            LabelItems.ClearOnScheduler();
            // Label ids -1 and -3 are synthetic: -1 shows all items and -3 shows collected ones,
            // and both the view filter and LabelItemsCountChange test for these ids.
            LabelItems.AddOnScheduler(new LabelType(new CloudLabelItem() { Id = -1, Title = LanguageManager.Instance["type_all"] }) { IsChecked = true });
            LabelItems.AddOnScheduler(new LabelType(new CloudLabelItem() { Id = -3, Title = LanguageManager.Instance["type_collection"] }));//添加收藏

            var tags = CommonMaterial.GetLabelJson("cloud.effectType.image", "").FromJson<CloudLabelResponse>()?.Data?.Select(type => new LabelType(type));
            if (tags != null)
                LabelItems.AddRangeOnScheduler(tags);

            var itemsFront = sourceImages != null ? sourceImages.Items.ToArray() : new DescriptionImage[] { };


            // The application-level cloud JSON is preferred, and the catalogue is fetched by type
            // only when that value is null or empty.
            var jsonStr = App.ImageClouldJson ?? "";

            if(jsonStr=="")
            {
             jsonStr=CommonMaterial.GetMaterialJasonByType1("cloud.effectType.image", "");
            }
            
            var list = jsonStr.FromJson<CloudServerMaterialData>()?.List.Where(material => material.Type == "image").ToList();
            var cloudMaterials = list?.Select(material =>
            {
                // A cached object whose BaseItem equals the cloud material is reused, so its
                // download state carries over instead of a new DescriptionImage being built.
                var item = itemsFront.FirstOrDefault(cached => cached?.BaseItem == material);
                if (item != null)
                {
                    item.CompareInitialValue(material);
                    // Setting null first means the next assignment changes the value from null
                    // rather than from an equal material.
                    item.BaseItem = null;
                    item.BaseItem = material;
                    item.SetPropertyChanged(scheduler);
                    return item;
                }
                return new DescriptionImage(material, scheduler);
            });
            if (cloudMaterials != null)
            {
                Items.ClearOnScheduler();
                Items.AddRangeOnScheduler(SetOrderIndex(cloudMaterials.ToList()));
            }
            else
                LabelItemsCountChange();

            // Default items get an empty CloudItem so that BaseItem.Tags can be read by the filter
            // and the label counts.
            DefaultItems.Where(p => p.BaseItem == null).ForEach(p => p.BaseItem = new CloudItem() { Tags = new List<int>() });
            Items.AddRangeOnScheduler(DefaultItems);
            //保存素材
            ViewModelLocator.Instance.AreaSource.ObserveSaveMaterial(ToString());
        }

        public SourceImage()
        {
            CancellationTokenSource tokenSource = new CancellationTokenSource();
            //创建订阅
            this.WhenAnyValue(o => o.Items.Count).Subscribe(o => {
                // Every add or remove changes Count, so the per-label totals follow the
                // collection.
                LabelItemsCountChange();
            }, tokenSource.Token);
            View = CollectionViewSource.GetDefaultView(Items);
            // Collected images come first, newest first, and ties are broken by ascending
            // OrderIndex.
            View.SortDescriptions.AddRange(new[] { new SortDescription { PropertyName = "CollectedDateTime", Direction = ListSortDirection.Descending },
                    new SortDescription { PropertyName = "OrderIndex", Direction = ListSortDirection.Ascending }
            });

            View.Filter = o =>
            {
                // For example, with checkedLabelId 5 an item passes only if its tags contain 5;
                // with -3 it passes only if it is collected.
                return checkedLabelId == -1 || (o as DescriptionImage)?.BaseItem.Tags.Contains(checkedLabelId) ==true || (checkedLabelId == -3 && (o as DescriptionImage)?.IsCollected == true);
            };

            //注册语言改变的订阅
            LanguageManager.Instance.CurrentLanguageChanged.Subscribe(lang =>
            {
                LabelItems.ForEach(item => item.SetTitleName());
            }, tokenSource.Token);
        }

        public override IObservable<bool> IsCanDownloadAll()
        {
            // A value is emitted only when the collection changes: true while any item is still in
            // the None state.
            return Items.CollectionChangedAsObservable().Select(args =>
             {
                 return Items.Any(material => material.State == DlcState.None);
             });
        }

        public override void DownloadAll(string type)
        {
            base.DownloadAll(type);
            var labelType = LabelItems.FirstOrDefault(o => o.IsChecked);
            Items.Where(material => material.State == DlcState.None).ToArray().ForEach(async material =>
            {
                await material.DownloadCommand.Execute();
            });
        }

        public override void LabelItemsCountChange()
        {
            // The counts are updated through the dispatcher because the Count subscription and
            // scheduler calls may fire off the UI thread.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                LabelItems.ForEach(item =>
                {
                    if (item.BaseItem.Id == -1)
                    {
                        item.MaterialCount = Items.Count;
                    }
                    else if (item.BaseItem.Id == -3)
                    {
                        item.MaterialCount = Items.Where(p => p.IsCollected).Count();
                    }
                    else
                    {
                        item.MaterialCount = Items.Where(p => p.BaseItem.Tags.Contains(item.BaseItem.Id)).Count();
                    }
                });
            }));
        }

        public List<DescriptionImage> SetOrderIndex(List<DescriptionImage> descriptionBases)
        {
            int index = 0;
            // Valid items are numbered first, then the rest, in list order; states [None, Valid,
            // Valid] get indexes 2, 0, 1. The list is changed in place and returned.
            descriptionBases.Where(o => o.State == DlcState.Valid).ForEach(o => o.OrderIndex = index++);
            descriptionBases.Where(o => o.State != DlcState.Valid).ForEach(o => o.OrderIndex = index++);
            return descriptionBases;
        }
    }
}
