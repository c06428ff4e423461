/*
 * Models one downloadable cloud material (a cover image plus a main file) with reactive properties
 * for the UI. Once SetPropertyChanged is wired, each change of BaseItem is throttled and passed to
 * GetNewData. GetNewData derives local paths under the cover folder, fetches the cover, and
 * restarts the main download if the item was left in the Downloading state. Both download commands
 * end in DownloadImpl, which queues downloads of the same kind behind an async lock, fetches over
 * HTTP, then unpacks or registers the main file through Handlefile and marks it Valid. Subclasses
 * supply the folder, material type and the SetFilePath and AfterDownload hooks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using AsyncLock = Zenvitor.Infrastructure.Extension.AsyncLock;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zenvitor.CommUtilities;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Reactive.Bindings.Extensions;
using Zenvitor.Infrastructure;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Services;
using Zenvitor.VideoEditor.ViewModel;
using Newtonsoft.Json;
using ServiceStack;
using Xceed.Wpf.Toolkit;
using Zenvitor.Media.AVS;
using log4net;
using ServiceStack.Text;
using Zenvitor.CommUtilities.Services.Media;

namespace Zenvitor.VideoEditor.Model
{
    [Serializable]
    internal class DescriptionMaterialBase : DescriptionBase
    {
        /// <summary>
        /// Used only for warnings from the download, unzip and behavior-report paths.
        /// </summary>
        private static readonly ILog AnotarLogger = LogManager.GetLogger("Zenvitor.VideoEditor.Model.DescriptionMaterialBase");

        /// <summary>
        /// Set by the constructor and replaced from GetCoverFolder on every GetNewData call. Every
        /// derived download path must resolve inside it, as checked by IsInsideFolder.
        /// </summary>
        [JsonIgnore]
        public string CoverFolder { get; set; }
        [JsonIgnore]
        public MaterialType CurrentMaterialType { get; set; }
        /// <summary>
        /// Range 0 to 100. Progress callbacks update it only for the main file, but the completion
        /// callbacks of both kinds set it to 100.
        /// </summary>
        [Reactive]
        public double DlProgress { get; set; }
        /// <summary>
        /// Bound in SetPropertyChanged. It is true only while BaseItem is non-null and State is
        /// None, so it turns false as soon as a download starts.
        /// </summary>
        [Reactive]
        public bool CanDownload { get; set; }
        /// <summary>
        /// Set true when a download becomes Valid. A one-second throttle in SetPropertyChanged sets
        /// it back to false.
        /// </summary>
        [Reactive, JsonIgnore]
        public bool IsDelayShow { get; set; }
        [Reactive]
        public bool IsShowCollect { get; set; }
        [Reactive]
        public DlcState State { get; set; }
        [Reactive]
        public CloudItem BaseItem { get; set; }
        /// <summary>
        /// Set by CompareInitialValue when the cover URL differs. While true, a cover download
        /// replaces an existing file. Each download attempt clears it.
        /// </summary>
        [JsonIgnore]
        [Reactive]
        public bool IsCoverRefresh { get; set; }
        [Reactive]
        public bool IsDefaultMaterial { get; set; }

        /// <summary>
        /// Taken as proof that the material is usable locally. A null value counts as valid in
        /// CheckValid.
        /// </summary>
        public string OriginalPath { get; set; }
        /// <summary>
        /// Destination of the main download: CoverFolder combined with BaseItem.Filename.
        /// </summary>
        public string OriginalDownPath { get; set; }
        /// <summary>
        /// Derived in GetNewData and used both as the cover file name and as the behavior name.
        /// </summary>
        public string MaterialFileName { get; set; }

        [JsonIgnore]
        public ReactiveCommand<Unit, Unit> DownloadThumbnailsCommand { get; set; }
        /// <summary>
        /// Two separate locks let one cover download and one main-file download run at the same
        /// time, while a second request of the same kind waits.
        /// </summary>
        private readonly AsyncLock DownloadThumbnailsLock = new AsyncLock();

        [JsonIgnore]
        public ReactiveCommand<object, Unit> DownloadCommand { get; set; }
        private readonly AsyncLock DownloadFileLock = new AsyncLock();
        [JsonIgnore]
        public ReactiveCommand<object, Unit> DownloadCommand2 { get; set; }
        [JsonIgnore]
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> CollectionCommand { get; set; }

        /// <summary>
        /// Holds the scheduler given to the constructor.
        /// </summary>
        protected IScheduler EventLoopScheduler;

        /// <summary>
        /// Creates the commands only. No subscriptions are attached, so setting BaseItem does
        /// nothing until SetPropertyChanged is called.
        /// </summary>
        public DescriptionMaterialBase()
        {
            Initialize();
        }

        /// <summary>
        /// Initialize runs first so that the commands exist before the BaseItem subscriptions can
        /// call GetNewData. The cover folder is created if it is missing.
        /// </summary>
        public DescriptionMaterialBase(CloudItem cloudItem, string coverFolder, IScheduler scheduler)
        {
            Initialize();
            CoverFolder = coverFolder;
            if (!Directory.Exists(CoverFolder))
                Directory.CreateDirectory(CoverFolder);
            EventLoopScheduler = scheduler;
            BaseItem = cloudItem;
            SetPropertyChanged(scheduler);
        }

        public virtual void Initialize()
        {
            // All four commands come from this method, so a subclass that overrides it must create
            // them itself or call this version.
            DownloadThumbnailsCommand = ReactiveCommand.CreateFromTask<Unit>(DownloadThumbnailsCommandImpl);
            DownloadCommand = ReactiveCommand.CreateFromTask<object>(DownloadCommandImpl);
            DownloadCommand2 = ReactiveCommand.CreateFromTask<object>(DownloadCommandImpl2);
            CollectionCommand = ReactiveCommand.Create(CollectionCommandImpl);
        }

        public void SetPropertyChanged(IScheduler scheduler)
        {
            // Any exception thrown while wiring is swallowed, which leaves the item without its
            // reactive behavior.
            try
            {
                // WhenAnyValue emits the current BaseItem at subscription and again on each
                // change, and these values are delivered on the given scheduler.
                var itemChanged = this.WhenAnyValue(material => material.BaseItem).ObserveOn(scheduler);
                // The 20 ms throttle collapses a burst of assignments into one GetNewData call for
                // the last item. Default materials never reach GetNewData.
                itemChanged.Throttle(TimeSpan.FromMilliseconds(20)).Where(item => !IsDefaultMaterial).Subscribe(item =>
                {
                    GetNewData();
                });

                // Both StartWith calls give CombineLatest an initial pair, so CanDownload has a
                // value before either source changes. Example: a non-null item with State
                // Downloading yields false; the same item with State None yields true.
                itemChanged.Select(item => item != null).StartWith(false).CombineLatest(this.WhenAnyValue(item => item.State).ObserveOn(scheduler).StartWith(default(DlcState)), (notnull, state) => notnull && state == DlcState.None).ObserveOn(scheduler).BindTo(this, item => item.CanDownload);

                // Each true value restarts the one-second timer, so the flag resets one second
                // after the last time it was set.
                this.WhenAnyValue(p => p.IsDelayShow).Where(p => p).Throttle(TimeSpan.FromMilliseconds(1000)).Subscribe(p =>
                {
                    IsDelayShow = false;
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Turns the current BaseItem into local paths and a cover, and decides whether the main
        /// download must be resumed.
        /// </summary>
        private void GetNewData()
        {
            // With no file name, the item is treated as empty: State goes back to None and the
            // name is cleared.
            if (string.IsNullOrWhiteSpace(BaseItem?.Filename))
            {
                State = DlcState.None;

                Name = null;
                return;
            }
            // The folder is re-read from the subclass on each call, so an overridden
            // GetCoverFolder takes effect for every new item.
            CoverFolder = GetCoverFolder();

            Name = BaseItem.Title;
            OriginalDownPath = Path.Combine(CoverFolder, BaseItem.Filename);
            // A Filename that resolves outside the folder, for example one containing "..", clears
            // the item instead of producing a path.
            if (!IsInsideFolder(CoverFolder, OriginalDownPath))
            {
                State = DlcState.None;

                Name = null;
                return;
            }
            // Takes the text before the first dot: "fire.zip" gives "fire" and "a.b.zip" gives
            // "a". With no dot it uses the Title plus the first five characters of Resource_id, so
            // "Rain" with "12345abc" gives "Rain12345".
            MaterialFileName = BaseItem.Filename.Contains('.') ? BaseItem.Filename.Split('.')[0] : BaseItem.Title + BaseItem.Resource_id.Substring(0, 5);
            //下载封面先
            if (State != DlcState.Valid || !File.Exists(OriginalPath))
            {
                // This branch runs when the item is not Valid or its OriginalPath is missing. The
                // cover is requested first. A Downloading state restarts the main download; any
                // other state falls back to None.
                this.GetCoverPicture(this.MaterialFileName);
                if (State == DlcState.Downloading)
                {
                    this.DownloadCommand.Execute(null).CatchIgnore().Subscribe();
                }
                else
                {
                    State = DlcState.None;
                }
            }
            else
            {
                // An item that is already valid re-fetches its cover only when CompareInitialValue
                // found a new cover URL.
                if (this.IsCoverRefresh)
                {
                    // Passing an empty name makes GetCoverPicture fall back to MaterialFileName.
                    this.GetCoverPicture("");
                }
            }
        }

        /// <summary>
        /// Subclasses override this to store their files in a different folder.
        /// </summary>
        public virtual string GetCoverFolder()
        {
            return SourceCategoryViewModel.OverlayCoverFolder;
        }

        /// <summary>
        /// Reads BaseItem, so it needs a non-null current item.
        /// </summary>
        public void CompareInitialValue(CloudItem cloudItem)
        {
            IsCoverRefresh = BaseItem.Cover_url != cloudItem.Cover_url;
        }

        /// <summary>
        /// The name falls back from the argument to MaterialFileName and then to a new GUID. The
        /// extension comes from the cover URL, so "fire" with a ".jpg" URL gives
        /// "&lt;CoverFolder&gt;\fire.jpg".
        /// </summary>
        public void GetCoverPicture(string filename = "")
        {
            filename = string.IsNullOrWhiteSpace(filename) ? MaterialFileName : filename;
            if (string.IsNullOrWhiteSpace(filename))
            {
                filename = Guid.NewGuid().ToString();
            }
            var typestr = CommonFunction.GetSubstrStrForType(BaseItem.Cover_url);
            // An empty type string leaves Thumbnail unchanged and requests nothing.
            if (typestr != "")
            {
                var thumbnailPath = Path.Combine(CoverFolder, $"{filename}.{(string.IsNullOrWhiteSpace(typestr) ? "png" : typestr)}");
                if (!IsInsideFolder(CoverFolder, thumbnailPath))
                {
                    return;
                }
                Thumbnail = thumbnailPath;
                // An existing file is not downloaded again here. Re-downloading it for a changed
                // URL happens only in DownloadImpl, under IsCoverRefresh.
                if (!File.Exists(Thumbnail.ToString()))
                {
                    DownloadThumbnailsCommand.Execute(default(Unit)).CatchIgnore().Subscribe();
                }
            }
        }

        /// <summary>
        /// Downloads Cover_url into the current Thumbnail path, using the cover lock.
        /// </summary>
        private async Task<Unit> DownloadThumbnailsCommandImpl(CancellationToken token)
        {

            var src = BaseItem.Cover_url;
            var dest = Thumbnail.ToString();
            return await DownloadImpl(token, src, dest, false);
        }

        /// <summary>
        /// Returns at once when the item is Valid and the local file size equals BaseItem.Size.
        /// Otherwise it sets Downloading and resets progress before waiting for the lock, so the UI
        /// updates immediately. A null argument becomes false through Convert.ToBoolean.
        /// </summary>
        private async Task<Unit> DownloadCommandImpl(object IsLeftClick, CancellationToken token)
        {
            var src = BaseItem.Filename;
            var dest = OriginalDownPath;
            if (State == DlcState.Valid && File.Exists(OriginalPath) && BaseItem.Size == new FileInfo(OriginalPath).Length)
            {
                return Unit.Default;
            }
            State = DlcState.Downloading;
            DlProgress = 0;
            return await DownloadImpl(token, src, dest, true, Convert.ToBoolean(IsLeftClick));
        }

        /// <summary>
        /// Passes false as the click flag for every argument.
        /// </summary>
        private async Task<Unit> DownloadCommandImpl2(object description, CancellationToken token)
        {
            bool isLeftClick = false;
            if (description is DescriptionText)
            {
                isLeftClick = false;
            }
            return await DownloadCommandImpl(isLeftClick, token);
        }

        /// <summary>
        /// Toggles the collected flag. It stores a 14-digit local timestamp when the item is
        /// collected and an empty string when it is not. It then recounts and refreshes the source
        /// list that matches the runtime subtype.
        /// </summary>
        private void CollectionCommandImpl()
        {
            IsCollected = !IsCollected;
            CollectedDateTime = IsCollected == true ? DateTime.Now.ToString("yyyyMMddHHmmss") : "";
            if (this is DescriptionOverlay)
            {
                ViewModelLocator.Instance.AreaSource.SourceOverLay.LabelItemsCountChange();
                ViewModelLocator.Instance.AreaSource.SourceOverLay.View.Refresh();
                if (IsCollected)
                {
                    BehaviorHelper.FunctionUsing.SetData("overlay_collected_material", GetBehaviorName());
                }
            }
            else if (this is DescriptionTrans)
            {
                ViewModelLocator.Instance.AreaSource.Trans.LabelItemsCountChange();
                ViewModelLocator.Instance.AreaSource.Trans.View.Refresh();
                if (IsCollected)
                {
                    BehaviorHelper.FunctionUsing.SetData("tran_collected_material", GetBehaviorName());
                }
            }
            else if (this is DescriptionText)
            {
                // Text materials refresh their list but send no collected-material behavior data.
                ViewModelLocator.Instance.AreaSource.Text.LabelItemsCountChange();
                ViewModelLocator.Instance.AreaSource.Text.View.Refresh();
            }
            else if (this is DescriptionFilter)
            {
                ViewModelLocator.Instance.AreaSource.Filter.LabelItemsCountChange();
                ViewModelLocator.Instance.AreaSource.Filter.View.Refresh();
                if (IsCollected)
                {
                    BehaviorHelper.FunctionUsing.SetData("fliter_collected_material", GetBehaviorName());
                }
            }
        }

        /// <summary>
        /// Shared worker for both commands: it optionally transfers src to dest, then
        /// post-processes the result. isDlMainFile selects the lock, the data source and the
        /// post-processing.
        /// </summary>
        private async Task<Unit> DownloadImpl(CancellationToken token, string src, string dest, bool isDlMainFile, bool isLeftClick = false)
        {
            // The lock wait honors the token, so a cancelled command can leave the queue before it
            // takes the lock.
            using (await (isDlMainFile ? DownloadFileLock : DownloadThumbnailsLock).LockAsync(token))
            {
                return await Task.Run(() =>
                {
                    // An empty src skips the transfer, but the main-file post-processing below
                    // still runs.
                    if (!string.IsNullOrWhiteSpace(src))
                    {
                        // Downloads when the cover is flagged for refresh, when dest is missing,
                        // or when the main file's size differs from BaseItem.Size. For example, a
                        // 1000-byte item with an 800-byte local file is fetched again.
                        if ((!isDlMainFile && IsCoverRefresh) || (!File.Exists(dest) || (isDlMainFile && BaseItem.Size != new FileInfo(dest).Length)))
                        {
                            try
                            {
                                // A stale or partial file is removed first. Failures here, such as
                                // a missing or locked file, are ignored.
                                File.Delete(dest);
                            }
                            catch
                            {
                            }
                            if (isDlMainFile)
                            {
                                try
                                {
                                    BehaviorHelper.UploadBehavior("click_download_" + GetMaterialType().ToString(), GetBehaviorName());
                                    // The real URL is looked up from the item's Resource_id, so
                                    // Filename only decides the local name and whether a download
                                    // happens. A missing entry throws and is logged by the outer
                                    // catch.
                                    var ossJson = CommonMaterial.GetOssData(BaseItem.Resource_id);
                                    var itemsData = ossJson.FromJson<OssList>();
                                    var itemData = itemsData?.List.FirstOrDefault()?.Resource;
                                    src = itemData.Url ?? "";
                                    // DownloadFileAsync returns before the transfer ends. This
                                    // event blocks the worker until the completed callback fires,
                                    // which keeps the lock held for the whole download.
                                    ManualResetEventSlim eventFinish = new ManualResetEventSlim();
                                    var startTime = DateTime.Now;
                                    try
                                    {
                                        Zenvitor.CommUtilities.EasyHttp.ProgressChangedDelegate progressChangedDelegate = (object sender, Zenvitor.CommUtilities.EasyHttp.ProgressChangedEventArgs args) =>
                                        {
                                            if (isDlMainFile)
                                            {
                                                DlProgress = args.ProgressPercentage;
                                            }
                                        };
                                        Zenvitor.CommUtilities.EasyHttp.CompletedDelegate completedDelegate = (object sender, Zenvitor.CommUtilities.EasyHttp.CompletedEventArgs args) =>
                                        {
                                            this.DlProgress = 100;
                                            if (isDlMainFile)
                                            {
                                                // The elapsed time is measured from just before the
                                                // request starts and reported in seconds, rounded to
                                                // four decimals.
                                                var spendTime = (DateTime.Now - startTime).TotalSeconds;
                                                BehaviorHelper.FunctionUsing.SetData("material_download_time", Math.Round(spendTime, 4).ToString());
                                            }
                                            eventFinish?.Set();
                                        };
                                        Zenvitor.CommUtilities.EasyHttp easyHttp = new Zenvitor.CommUtilities.EasyHttp();
                                        easyHttp.DownloadFileAsync(src, progressChangedDelegate, completedDelegate, true, dest, false/*允许断点续传*/);
                                    }
                                    catch
                                    {
                                        // If the request cannot be started, the event is set so
                                        // that Wait below does not block forever.
                                        eventFinish?.Set();
                                    }
                                    // Cancelling the token makes Wait throw. The outer catch logs
                                    // this, and post-processing continues.
                                    eventFinish.Wait(token);
                                    eventFinish.Dispose();
                                    eventFinish = null;
                                    IsCoverRefresh = false;
                                }
                                catch (Exception ex)
                                {
                                    AnotarLogger.Warn("OSS Download", ex);
                                }

                            }
                            else
                            {
                                // The cover transfer runs on a separate task that is not awaited,
                                // so the lock is released and the code after it runs before the
                                // image arrives. Its completion callback calls Refresh again.
                                Task.Run(() =>
                                {
                                    try
                                    {
                                        Zenvitor.CommUtilities.EasyHttp.ProgressChangedDelegate progressChangedDelegate = (object sender, Zenvitor.CommUtilities.EasyHttp.ProgressChangedEventArgs args) =>
                                        {
                                            if (isDlMainFile)
                                            {
                                                DlProgress = args.ProgressPercentage;
                                            }
                                        };
                                        Zenvitor.CommUtilities.EasyHttp.CompletedDelegate completedDelegate = (object sender, Zenvitor.CommUtilities.EasyHttp.CompletedEventArgs args) =>
                                        {
                                            this.DlProgress = 100;
                                            Refresh();
                                        };
                                        Zenvitor.CommUtilities.EasyHttp easyHttp = new Zenvitor.CommUtilities.EasyHttp();
                                        easyHttp.DownloadFileAsync(src, progressChangedDelegate, completedDelegate, true, dest, false/*允许断点续传*/);
                                    }
                                    catch (Exception ex)
                                    {
                                        AnotarLogger.Warn("MaterialDowm", ex);
                                    }
                                    // These run right after the request is started, not after the
                                    // image is written.
                                    IsCoverRefresh = false;
                                    Refresh();
                                });

                            }
                        }

                    }

                    // Main-file post-processing runs whether or not a transfer happened, so an
                    // existing complete file is registered too.
                    if (isDlMainFile)
                    {
                        // The State check below depends on OriginalPath, which is read after this
                        // call.
                        Handlefile(dest);
                        if (this.State != DlcState.Valid)
                        {
                            if (File.Exists(OriginalPath))
                            {
                                // Marks the item Valid, starts the delayed-show flag and reports
                                // the download.
                                Action action = () =>
                                {
                                    State = DlcState.Valid;
                                    IsDelayShow = true;
                                    try
                                    {
                                        if (!string.IsNullOrWhiteSpace(BaseItem?.Resource_id))
                                        {
                                            BehaviorHelper.UploadBehavior("download_" + GetMaterialType().ToString(), GetBehaviorName());
                                        }

                                    }
                                    catch (Exception ex)
                                    {
                                        AnotarLogger.Warn("Report.SubmitUserBehaviorData", ex);
                                    }
                                };
                                // While App.DelayImport is set, the action is queued together with
                                // dest, so State stays Downloading until the queue is processed.
                                if (App.DelayImport)
                                {
                                    App.ImportActions.Add(new Tuple<string, Action>(dest, action));
                                }
                                else
                                {
                                    action();
                                }

                            }
                            else
                            {
                                // A file that cannot be found returns the item to None, which
                                // enables CanDownload again.
                                State = DlcState.None;
                            }
                        }
                        // Called after every main-file attempt, including failed or cancelled
                        // ones.
                        AfterDownload(dest, isLeftClick);
                    }
                    else
                    {
                        Refresh();
                    }
                    return Unit.Default;
                }, token);
            }
        }

        /// <summary>
        /// The folder gets a trailing separator before the comparison, so "C:\covers" does not
        /// match "C:\covers2\a.png". The comparison ignores case. An empty folder means the current
        /// directory, and a path that cannot be resolved returns false.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            try
            {
                var baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var full = Path.GetFullPath(path);
                return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Tells bindings to re-read the thumbnail and display name after a file has changed on
        /// disk.
        /// </summary>
        private void Refresh()
        {
            this.RaisePropertyChanged("Thumbnail");
            this.RaisePropertyChanged("DisplayName");
        }

        /// <summary>
        /// A file that is not a zip is passed to SetFilePath as is. A zip is extracted into its
        /// parent folder and is expected to produce a folder named after the archive, so
        /// "...\fire.zip" gives "...\fire". The archive is then deleted.
        /// </summary>
        public void Handlefile(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return;
            }
            if (!System.IO.File.Exists(filePath))
            {
                return;
            }
            var filefolder = Path.GetDirectoryName(filePath);
            string filetype = CommonFunction.GetSubstrStrForType(filePath).ToUpper();
            if (filetype != "ZIP")//图片不处理?OSS上可能也会有zip后缀的
            {
                SetFilePath(filePath, false);
                return;
            };
            string unpackedFolder = Path.Combine(filefolder, Path.GetFileNameWithoutExtension(filePath));
            if (Directory.Exists(unpackedFolder))
            {
                // A Text material keeps its existing unpacked folder when its OriginalPath is
                // present. Any other type clears the folder so it can be extracted again.
                if (GetMaterialType() == MaterialType.Text && System.IO.File.Exists(OriginalPath))
                {
                    SetFilePath(unpackedFolder, true);
                    return;
                }
                try
                {
                    Directory.Delete(unpackedFolder, recursive: true);
                }
                catch (Exception)
                { }
            }
            // If the delete above failed, the folder still exists and the else branch reuses it as
            // it is.
            if (!Directory.Exists(unpackedFolder))
            {
                try
                {
                    // An extraction failure is logged and returns without calling SetFilePath, so
                    // the caller sees no OriginalPath and sets State back to None.
                    ZipFile.ExtractToDirectory(filePath, filefolder);
                }
                catch (Exception ex)
                {
                    AnotarLogger.Warn("Unzip", ex);
                    return;
                }
                SetFilePath(unpackedFolder, true);
                try
                {
                    if (File.Exists(filePath))
                        ///删掉原来的压缩包，不用解压到list目录
                        File.Delete(filePath);
                }
                catch (Exception)
                { }
            }
            else
            {
                SetFilePath(unpackedFolder, true);
            }
        }

        /// <summary>
        /// Used as the label in behavior reports. It prefers the derived file name and falls back
        /// to Name.
        /// </summary>
        public override string GetBehaviorName()
        {
            if (!string.IsNullOrWhiteSpace(MaterialFileName))
            {
                return MaterialFileName;
            }
            else
            {
                return Name;
            }
        }

        /// <summary>
        /// Hook for subclasses. It receives the plain file path, or the unpacked folder with isZip
        /// set to true.
        /// </summary>
        public virtual void SetFilePath(string fileFolderPath, bool isZip = false)
        {

        }

        /// <summary>
        /// Hook for subclasses, called at the end of every main-file attempt with the download
        /// destination.
        /// </summary>
        public virtual void AfterDownload(string fileFolderPath, bool isLeftClick = false)
        {

        }

        /// <summary>
        /// Used in behavior event names such as "download_" followed by the type. Subclasses return
        /// their own type.
        /// </summary>
        public virtual MaterialType GetMaterialType()
        {
            return MaterialType.None;
        }

        /// <summary>
        /// Stores the result in IsValid and returns it. A null OriginalPath counts as valid, and a
        /// set path is valid only if the file exists.
        /// </summary>
        public override bool CheckValid()
        {
            return IsValid = OriginalPath == null || File.Exists(OriginalPath);
        }
    }

}
