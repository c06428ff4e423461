/*
 * Keeps the signed-in user's cloud video materials by merging entries saved in a local JSON file
 * with pages fetched from the cloud service. LoadMaterial resets the label filters and reads the
 * saved entries into the shared static LocalItems. LoadCloudMaterial then fetches the next page,
 * reuses a matching saved entry or creates a new one, assigns order indexes and appends the
 * results to Items. A sorted, filtered collection view over Items drives the display, and label
 * counts are recomputed on the dispatcher whenever Items changes. UserChanged saves the list,
 * clears all state and reruns both loads in that order, because the cloud load reads LocalItems.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using ReactiveUI.Fody.Helpers;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.VideoEditor.ViewModel;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Services;
using log4net;
using Reactive.Bindings.Extensions;
using ReactiveUI;
using ServiceStack;
using Zenvitor.VideoEditor.Model.Export;

namespace Zenvitor.VideoEditor.Model
{
    class SourceCloudFileDlc : SoureBase<DescriptionDlc>
    {
        [JsonIgnore]
        public static List<int> LabelTypeIDs = new List<int>();
        /// <summary>
        /// Holds the most recent page returned by the cloud service; it is static, so it is shared
        /// across instances and overwritten on every fetch.
        /// </summary>
        [JsonIgnore]
        public static List<CloudItem> CloudItems;
        /// <summary>
        /// Saved entries from the JSON file, looked up by Resource_id when a cloud page arrives so
        /// that saved state is reused instead of creating a second entry.
        /// </summary>
        [JsonIgnore]
        public static List<DescriptionDlc> LocalItems;

        /// <summary>
        /// Together with canLoad, this lets only one cloud load start at a time.
        /// </summary>
        private static object mutex = new object();

        /// <summary>
        /// Resets the labels to the checked "all" label (id -1) and the "collection" label (id -3),
        /// then loads the saved file.
        /// </summary>
        public override void LoadMaterial(IScheduler scheduler)
        {
            SourceCategoryViewModel.CloudDlcCoverFolder = Setting.Instance.RecCloudDir.Value;

            if (!Directory.Exists(SourceCategoryViewModel.CloudDlcCoverFolder))
            {
                Directory.CreateDirectory(SourceCategoryViewModel.CloudDlcCoverFolder);
            }

            LabelItems.ClearOnScheduler();
            LabelItems.AddOnScheduler(new LabelType(new CloudLabelItem() { Id = -1, Title = LanguageManager.Instance["type_all"] }) { IsChecked = true, CanChangeTitle = false });
            LabelItems.AddOnScheduler(new LabelType(new CloudLabelItem() { Id = -3, Title = LanguageManager.Instance["type_collection"] }));

             // Starts from an empty list, so if the save file is missing or does not parse, no
             // entries from an earlier load remain.
             LocalItems = new List<DescriptionDlc>();

            SaveFile save = null;
            if (File.Exists(SourceCategoryViewModel.PathCloudFileDlc))
            {
                save = File.ReadAllText(SourceCategoryViewModel.PathCloudFileDlc).JsonFromString<SaveFile>();
                if (null != save)
                {
                    // The invalid entries are counted first, then one is removed per pass; with
                    // three invalid entries, three passes each remove the first one still left.
                    // Only Valid entries reach SetOrderIndex.
                    int invalidCount = save.Files.Where(o => o.State != DlcState.Valid).Count();
                    for (int i = 0; i < invalidCount; i++)
                    {
                        save.Files.Remove(save.Files.Where(o => o.State != DlcState.Valid).FirstOrDefault());
                    }
                    LocalItems = SetOrderIndex(save.Files.ToList());
                }
            }
        }

        /// <summary>
        /// A call made while a load is running does nothing. The lock covers only the call up to
        /// its first await, but canLoad stays false until LoadLukaMaterial reaches one of its
        /// exits.
        /// </summary>
        public void LoadCloudMaterial(IScheduler scheduler)
        {
            lock (mutex)
            {
                if (canLoad)
                {
                    canLoad = false;
                    LoadLukaMaterial(scheduler, true);
                }
            }
        }

        static bool canLoad = true;
        private async void LoadLukaMaterial(IScheduler scheduler, bool isFirst = true)
        {
            SourceCategoryViewModel.CloudDlcCoverFolder = Setting.Instance.RecCloudDir.Value;

            if (!Directory.Exists(SourceCategoryViewModel.CloudDlcCoverFolder))
            {
                Directory.CreateDirectory(SourceCategoryViewModel.CloudDlcCoverFolder);
            }

            // An empty id or "0" means no user is signed in; canLoad is reset so a later call can
            // still load.
            if (ViewModelLocator.Instance.Passport.UserId == "" || ViewModelLocator.Instance.Passport.UserId == "0")
            {
                canLoad = true;
                return;
            }

            int pageSize = 30;
            int cuccessCount = this.Items.Count;
            // Picks the page after the items already loaded: 0 items gives page 1, 30 gives page 2
            // and 45 gives page 3. The retry adds 2 instead, so with 0 items it asks for page 2.
            int page = (int)Math.Ceiling(cuccessCount * 1.0 / pageSize) + (isFirst ? 1 : 2);

            var cloudData = await CommonMaterial.GetCloudMaterialJasonByType(pageSize, page);

            CloudItems = cloudData.CloudItems;

            // A null page triggers one retry with the following page, without awaiting it. A
            // second null only re-enables loading.
            if (CloudItems == null)
            {
                if (isFirst)
                {
                    LoadLukaMaterial(scheduler, false);
                }
                else
                {
                    canLoad = true;
                }

                return;
            }

            // page is at least 1 here, so in effect the "all" label takes the server's total
            // whenever that total is positive; LabelItemsCountChange leaves this label alone for
            // that reason.
            if (cloudData.TotalCount > 0 && page > 0 || page == 0)
            {
                LabelItems.FirstOrDefault(o => o.BaseItem.Id == -1).MaterialCount = cloudData.TotalCount;
            }

            // Skips resources already present in Items and any item whose type is not "video".
            var newItems = CloudItems?.Where(cloud =>
            {
                bool result = true;
                if (Items.Any(o => o.BaseItem.Resource_id == cloud.Resource_id))
                {
                    result = false;
                }
                return result && cloud.Type == "video";
            })
            .Select(cloud =>
            {
                DescriptionDlc descriptionDlc = LocalItems.FirstOrDefault(item => item?.BaseItem.Resource_id == cloud.Resource_id);
                if (descriptionDlc != null)
                {
                    // Runs while BaseItem still holds the saved data, before the cloud item
                    // replaces it.
                    descriptionDlc.CompareInitialValue(cloud);
                    descriptionDlc.BaseItem = null;
                    descriptionDlc.BaseItem = cloud;
                    descriptionDlc.SetPropertyChanged(scheduler);
                    descriptionDlc.RefreshDisplayName();
                    return descriptionDlc;
                }
                else
                {
                    // A resource with no saved entry gets a new entry, marked IsLuka, with its
                    // cover folder set.
                    var dlc = new DescriptionDlc(cloud, scheduler) { IsLuka = true };
                    dlc.SetCoverFolder();
                    return dlc;
                }
            });
            if (newItems != null)
            {
                // ToList runs the deferred query, including the check against Items, before any
                // item is added, so the new page is not compared with itself.
                Items.AddRangeOnScheduler(SetOrderIndex2(newItems.ToList()));
            }

            LabelItemsCountChange();

            canLoad = true;
        }

        [JsonIgnore]
        public Reactive.Bindings.ReactiveCommand OpenCloudCommand { get; }

        [JsonIgnore]
        public Reactive.Bindings.ReactiveCommand RefreshDataCommand { get; }

        #region Method
        public SourceCloudFileDlc()
        {
            CancellationTokenSource ctSource = new CancellationTokenSource();

            // Any change in the item count recomputes the per-label counts.
            this.WhenAnyValue(o => o.Items.Count).Subscribe(o =>
            {
                LabelItemsCountChange();
            }, ctSource.Token);

           

            // Download-all is enabled only while some item is still in the None state; the check
            // runs again on each collection change.
            DownloadAllCommand = ReactiveCommand.CreateFromTask<string, Unit>(DownloadAllCommandImpl, Items.CollectionChangedAsObservable().Select(args =>
            Items.Any(dlc => dlc.State == DlcState.None)));

            this.View = CollectionViewSource.GetDefaultView(Items);

            // Collected items come first, newest collection date first; within equal dates the
            // OrderIndex assigned by SetOrderIndex2 decides.
            this.View.SortDescriptions.AddRange(new SortDescription[]
            {
                   new SortDescription {PropertyName = "CollectedDateTime",Direction = ListSortDirection.Descending},
                new SortDescription {PropertyName = "OrderIndex",Direction = ListSortDirection.Ascending}
             });

            // Label -1 shows everything, -3 shows collected items, and any other id shows the
            // items whose tags contain it.
            this.View.Filter = o => checkedLabelId == -1 || (o as DescriptionDlc).BaseItem.Tags.Contains(checkedLabelId) ||(checkedLabelId == -3 && (o as DescriptionDlc).IsCollected);

            LanguageManager.Instance.CurrentLanguageChanged.Subscribe(lang =>
            {
                LabelItems.ForEach(item => {
                    item.SetTitleName();
                });
            }, ctSource.Token);

            OpenCloudCommand = new Reactive.Bindings.ReactiveCommand();
            OpenCloudCommand.Subscribe(observer => Urls.URLOperating("Open", RecCloudService.VideosUrl));

            RefreshDataCommand = new Reactive.Bindings.ReactiveCommand();
            // Refreshing reloads the same user through UserChanged. Clicks less than 1.5 s after
            // the last accepted one are ignored; for example, a second click 1 s after the first
            // does nothing.
            RefreshDataCommand.Subscribe(observer =>
            {
                var now = DateTime.Now;
                if ((now - userChangedDate).TotalMilliseconds > 1500)
                {
                    userChangedDate = now;
                    UserChanged(ViewModelLocator.Instance.Passport.UserId, ViewModelLocator.Instance.Passport.UserId);
                }

            });
        }

        /// <summary>
        /// The download gate is checked once for the whole batch, then again for each item on the
        /// dispatcher before its DownloadCommand runs. The set of items is fixed by ToArray at the
        /// start, and the method returns without waiting for the downloads.
        /// </summary>
        protected async Task<Unit> DownloadAllCommandImpl(string type, CancellationToken token)
        {
            return await Task.Run(async () =>
            {
                if (!await RecCloudService.JudgeDownload(true)) return Unit.Default;

                Items.Where(dlc => dlc.State == DlcState.None).ToArray().ForEach(dlc =>
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(async () =>
                    {
                        if (!await RecCloudService.JudgeDownload(false)) return;

                        await dlc.DownloadCommand.Execute();
                    }));
                });
                return Unit.Default;
            }, token);

        }

        private static DateTime userChangedDate = DateTime.Now;
        private static object mutex2 = new object();

        /// <summary>
        /// Runs on the UI dispatcher because it reads Items and sets label counts. Label -3 counts
        /// collected items; other labels count items tagged with their id.
        /// </summary>
        public override void LabelItemsCountChange()
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                LabelItems.ForEach(item =>
                {
                    if (item.BaseItem.Id != -1)
                    {
                        if (item.BaseItem.Id == -3)
                        {
                            item.MaterialCount = Items.Where(p => p.IsCollected == true).Count();
                        }
                        else
                        {
                            item.MaterialCount = Items.Where(p => p.BaseItem.Tags.Contains(item.BaseItem.Id)).Count();
                        }
                    }
                });
            }));

        }

        public override string ToString()
        {
            return "cloudDlc";
        }

        /// <summary>
        /// Numbers Valid entries first and all others after them. For example, [invalid, valid,
        /// valid] gives the two valid entries 0 and 1 and the invalid one 2.
        /// </summary>
        public List<DescriptionDlc> SetOrderIndex(List<DescriptionDlc> descriptionBases)
        {
            int index = 0;
            descriptionBases.Where(o => o.State == DlcState.Valid).ForEach(o =>
            {
                o.OrderIndex = index;
                index++;
            });

            descriptionBases.Where(o => o.State != DlcState.Valid).ForEach(o =>
            {
                o.OrderIndex = index;
                index++;
            });

            return descriptionBases;
        }

        /// <summary>
        /// Keeps Valid entries ahead of all others across Items and the new page. With 10 items (8
        /// valid) and a page of 5 (3 valid), the new valid entries get 8–10, the 2 existing
        /// non-valid items get 11–12 and the 2 new non-valid entries get 13–14.
        /// </summary>
        public List<DescriptionDlc> SetOrderIndex2(List<DescriptionDlc> descriptionBases)
        {
            int allCount = Items.Count();
            int allValidCount = Items.Where(o => o.State == DlcState.Valid).Count();
            int allPageCount = descriptionBases.Where(o => o.State == DlcState.Valid).Count();

            int index = allValidCount;
            descriptionBases.Where(o => o.State == DlcState.Valid).ForEach(o =>
            {
                o.OrderIndex = index;
                index++;
            });

            index = allValidCount + allPageCount;
            Items.Where(o => o.State != DlcState.Valid).ForEach(o =>
            {
                o.OrderIndex = index;
                index++;
            });

            index = allCount + allPageCount;
            descriptionBases.Where(o => o.State != DlcState.Valid).ForEach(o =>
             {
                 o.OrderIndex = index;
                 index++;
             });

            return descriptionBases;
        }

        /// <summary>
        /// Uses the same test as the download-all command: true while any item is still in the None
        /// state.
        /// </summary>
        public override IObservable<bool> IsCanDownloadAll()
        {
            return Items.CollectionChangedAsObservable().Select(_ =>
            {
                return Items.Any(material => material.State == DlcState.None);
            });
        }

        /// <summary>
        /// The base directory is the third element of the export-settings tuple, or the
        /// ExportSettings directory when that setting does not parse. A per-region, per-user
        /// subfolder is appended and created; an empty base is returned unchanged.
        /// </summary>
        public string ExportDir()
        {
            var newDir = "";
            var dirTuple = Setting.Instance?.ExportSetting?.FromJson<Tuple<OutputFormatInfo[], Profiles.FormatType, string, OutputFormatInfo>>();
            if (dirTuple != null)
            {
                newDir = dirTuple.Item3;
            }
            else
            {
                newDir = ExportSettings.Instance.Directory;
            }

            if (newDir != "")
            {
                newDir = Path.Combine(newDir, "CloudMaterial\\", "RecCloud_" + App.RegionName + ViewModelLocator.Instance.Passport.UserId);

                if (!Directory.Exists(newDir))
                {
                    Directory.CreateDirectory(newDir);
                }
            }

            return newDir;
        }

        public void UserChanged(string frontId, string currentId)
        {
            try
            {
                // The list is saved under the previous user's id before anything is cleared, so
                // that user's entries can be read back later.
                var dataPath = App.AppdataDir + "\\SourceCloudFlieDlc_" + App.RegionName + frontId + ".json";
                ViewModelLocator.Instance.AreaSource.SaveReccloudMaterialList(dataPath);

                var allLabel = LabelItems.FirstOrDefault(o => o.BaseItem.Id == -1);
                if (allLabel != null)
                {
                    allLabel.LableTitle = string.Format("{0} ( {1} )", allLabel.TitleName, 0);
                }

                // Downloads are cancelled before the items are removed, so no download keeps
                // running for an item that is no longer in the list.
                Items.ForEach(o => o.CancelDownload());
                Items.Clear();
                this.View.Refresh();

                LocalItems.Clear();
                // An empty id means signed out: everything stays cleared and nothing is reloaded.
                if (currentId == "")
                {
                    return;
                }

                // Both loads run on one new event-loop scheduler inside a single task, so
                // LoadMaterial fills LocalItems before the cloud load reads it.
                var loadEventLoopSchduler = new EventLoopScheduler();
                Task.Factory.StartNew(() =>
                {
                    LoadMaterial(loadEventLoopSchduler);
                    LoadCloudMaterial(loadEventLoopSchduler);
                });
            }
            catch (Exception e)
            {
                // Any failure during the switch is only logged, at Info level.
                string log = string.Format("UserChanged:{0}", e);
                AnotarLogger.Info(log);
            }
        }

        public SaveFile GetSaveItems()
        {
            // Starts with the Valid items on screen, then adds Valid saved entries whose Uniqid is
            // not yet present, until the list reaches the server total held by the "all" label.
            // With a total of 50 and 30 loaded items, at most 20 saved entries are added.
            List<DescriptionDlc> files = Items.Where(o => o.State == DlcState.Valid).ToList();
            try
            {
                var subList = LocalItems.Where(o => o.State == DlcState.Valid).ToList();
                // If the "all" label is missing, this line throws; the catch logs the error and
                // returns the list built so far.
                var count = LabelItems.FirstOrDefault(o => o.BaseItem.Id == -1).MaterialCount;
                foreach (var item in subList)
                {
                    if (files.Count >= count)
                    {
                        break;
                    }
                    if (!files.Any(o => o.BaseItem.Uniqid == item.BaseItem.Uniqid))
                    {
                        files.Add(item);
                    }
                }
            }
            catch (Exception e)
            {
                string log = string.Format("SourceCloudFileDlc GetSaveItems:{0}", e);
                AnotarLogger.Info(log);
            }

            return new SaveFile
            {
                Files = files
            };
        }

        #endregion

        #region Filed

        private static readonly ILog AnotarLogger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public void ChangeCoverFolder(string coverFolder)
        {
            if (!Directory.Exists(coverFolder))
            {
                Directory.CreateDirectory(coverFolder);
            }

            // Only items in the None state move to the new folder, keeping their file names; items
            // in any other state keep their paths.
            Items.Where(o => o.State == DlcState.None).ForEach(o =>
            {
                var name = Path.GetFileName(o.OriginalDownPath);
                o.CoverFolder = coverFolder;
                o.OriginalDownPath = Path.Combine(o.CoverFolder, name);
            });
        }

        #endregion

    }

    /// <summary>
    /// The shape of the JSON save file. Files starts as an empty list, so a new SaveFile serializes
    /// with an empty array rather than null.
    /// </summary>
    class SaveFile
    {
        public List<DescriptionDlc> Files = new List<DescriptionDlc>();
    }
}
