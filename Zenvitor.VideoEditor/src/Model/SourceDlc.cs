/*
 * Builds the "dlc" material category: cloud items of type video or document, merged with a locally
 * cached list and shown through a sorted, label-filtered view with a count per label. LoadMaterial
 * reads the cached SourceDlc JSON and keeps only its valid items. It then builds the label tabs
 * and takes the cloud JSON from App.DlcClouldJson or CommonMaterial, reusing cached DescriptionDlc
 * objects for matching cloud items before replacing Items. The constructor ties Items.Count
 * changes to LabelItemsCountChange, enables DownloadAllCommand while any item is in DlcState.None,
 * and sets the sort order and filter. SetThumbImage downloads three icon files in the background
 * and sets the thumbnail properties on the UI thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using Zenvitor.CommUtilities.Services.Media;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Localization;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.ViewModel;
using log4net;
using Newtonsoft.Json;
using Reactive.Bindings.Extensions;
using ReactiveUI;
using ServiceStack;
using ServiceStack.Text;

namespace Zenvitor.VideoEditor.Model

{
    /// <summary>
    /// The DataMember names, not the property names, must match the JSON keys max_age, statistics
    /// and items.
    /// </summary>
    [DataContract]
    public class DlcServerData
    {
        [DataMember(Name = "max_age")]
        public int MaxAge { get; set; }

        [DataMember(Name = "statistics")]
        public DlcServerPagesData Statistics { get; set; }

        [DataMember(Name = "items")]
        public DlcItem[] Items { get; set; }
    }

    /// <summary>
    /// Outer reply shape: a state code plus the data object.
    /// </summary>
    [DataContract]
    public class DlcResponse
    {
        [DataMember(Name = "state")]
        public int State { get; set; }

        [DataMember(Name = "data")]
        public DlcServerData Data { get; set; }
    }

    internal class SourceDlc : SoureBase<DescriptionDlc>
    {
        /// <summary>
        /// Each key is a first-level label ID with related label IDs in its list. LoadMaterial
        /// flattens both into LabelTypeIDs, which are hidden from the label tabs, and drops cloud
        /// items tagged with any key.
        /// </summary>
        [JsonIgnore]
        public static Dictionary<int, List<int>> LablesMatching = new Dictionary<int, List<int>>()
        {
            { 55,new List<int>(){ 93,94,95} },
            { 78,new List<int>(){ 96,97,98,99,103} }
        };

        [JsonIgnore]
        public static List<int> LabelTypeIDs = new List<int>();

        [JsonIgnore]
        public static List<int> FirstLabelIDs = new List<int>();

        /// <summary>
        /// 加载视频资源。
        /// </summary>
        public override void LoadMaterial(IScheduler scheduler)
        {
            // Fills the static ID lists before the label tabs and cloud items below are filtered
            // against them.
            LablesMatching.ForEach(o =>
            {
                LabelTypeIDs.Add(o.Key);
                LabelTypeIDs.AddRange(o.Value);
                FirstLabelIDs.Add(o.Key);
            });

            SourceDlc sourceDlc = null;

            if (File.Exists(SourceCategoryViewModel.PathDlc))
            {
                sourceDlc = File.ReadAllText(SourceCategoryViewModel.PathDlc).JsonFromString<SourceDlc>();

                if (sourceDlc != null)
                {
                    // Removing items while enumerating the same collection would throw, so the
                    // count is taken first and each pass removes the first remaining non-valid
                    // item.
                    int length = sourceDlc.Items.Where(o => o.State != DlcState.Valid).Count();
                    for (int i = 0; i < length; i++)
                    {
                        sourceDlc.Items.Remove(sourceDlc.Items.Where(o => o.State != DlcState.Valid).FirstOrDefault());
                    }

                    // Cached valid items are shown at once and replaced below once the cloud list
                    // yields descriptions.
                    Items.AddRangeOnScheduler(SetOrderIndex(sourceDlc.Items.ToList()));
                }
            }
            SourceCategoryViewModel.Instance.File.DlcFile.LoadLocalMaterial();

            LabelItems.ClearOnScheduler();
            // The built-in tabs use IDs -1 for all items, checked by default, and -3 for collected
            // items; the view filter and LabelItemsCountChange test the same IDs.
            LabelItems.AddOnScheduler(new LabelType(new CloudLabelItem() { Id = -1, Title = LanguageManager.Instance["type_all"] }) { IsChecked = true });
            LabelItems.AddOnScheduler(new LabelType(new CloudLabelItem() { Id = -3, Title = LanguageManager.Instance["type_collection"] }));
            // When the response or its Data is null, ClouldLabelTypes is null and only the two
            // built-in tabs remain.
            ClouldLabelTypes = CommonMaterial.GetLabelJson("cloud.effectType.animation").FromJson<CloudLabelResponse>()?.Data?.Select(type => new LabelType(type));
            if (ClouldLabelTypes != null)
            {
                LabelItems.AddRangeOnScheduler(ClouldLabelTypes.Where(o => LabelTypeIDs.Contains(o.BaseItem.Id) == false));
            }

            // Snapshot of the cached items for matching against cloud items; it is empty when no
            // cache file was read.
            var itemsFront = sourceDlc?.Items.ToArray() ?? new DescriptionDlc[0] { };

            // Prefers the cloud JSON held by App and falls back to CommonMaterial when that is
            // null or empty.
            var data = App.DlcClouldJson ?? "";
            if (data == "")
            {
                data = CommonMaterial.GetMaterialJasonByType1("cloud.effectType.animation");
            }

            CloudItems = data.FromJson<CloudServerMaterialData>()?.List.ToList();

            SourceCategoryViewModel.Instance.File.DlcFile.LoadMaterial(scheduler);

            // Keeps video or document items that carry none of the first-level keys: tags {55, 12}
            // are dropped, while tags {93} are kept.
            var descriptions = CloudItems?.Where(cloudItem => {
                var hasNoFirstLabel = true;
                
                foreach (var item in FirstLabelIDs)
                {
                    if (cloudItem.Tags.Contains(item))
                    {
                        hasNoFirstLabel = false;
                        break;
                    }
                }

                return hasNoFirstLabel && (cloudItem.Type == "video" || cloudItem.Type == "document");
            }).Select(cloudItem =>
            {
                // A cloud item equal by == to a cached BaseItem reuses that cached DescriptionDlc
                // with its local state; any other item gets a new DescriptionDlc.
                var item = itemsFront.FirstOrDefault(cached => cached?.BaseItem == cloudItem);

                if (item != null)
                {
                    item.CompareInitialValue(cloudItem);
                    item.BaseItem = null;
                    item.BaseItem = cloudItem;
                    item.SetPropertyChanged(scheduler);
                    return item;
                }

                return new DescriptionDlc(cloudItem, scheduler);
            });

            // Items is replaced only when cloud items were loaded, and the Count subscription then
            // recounts; otherwise the cached items stay and the counts are refreshed directly.
            if (descriptions != null)
            {
                Items.ClearOnScheduler();
                Items.AddRangeOnScheduler(SetOrderIndex(descriptions.ToList()));
            }
            else
            {
                LabelItemsCountChange();
            }

            // Registers saving under the ToString key "dlc".
            ViewModelLocator.Instance.AreaSource.ObserveSaveMaterial(this.ToString());
        }

        public SourceDlc()
        {
            var cancellationTokenSource = new CancellationTokenSource();

            // Any change in Items.Count recounts every label tab.
            this.WhenAnyValue(o => o.Items.Count).Subscribe(o =>
            {
                LabelItemsCountChange();
            }, cancellationTokenSource.Token);

            // The command is enabled only once a collection change reports at least one item in
            // DlcState.None.
            DownloadAllCommand = ReactiveCommand.CreateFromTask<string, Unit>(DownloadAllCommandImpl, Items.CollectionChangedAsObservable().Select(args =>
            {
                return Items.Any(dlc => dlc.State == DlcState.None);
            }));

            // Default view over Items: newest collected items first, then by OrderIndex, which
            // SetOrderIndex assigns with valid items first.
            this.View = CollectionViewSource.GetDefaultView(Items);
            this.View.SortDescriptions.AddRange(new SortDescription { PropertyName = "CollectedDateTime", Direction = ListSortDirection.Descending },
                new SortDescription { PropertyName = "OrderIndex", Direction = ListSortDirection.Ascending });
            // Tab -1 shows everything, tab -3 shows collected items, and any other tab shows items
            // tagged with checkedLabelId.
            this.View.Filter = o =>
            {
                return checkedLabelId == -1 || (o as DescriptionDlc).BaseItem.Tags.Contains(checkedLabelId) || checkedLabelId == -3 && (o as DescriptionDlc).IsCollected;
            };

            // Label titles are re-resolved when the UI language changes.
            LanguageManager.Instance.CurrentLanguageChanged.Subscribe(lang =>
            {
                LabelItems.ForEach(item => item.SetTitleName());
            }, cancellationTokenSource.Token);
        }

        /// <summary>
        /// ToArray fixes which items are started. Each DownloadCommand is started from a pool
        /// thread and the task returns without waiting for the downloads to finish; the token only
        /// stops the task before it starts.
        /// </summary>
        protected async Task<Unit> DownloadAllCommandImpl(string type, CancellationToken token)
        {
            return await Task.Run(() =>
            {
                Items.Where(dlc => dlc.State == DlcState.None).ToArray().ForEach(async (dlc) =>
                {
                    await dlc.DownloadCommand.Execute().GetAwaiter();
                });
                return Unit.Default;
            }, token);
        }

        /// <summary>
        /// 来源项数量发生变化时。
        /// </summary>
        public override void LabelItemsCountChange()
        {
            // Counts are read and set on the UI dispatcher. -1 counts every item, -3 counts
            // collected items, and other tabs count items tagged with their ID; items tagged {96},
            // {96,12} and {12} give tab 96 a count of 2.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                LabelItems.ForEach(item =>
                {
                    if (item.BaseItem.Id == -1)
                    {
                        item.MaterialCount = Items.Count();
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

        public override string ToString()
        {
            return "dlc";
        }

        public void SetThumbImage()
        {
            // Icons are stored as SVG files in an image folder under App.AppdataDir, created when
            // missing.
            string imageDest = $"{App.AppdataDir}\\image";
            if (!Directory.Exists(imageDest))
                Directory.CreateDirectory(imageDest);

            Task.Run(() =>
            {
                CancellationToken token = new CancellationToken();

                Dictionary<string, string> iconUrls = new Dictionary<string, string>();
                iconUrls.Add("dlc-normal", "https://cdn.media-assets.example/products/video-editor/dlc-normal.svg");
                iconUrls.Add("dlc-hover", "https://cdn.media-assets.example/products/video-editor/dlc-hover.svg");
                iconUrls.Add("dlc-down", "https://cdn.media-assets.example/products/video-editor/dlc-down.svg");

                var srcImagePath = "";
                var destImagePath = "";
                
                iconUrls.ForEach(o => {
                    srcImagePath = o.Value;
                    destImagePath = imageDest + $"\\{o.Key}.svg";

                    // Old icons are deleted first so the exists check in the callback reflects the
                    // new download; errors while deleting are ignored.
                    try
                    {
                        if (File.Exists(destImagePath))
                        {
                            File.Delete(destImagePath);
                        }
                    } catch { }

                    // The completion callback moves to the dispatcher and, only if the file
                    // exists, sets Thumb, ThumbHover or ThumbDown according to the key.
                    GlobalVariable.Download(srcImagePath, destImagePath, () =>
                    {
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (File.Exists(imageDest + $"\\{o.Key}.svg"))
                            {
                                switch (o.Key)
                                {
                                    case "dlc-normal":
                                        Thumb.Value = imageDest + $"\\{o.Key}.svg";
                                        break;
                                    case "dlc-hover":
                                        ThumbHover.Value = imageDest + $"\\{o.Key}.svg";
                                        break;
                                    case "dlc-down":
                                        ThumbDown.Value = imageDest + $"\\{o.Key}.svg";
                                        break;
                                }
                            }
                        }));
                    }, token);
                });
            });
        }

        /// <summary>
        /// Numbers valid items first and the rest after them, keeping input order within each
        /// group: states [None, Valid, Valid] get OrderIndex 2, 0, 1. The same list is returned
        /// with its items changed in place.
        /// </summary>
        public List<DescriptionDlc> SetOrderIndex(List<DescriptionDlc> descriptionBases)
        {
            int index = 0;

            descriptionBases.Where(o => o.State == DlcState.Valid).ToList().ForEach(o =>
            {
                o.OrderIndex = index;
                index++;
            });

            descriptionBases.Where(o => o.State != DlcState.Valid).ToList().ForEach(o =>
            {
                o.OrderIndex = index;
                index++;
            });

            return descriptionBases;
        }

        /// <summary>
        /// Same rule as the DownloadAllCommand condition: true after a collection change while any
        /// item is in DlcState.None.
        /// </summary>
        public override IObservable<bool> IsCanDownloadAll()
        {
            return Items.CollectionChangedAsObservable().Select(args =>
            {
                return Items.Any(material => material.State == DlcState.None);
            });
        }

        /// <summary>
        /// Static, so shared by every instance; LoadMaterial sets both this and CloudItems.
        /// </summary>
        [JsonIgnore]
        public static IEnumerable<LabelType> ClouldLabelTypes;

        [JsonIgnore]
        public static List<CloudItem> CloudItems;
    }
}
