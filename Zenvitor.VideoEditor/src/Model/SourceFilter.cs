/*
 * Builds and maintains the catalog of video filters shown in the filter panel, along with its
 * label tabs and the count for each label. The constructor creates two fixed sets of built-in
 * filters from the FiltersEffect enumeration and sets up a sorted, label-filtered view over Items.
 * LoadMaterial fills Items from a saved JSON file merged with those built-ins. When App.SupportGL
 * is set and the cloud listing parses, it then replaces them with cloud materials placed between
 * the two built-in sets. SetOrderIndex assigns the OrderIndex used by the view's sort, and
 * LabelItemsCountChange recomputes the counts. Label ids -1 and -3 mean "all" and "collected"
 * consistently across the view filter, the counts and the label list.
 */
using Zenvitor.Infrastructure.Extension;
using Zenvitor.Media.AVS;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.Services;
using Zenvitor.VideoEditor.ViewModel;
using Newtonsoft.Json;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using ServiceStack;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;

namespace Zenvitor.VideoEditor.Model
{
    /// <summary>
    /// Item source for filter materials; its ToString key "filters" is what LoadMaterial hands to
    /// ObserveSaveMaterial at the end.
    /// </summary>
    class SourceFilter: SoureBase<DescriptionFilter>
    {
        /// <summary>
        /// Same collection as Items under another name; marked JsonIgnore so it is not written
        /// alongside Items.
        /// </summary>
        [JsonIgnore]
        public ReactiveCollection<DescriptionFilter> TypeItems
        {
            get { return Items; }
        }
        /// <summary>
        /// Maps an effect's name to the single tag id given to that built-in filter; it is static
        /// and replaced with a new dictionary by each constructor run.
        /// </summary>
        [JsonIgnore]
        public static Dictionary<string, int> FilterContrasts = new Dictionary<string, int>();
        public override string ToString()
        {
            return "filters";
        }

        /// <summary>
        /// Fills Items and LabelItems; the scheduler is handed to cloud-backed DescriptionFilter
        /// items so their change notifications are raised on it.
        /// </summary>
        public override void LoadMaterial(IScheduler scheduler)
        {
            // savedFilter stays null when the file is missing or parses to null, which selects the
            // built-ins-only path further down.
            SourceFilter savedFilter = null;
            List<DescriptionFilter> localItems = new List<DescriptionFilter>();
            
            if (File.Exists(SourceCategoryViewModel.PathFilter))
            {
                var json = File.ReadAllText(SourceCategoryViewModel.PathFilter);
                savedFilter = JsonExtension.JsonFromString<SourceFilter>(json,null, Newtonsoft.Json.DefaultValueHandling.Ignore);
                if (savedFilter != null)
                {

                    // Saved entries match a built-in when their Data, as a string, equals the
                    // effect's integer value, e.g. a saved Data of 7 matches the effect whose
                    // value is 7. Collected state is copied only from matches flagged as default
                    // material, and every match is removed so it is not added again as a
                    // downloaded item.
                    DefaultItems1.ForEach(o =>{
                        var element = savedFilter.Items.Where(p => p.Data.ToString() == ((int)o.Data).ToString()).ToList();
                        if (element != null)
                        {
                            element.ForEach(m =>
                            {
                                if (m.IsDefaultMaterial)
                                {
                                    o.IsCollected = m.IsCollected;
                                    o.CollectedDateTime = m.CollectedDateTime;
                                }
                                savedFilter.Items.Remove(m);
                            });
                        }
                    });

                    //去除 有内置的新鲜项
                    DefaultItems.ForEach(o => {
                        // Same merge for the second built-in set, so after both loops the saved
                        // list holds no entry whose Data matches any built-in effect.
                        var element = savedFilter.Items.Where(p => p.Data.ToString() == ((int)o.Data).ToString()).ToList();
                        
                        if (element != null)
                        {
                            element.ForEach(m=> {
                                // 本地收藏的 改变远程收藏为本地收藏
                                if (m.IsDefaultMaterial)
                                {
                                    o.IsCollected = m.IsCollected;
                                    o.CollectedDateTime = m.CollectedDateTime;
                                }
                                savedFilter.Items.Remove(m);
                            });
                        }
                    });

                    //自己定义的素材
                    localItems.AddRange(DefaultItems1);
                    //删除 默认素材
                    var removeCount = savedFilter.Items.Count(o => o.IsDefaultMaterial || o.State != DlcState.Valid);
                    // The count is taken first and then one matching entry is removed per pass,
                    // because removing while enumerating the same collection would throw; e.g. 3
                    // entries that are default or not Valid mean 3 removals, leaving only Valid
                    // downloaded materials.
                    for (int i = 0; i < removeCount; i++)
                        savedFilter.Items.Remove(savedFilter.Items.FirstOrDefault(o =>  o.IsDefaultMaterial ||  o.State!= DlcState.Valid));
                    //远程下载的素材
                    localItems.AddRange(savedFilter.Items);
                    //默认素材           
                    localItems.AddRange(DefaultItems);
                }
            }

            // Missing file or null result: only the two built-in sets are shown, in the same order
            // as the merged case without the downloaded part.
            if (savedFilter == null)
            {
                localItems.AddRange(DefaultItems1);
                localItems.AddRange(DefaultItems);
            }

            if (localItems.Count > 0)
            {
                // Every entry is Valid at this point, so the OrderIndex that SetOrderIndex assigns
                // simply follows list position.
                Items.AddRangeOnScheduler(SetOrderIndex(localItems));
            }

            // The label list is rebuilt from scratch; "all" (id -1, checked by default) and
            // "collection" (id -3) come first.
            LabelItems.ClearOnScheduler();
            LabelItems.AddOnScheduler(new LabelType(new CloudLabelItem(){Id=-1,Title= LanguageManager.Instance["type_all"] }) { IsChecked = true }/*0*/);
            LabelItems.AddOnScheduler(new LabelType(new CloudLabelItem() { Id = -3, Title = LanguageManager.Instance["type_collection"] })/*1*/);

            var labelJson = CommonMaterial.GetLabelJson("cloud.effectType.filter", "");
            // If parsing yields null, types stays null and neither label group from the service is
            // added, not even the filter2 labels.
            IEnumerable<LabelType> types = labelJson.FromJson<CloudLabelResponse>()?.Data?.Select(type => new LabelType(type));

            if (types != null)
            {
                // filter2 labels are inserted before the regular filter labels.
                IEnumerable<LabelType> filter2Types = CommonMaterial.GetLabelJson("cloud.effectType.filter2", "").FromJson<CloudLabelResponse>()?.Data?.Select(type => new LabelType(type));
                if (filter2Types != null)
                    LabelItems.AddRangeOnScheduler(filter2Types);
                LabelItems.AddRangeOnScheduler(types);
               
            }

            // These are the downloaded Valid items that survived the merge above. A cloud material
            // equal (by ==) to one of their BaseItems reuses that object instead of creating a new
            // item.
            var itemsFront = savedFilter?.Items.ToArray() ?? new DescriptionFilter[0];
            List<DescriptionFilter> cloudItems = null;
            IEnumerable<DescriptionFilter> filterItems = null;
            if (App.SupportGL)
            {
                // A cached listing in App.FilterClouldJson is preferred; null or empty falls back
                // to requesting the filter listing.
                string cloudjson = App.FilterClouldJson ?? "";
                if (cloudjson == "")
                    cloudjson = CommonMaterial.GetMaterialJasonByType1("cloud.effectType.filter", "");


                string filter2Json = CommonMaterial.GetMaterialJasonByType1("cloud.effectType.filter2", "");

                // Only materials of type "document" are kept. This sequence is lazy, so the
                // matching against itemsFront runs only when AddRange below enumerates it.
                filterItems = cloudjson.FromJson<CloudServerMaterialData>()?.List
                       .Where(material => material.Type == "document").Select(material =>
                       {
                           var oldItem = itemsFront.FirstOrDefault(item => item?.BaseItem == material);
                           if (oldItem != null)
                           {
                               // The reused item keeps its identity in Items. It is compared with
                               // the new material, given that material as BaseItem, and has its
                               // property changes raised on the scheduler.
                               oldItem.CompareInitialValue(material);

                               oldItem.BaseItem = null;
                               oldItem.BaseItem = material;
                               oldItem.SetPropertyChanged(scheduler);
                               return oldItem;
                           }
                           return new DescriptionFilter(material, scheduler);
                       });
                // The filter2 listing is materialized with ToList, so it becomes the list the
                // regular cloud filters are appended to, putting filter2 materials first.
                cloudItems = filter2Json.FromJson<CloudServerMaterialData>()?.List
                        .Where(material => material.Type == "document").Select(material =>
                        {
                            var oldItem = itemsFront.FirstOrDefault(item => item?.BaseItem == material);
                            if (oldItem != null)
                            {
                                oldItem.CompareInitialValue(material);

                                oldItem.BaseItem = null;
                                oldItem.BaseItem = material;
                                oldItem.SetPropertyChanged(scheduler);
                                return oldItem;
                            }
                            return new DescriptionFilter(material, scheduler);
                        }).ToList();

                // If the filter2 listing yields nothing parseable, cloudItems is null and the
                // regular cloud filters are dropped too, leaving the local Items from above in
                // place.
                if (cloudItems != null && filterItems != null)
                {
                    cloudItems.AddRange(filterItems);
                }

            }
            if (cloudItems != null)
            {
                // Cloud results replace the local list entirely, so downloaded saved items absent
                // from the cloud listing leave Items. E.g. 4 first built-ins, 10 cloud items (8
                // Valid) and 20 last built-ins are numbered 0–3, 4–11 for the Valid cloud items,
                // 12–13, then 14–33.
                Items.ClearOnScheduler();
                Items.AddRangeOnDispatcher(SetOrderIndex(cloudItems.ToList(),DefaultItems1.ToList(), DefaultItems.ToList()), default, null, DispatcherPriority.Normal);
            }
            else
           {
                // No cloud replacement took place, so the counts are refreshed from the local list
                // directly.
                LabelItemsCountChange();
            }
            ViewModelLocator.Instance.AreaSource.ObserveSaveMaterial(ToString());
        }

        /// <summary>
        /// Built-ins placed after cloud and downloaded items; filled by the constructor with every
        /// effect outside partLocal except None, Nervous and IIRblur.
        /// </summary>
        [JsonIgnore]
        public ReactiveCollection<DescriptionFilter> DefaultItems { get; set; } = new ReactiveCollection<DescriptionFilter>();

        /// <summary>
        /// Built-ins placed first; filled by the constructor with the effects named in partLocal.
        /// </summary>
        [JsonIgnore]
        public ReactiveCollection<DescriptionFilter> DefaultItems1 { get; set; } = new ReactiveCollection<DescriptionFilter>();

        /// <summary>
        /// Effect names that go to DefaultItems1; every other eligible effect goes to DefaultItems.
        /// </summary>
        [JsonIgnore]
        private List<string> partLocal = new List<string>() {
                            FiltersEffect.Vignette.ToString(),
                            FiltersEffect.G.ToString(),
                            FiltersEffect.EdgeFeather.ToString(),
                            FiltersEffect.Glow.ToString()
                        };

        [JsonIgnore]
        [Reactive]
        public bool IsLabelVisib { get; set; } = true;
        public SourceFilter()
        {
            
            {

                if (App.SupportGL)
                    Path.Combine(App.ResourceDir, @"Data\Filter\Shader");


                if (App.SupportGL)
                    Path.Combine(App.ResourceDir, @"Data\Filter\Shader1");

                // Each built-in filter gets the value for its name as its only tag, which is how
                // label filtering and counting place it; an eligible effect missing from this
                // dictionary makes the lookup below throw KeyNotFoundException.
                FilterContrasts = new Dictionary<string, int>
                    {
                        { FiltersEffect.Vignette.ToString(), 21},
                        { FiltersEffect.Nervous.ToString(), 39 },
                        { FiltersEffect.Glow.ToString(), 21},
                        { FiltersEffect.Vertigo.ToString(), 39 },
                        { FiltersEffect.IIRblur.ToString(), 37},
                        { FiltersEffect.Rgbnoise.ToString(), 41 },
                        { FiltersEffect.Distort0r.ToString(), 37},
                        { FiltersEffect.G.ToString(), 21},
                        { FiltersEffect.EdgeFeather.ToString(), 21},
                        { FiltersEffect.OldPicture.ToString(), 21},
                        { FiltersEffect.OilPainting.ToString(), 21},
                        { FiltersEffect.Emboss.ToString(), 41},
                        { FiltersEffect.Casting.ToString(), 41},
                        { FiltersEffect.Freezing.ToString(), 41},
                        { FiltersEffect.FrostedGlass.ToString(), 37},
                        { FiltersEffect.EdgeLight.ToString(), 41},
                        { FiltersEffect.EdgeLightGray.ToString(), 41},
                        { FiltersEffect.EdgeLightRed.ToString(), 41},
                        { FiltersEffect.EdgeLightBlue.ToString(), 41},
                        { FiltersEffect.EdgeLightGreen.ToString(), 41},
                        { FiltersEffect.OverExposure.ToString(), 41},
                        { FiltersEffect.Sketch.ToString(), 41}
                    };

                // Thumbnail for effects whose enum value is 100 or less; above 100, a jpg named
                // after the effect's description is used, e.g. description X gives
                // Data\Filter\X.jpg.
                string defaultThumb = Path.Combine(App.ResourceDir, @"Data\Filter\Ripples.png");

                // Eligible effects are ordered by enum value, and that list order is what
                // SetOrderIndex later numbers.
                DefaultItems1.AddRangeOnScheduler((from FiltersEffect p in Enum.GetValues(typeof(FiltersEffect))
                             where !(p == FiltersEffect.None || p == FiltersEffect.Nervous || p == FiltersEffect.IIRblur) && partLocal.Contains(p.ToString())
                             orderby (int)p
                             select p).Select(filter => new DescriptionFilter()
                             {
                                 Thumbnail = (int)filter > 100 ? Path.Combine(App.ResourceDir, @"Data\Filter\" + filter.GetDescription() + ".jpg") : defaultThumb,
                                 Name = filter.GetDescription()
                                 , IsDefaultMaterial = true,
                                 BaseItem = new CloudItem()
                                 {
                                     Tags = new List<int>() { FilterContrasts[filter.ToString()] }
                                 },
                                 State = DlcState.Valid,
                                 CanDownload = false,
                                 
                                 Data = filter
                             }).Where(des => des != null).ToArray());

                // State Valid with CanDownload false keeps built-ins out of DownloadAll, which
                // only picks items in state None.
                DefaultItems.AddRangeOnScheduler((from FiltersEffect p in Enum.GetValues(typeof(FiltersEffect))
                                                  where !(p == FiltersEffect.None || p == FiltersEffect.Nervous || p == FiltersEffect.IIRblur) && !partLocal.Contains(p.ToString())
                                                  orderby (int)p
                                                  select p).Select(filter => new DescriptionFilter()
                                                  {
                                                      Thumbnail = (int)filter > 100 ? Path.Combine(App.ResourceDir, @"Data\Filter\" + filter.GetDescription() + ".jpg") : defaultThumb,
                                                      Name = filter.GetDescription()
                                                    ,
                                                      IsDefaultMaterial = true,
                                                      BaseItem = new CloudItem()
                                                      {
                                                          Tags = new List<int>() { FilterContrasts[filter.ToString()] }
                                                      },
                                                      State = DlcState.Valid,
                                                      CanDownload = false,
                                                      Data = filter
                                                  }).Where(des => des != null).ToArray());


                CancellationTokenSource disposer = new CancellationTokenSource();
                // Every change of Items.Count recomputes the label counts, so filling or clearing
                // Items updates them without an explicit call.
                this.WhenAnyValue(o => o.Items.Count).Subscribe(o =>
                {
                    LabelItemsCountChange();
                }, disposer.Token);

                // Sort and filter are set on the default view of Items, so they apply to every
                // binding that uses that default view.
                View = CollectionViewSource.GetDefaultView(Items);


                // Items with a later CollectedDateTime come first; items with the same
                // CollectedDateTime, such as never-collected ones, fall back to OrderIndex.
                View.SortDescriptions.AddRange(new[]  {
                    new SortDescription(){PropertyName="CollectedDateTime", Direction =ListSortDirection.Descending },
                    new SortDescription(){PropertyName="OrderIndex", Direction =ListSortDirection.Ascending }
                });

                // checkedLabelId is read each time the view evaluates an item: -1 shows
                // everything, -3 the collected items, and any other id the items tagged with it.
                View.Filter = o => checkedLabelId == -1 || (o as DescriptionFilter).BaseItem.Tags.Contains(checkedLabelId) || (checkedLabelId == -3 && (o as DescriptionFilter).IsCollected);


                // Label titles are re-read from the language manager whenever the language
                // changes.
                LanguageManager.Instance.CurrentLanguageChanged.Subscribe(lang =>
                {
                    LabelItems.ForEach(item => { item.SetTitleName(); });
                }, disposer.Token);
            }
        }

        /// <summary>
        /// Emits only on collection changes, each time reporting whether any item is still in state
        /// None; nothing is emitted before the first change.
        /// </summary>
        public override IObservable<bool> IsCanDownloadAll()
        {
            return Items.CollectionChangedAsObservable().Select(args => Items.Any(material => material.State == DlcState.None));
        }
        /// <summary>
        /// The None items are snapshotted with ToArray before starting downloads. Each download is
        /// started without being awaited, so this method returns before any download completes.
        /// </summary>
        public override void DownloadAll(string type)
        {
            base.DownloadAll(type);
            var collectLabel = LabelItems.FirstOrDefault(o => o.IsChecked);


            Items.Where(material => material.State == DlcState.None).ToArray().ForEach(material => DownloadItem(material));



            async Task DownloadItem(DescriptionFilter material)
            {

                await material.DownloadCommand.Execute(false);
            }
        }

        /// <summary>
        /// Runs later on the UI dispatcher, so the counts reflect Items as it is when the callback
        /// runs, not when this method is called.
        /// </summary>
        public override void LabelItemsCountChange()
        {
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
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
                   else item.MaterialCount = Items.Where(p => p.BaseItem.Tags.Contains(item.BaseItem.Id)).Count();
               });
           }));
        }

        /// <summary>
        /// Numbers all items in one continuous sequence: firstItems, then Valid items of the main list,
        /// then its other items, then lastItems. The returned order keeps each list's own order.
        /// Example: 4, then 2 Valid plus 1 other, then 10 give 0–3, 4–5, 6 and 7–16.
        /// </summary>
        public List<DescriptionFilter> SetOrderIndex( List<DescriptionFilter> descriptionBases, List<DescriptionFilter> firstItems = null, List<DescriptionFilter> lastItems = null)
        {
            List<DescriptionFilter> items = new List<DescriptionFilter>();
            var index = 0;
            if (firstItems!=null)
            {
                firstItems.ForEach(o =>
                {
                    o.OrderIndex = index; ;
                    index++;
                });
                items.AddRange(firstItems);
            }

            // Two passes over the same list give Valid items the lower numbers even when
            // interleaved: for [None A, Valid B], B gets 0 and A gets 1, yet the list is returned
            // as A, B.
            descriptionBases.Where(o => o.State == DlcState.Valid).ForEach(o =>
            {
                o.OrderIndex = index; ;
                index++;
            });
            descriptionBases.Where(o => !(o.State == DlcState.Valid)).ForEach(o =>
            {
                o.OrderIndex = index;
                index++;
            });
            items.AddRange(descriptionBases);
            if (lastItems != null)
            {
                lastItems.ForEach(o =>
                {
                    o.OrderIndex = index; ;
                    index++;
                });
                items.AddRange(lastItems);
            }
            return items;
        }
    }
}
