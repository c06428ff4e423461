/*
 * Builds the overlay material list from three sources: the built-in OverlayEffect values, an
 * optional saved JSON file and a cloud material list, and keeps label tabs with per-label counts
 * for it. The constructor creates the two built-in groups, sets the view's sort and filter, and
 * recounts labels whenever Items changes size. LoadMaterial copies saved favourite state onto the
 * built-ins, rebuilds the label tabs, then replaces Items with the cloud materials. In every
 * rebuild, DefaultItems1 comes first, saved or cloud items come next and DefaultItems comes last,
 * and SetOrderIndex numbers that order.
 */
using Zenvitor.Infrastructure.Extension;
using Zenvitor.Media.AVS;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.View;
using Zenvitor.VideoEditor.ViewModel;
using log4net;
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
using System.Reactive.Subjects;
using System.Threading;
using System.Windows;
using System.Windows.Data;

namespace Zenvitor.VideoEditor.Model
{
    internal class SourceOverLay : SoureBase<DescriptionOverlay>
    {
        /// <summary>
        /// Exposes Items under a typed name and is excluded from JSON.
        /// </summary>
        [JsonIgnore]
        public ReactiveCollection<DescriptionOverlay> TypeItems
        {
            get
            {
                return Items;
            }
        }

        /// <summary>
        /// This key is also passed to ObserveSaveMaterial at the end of LoadMaterial.
        /// </summary>
        public override string ToString()
        {
            return "overlays";
        }
        /// <summary>
        /// Runs in stages: restore from the saved file or fall back to the built-ins, rebuild the
        /// labels, then replace Items with the cloud list when that list parses.
        /// </summary>
        public override void LoadMaterial(IScheduler scheduler)
        {
            string logText = "load overlay begin!";
            AnotarLogger.Info(logText);
            SourceOverLay savedOverlay = null;
            var materialInfoList = new List<DescriptionOverlay>();
            if (File.Exists(SourceCategoryViewModel.PathOverlay))
            {
                string savedJson = File.ReadAllText(SourceCategoryViewModel.PathOverlay);
                // A null result sends control to the fallback below, as if no file existed.
                savedOverlay = savedJson.JsonFromString<SourceOverLay>();
                if (savedOverlay != null)
                {
                    // A saved entry matches a built-in when its Data text equals the enum's
                    // integer text, so enum value 10 matches a saved Data that prints "10".
                    // Favourite state is copied only from saved entries flagged as default, but
                    // every match is removed so the built-in is not listed twice.
                    this.DefaultItems1.ForEach(o =>
                    {
                        // ToList takes a snapshot first, since removing from savedOverlay.Items
                        // while enumerating the live Where query would throw.
                        var currDefauls = savedOverlay.Items.Where(p => p.Data.ToString() == ((int)o.Data).ToString()).ToList();
                        currDefauls?.ForEach(m =>
                        {
                            if (m.IsDefaultMaterial)
                            {
                                o.IsCollected = m.IsCollected;
                                o.CollectedDateTime = m.CollectedDateTime;
                            }
                            savedOverlay.Items.Remove(m);
                        });
                    });
                    this.DefaultItems.ForEach(o =>
                    {
                        var currDefauls = savedOverlay.Items.Where(p => p.Data.ToString() == ((int)o.Data).ToString()).ToList();
                        currDefauls?.ForEach(m =>
                        {
                            if (m.IsDefaultMaterial)
                            {
                                o.IsCollected = m.IsCollected;
                                o.CollectedDateTime = m.CollectedDateTime;
                            }
                            savedOverlay.Items.Remove(m);
                        });
                    });
                    materialInfoList.AddRange(DefaultItems1);
                    // Counts saved entries that are default or not Valid and removes one per pass.
                    // For example, a count of 2 gives two FirstOrDefault removals, leaving only
                    // valid downloaded items.
                    var defaultCount = savedOverlay.Items.Where(o => o.IsDefaultMaterial || o.State != DlcState.Valid).Count();
                    for (int i = 0; i < defaultCount; i++)
                    {
                        savedOverlay.Items.Remove(savedOverlay.Items.FirstOrDefault(o => o.IsDefaultMaterial || o.State != DlcState.Valid));
                    }
                    // The remaining saved items sit between the two built-in groups.
                    materialInfoList.AddRange(savedOverlay.Items);
                    materialInfoList.AddRange(DefaultItems);
                }
            }
            // No file or an unreadable file leaves only the built-ins.
            if (savedOverlay == null)
            {
                materialInfoList.AddRange(DefaultItems1);
                materialInfoList.AddRange(DefaultItems);
            }
            if (materialInfoList.Count > 0)
            {
                // OrderIndex is the secondary sort key of View, so it preserves this concatenation
                // order.
                Items.AddRangeOnScheduler(SetOrderIndex(materialInfoList));
            }
            // Label ids -1 and -3 are the "all" and "collection" ids the View filter tests. "All"
            // starts checked.
            this.LabelItems.ClearOnScheduler();
            this.LabelItems.AddOnScheduler(new LabelType(new CloudLabelItem()
            {
                Id = -1,
                Title = LanguageManager.Instance["type_all"],
            })
            {
                IsChecked = true
            });
            this.LabelItems.AddOnScheduler(new LabelType(new CloudLabelItem()
            {
                Id = -3,
                Title = LanguageManager.Instance["type_collection"],
            }));
            // Server labels are appended after the two fixed tabs. A null response leaves just
            // those two.
            var labels = CommonMaterial.GetLabelJson("cloud.effectType.superposition", "").FromJson<CloudLabelResponse>()?.Data
                ?.Select(type => new LabelType(type));
            if (labels != null)
            {
                this.LabelItems.AddRangeOnScheduler(labels);
            }

            // These are the saved items left after filtering. A cloud material equal to one of
            // their BaseItems reuses that object, so its local state survives.
            var itemsFront = savedOverlay?.Items.ToArray() ?? new DescriptionOverlay[0];
            // A cached cloud JSON string is preferred. The cloud list is fetched only when no
            // cached string exists.
            string allJson = App.OverLayClouldJson ?? "";
            if (allJson == "")
            {
                allJson = CommonMaterial.GetMaterialJasonByType1("cloud.effectType.superposition", "");
            }
            // Only materials of type "document" are kept. The Select is deferred, so matching and
            // object creation happen when the list is added below.
            var items = allJson.FromJson<CloudServerMaterialData>()?.List
                .Where(material => material.Type == "document").Select(material =>
                {
                    var matchItem = itemsFront.FirstOrDefault(item => item?.BaseItem == material);
                    if (matchItem != null)
                    {
                        // CompareInitialValue receives the cloud material before BaseItem is
                        // replaced with it.
                        matchItem.CompareInitialValue(material);
                        matchItem.BaseItem = null;
                        matchItem.BaseItem = material;
                        matchItem.SetPropertyChanged(scheduler);
                        return matchItem;
                    }
                    else
                    {
                        return new DescriptionOverlay(material, scheduler);
                    }
                });
            // When the cloud list parses, it replaces the saved user items entirely. The built-in
            // groups stay in place around it.
            if (items != null)
            {
                materialInfoList.Clear();
                Items.ClearOnScheduler();
                materialInfoList.AddRange(DefaultItems1);
                materialInfoList.AddRange(items);
                materialInfoList.AddRange(DefaultItems);
                Items.AddRangeOnScheduler(SetOrderIndex(materialInfoList));
            }
            else
            {
                // Only this branch recounts labels explicitly. Count changes in the other branch
                // trigger the recount through the subscription set in the constructor.
                LabelItemsCountChange();
            }
            // Registers the "overlays" category for saving.
            ViewModelLocator.Instance.AreaSource.ObserveSaveMaterial(this.ToString());
            logText = "load overlay end!";
            AnotarLogger.Info(logText);
        }

        /// <summary>
        /// 系统自带的素材
        /// </summary>
        [JsonIgnore] public ReactiveCollection<DescriptionOverlay> DefaultItems { get; set; } =
            new ReactiveCollection<DescriptionOverlay>();
        /// <summary>
        /// Holds the built-ins whose enum names are listed in partLocal. LoadMaterial places them
        /// ahead of all other items.
        /// </summary>
        [JsonIgnore] public ReactiveCollection<DescriptionOverlay> DefaultItems1 { get; set; } =
            new ReactiveCollection<DescriptionOverlay>();

        [JsonIgnore] [Reactive] public bool IsLabelVisib { get; set; } = true;
        /// <summary>
        /// These enum names decide which of the two built-in groups a value joins.
        /// </summary>
        [JsonIgnore]
        List<string> partLocal = new List<string>() { "Overlay10", "Overlay25", "Overlay26" };
        public SourceOverLay()
        {
            var dir = Path.Combine(App.ResourceDir, "Data\\Overlay\\Video");
            var thumbDir = Path.Combine(App.ResourceDir, "Data\\Overlay\\small-overlays/None.jpg");
            // Every enum value except None and the partLocal names becomes a built-in item. Its
            // Name and thumbnail file come from the enum's description, and Data holds the enum
            // itself.
            DefaultItems.AddRangeOnScheduler(
                Enum.GetValues(typeof(OverlayEffect)).Cast<OverlayEffect>().Where(p=> p!= OverlayEffect.None &&!partLocal.Contains(p.ToString()))
                    .Select(filter =>
                    {
                        var desc = filter.GetDescription();
                        return new DescriptionOverlay()
                        {
                            BaseItem = new CloudItem()
                            {
                                Tags = new List<int>()
                            {
                                (int)CloudMaterialTag.Normal
                            },
                            },
                            Thumbnail = Path.Combine(App.ResourceDir, "Data\\Overlay\\small-overlays\\") + desc + ".jpg",
                            Name = desc,
                            State = DlcState.Valid,
                            IsDefaultMaterial = true,
                            CanDownload = false,
                            Data = filter
                        };
                    }).Where(overlay => overlay != null)
                    .ToArray());
            // Same construction as above, restricted to the partLocal names.
            DefaultItems1.AddRangeOnScheduler(
                Enum.GetValues(typeof(OverlayEffect)).Cast<OverlayEffect>().Where(p => p != OverlayEffect.None && partLocal.Contains(p.ToString()))
                    .Select(filter =>
                    {
                        var name = filter.GetDescription();
                        return new DescriptionOverlay()
                        {
                            BaseItem = new CloudItem()
                            {
                                Tags = new List<int>()
                                {
                                    (int)CloudMaterialTag.Normal
                                },
                            },
                            Thumbnail = Path.Combine(App.ResourceDir, "Data\\Overlay\\small-overlays\\") + name + ".jpg",
                            Name = name,
                            State = DlcState.Valid,
                            IsDefaultMaterial = true,
                            CanDownload = false,
                            Data = filter
                        };
                    }).Where(overlay => overlay != null)
                    .ToArray());
            var _cts = new CancellationTokenSource();
            // Any change in Items.Count recounts every label.
            this.WhenAnyValue(o => o.Items.Count).Subscribe(o =>
            {
                LabelItemsCountChange();
            }, _cts.Token);
            // Collected items sort newest first by CollectedDateTime. Ties, such as all
            // uncollected items, fall back to OrderIndex.
            View = CollectionViewSource.GetDefaultView(Items);
            View.SortDescriptions.AddRange(new[]
            {
                new SortDescription
                {
                    PropertyName = "CollectedDateTime",
                    Direction = ListSortDirection.Descending
                },
                new SortDescription
                {
                    PropertyName = "OrderIndex",
                    Direction = ListSortDirection.Ascending
                }
            });
            // The filter shows every item for -1, items tagged with the checked label id, or
            // collected items for -3.
            View.Filter = o =>
            checkedLabelId == -1 || (o as DescriptionOverlay).BaseItem.Tags.Contains(checkedLabelId) || (checkedLabelId == -3 && (o as DescriptionOverlay).IsCollected);
            // A language switch refreshes the title of every label.
            LanguageManager.Instance.CurrentLanguageChanged.Subscribe(lang =>
            {
                LabelItems.ForEach(item =>
                {
                    item.SetTitleName();
                });
            }, _cts.Token);
        }

        /// <summary>
        /// Emits only after the collection changes, then emits whether any item is still
        /// undownloaded (State None).
        /// </summary>
        public override IObservable<bool> IsCanDownloadAll()
        {
            return Items.CollectionChangedAsObservable().Select(args => Items.Any(material => material.State == DlcState.None));
        }
        public override void DownloadAll(string type)
        {
            base.DownloadAll(type);
            var label = LabelItems.FirstOrDefault(o => o.IsChecked);
            // Takes a snapshot with ToArray because downloads change item states. Each command is
            // started without the loop waiting for it.
            Items.Where(material => material.State == DlcState.None).ToArray().ForEach(async material =>
            {
                await material.DownloadCommand.Execute(false);
            });
        }
        /// <summary>
        /// Posts the recount to the UI dispatcher, so the counts update after the call returns
        /// rather than immediately.
        /// </summary>
        public override void LabelItemsCountChange()
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                LabelItems.ForEach(item =>
                {
                    if (item.BaseItem.Id == (int)CloudMaterialTag.All)
                    {
                        item.MaterialCount = Items.Count;
                    }
                    else if (item.BaseItem.Id == (int)CloudMaterialTag.MyFavourite)
                    {
                        item.MaterialCount = Items.Where(p => p.IsCollected == true).Count();
                    }
                    else
                    {
                        // Labels other than All and MyFavourite count the items whose tags contain
                        // the label id.
                        item.MaterialCount = Items.Where(p => p.BaseItem.Tags.Contains(item.BaseItem.Id)).Count();

                    }
                });
            }));
        }
        /// <summary>
        /// Overwrites OrderIndex in list order and returns the same list instance. For example,
        /// three items get 0, 1 and 2.
        /// </summary>
        public List<DescriptionOverlay> SetOrderIndex(List<DescriptionOverlay> descriptionBases)
        {
            int index = 0;
            descriptionBases.ForEach(o => { o.OrderIndex = index++; });
            return descriptionBases;
        }
        private static readonly ILog AnotarLogger = LogManager.GetLogger(typeof(SourceOverLay));
    }
}
