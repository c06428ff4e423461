/*
 * Represents one downloadable cloud material, such as a DLC, image or music item, whose remote
 * record drives local file paths, cover-image fetching, main-file download, zip unpacking and the
 * collected flag. Once SetPropertyChanged has wired its observers, each new BaseItem leads, after
 * a 20 ms throttle, to GetNewData. GetNewData derives OriginalDownPath and MaterialFileName,
 * fetches the cover through GetCoverPicture and may restart a pending download. Cover and
 * main-file transfers both go through DownloadImpl, which holds one of two static AsyncLocks
 * shared by every instance while a pool thread waits for the HTTP completion callback. A finished
 * main file passes through Handlefile and the SetFilePath hook, is analyzed, and moves State to
 * Valid; subclasses plug in through Initialize, BeginDownloadMain, SetFilePath, AfterDowned and
 * GetMaterialType.
 */
using Zenvitor.CommUtilities;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.Media.AVS;
using Zenvitor.Media.FFMpeg;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.ViewModel;
using log4net;
using ReactiveUI;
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
using Newtonsoft.Json;
using ReactiveUI.Fody.Helpers;
using Reactive.Bindings.Extensions;
using ServiceStack;

namespace Zenvitor.VideoEditor.Model
{
    /// <summary>
    /// 表述一个有文件的类型
    /// </summary>
    class DescriptionMaterialFileBase : DescriptionFileBase
    {
        /// <summary>
        /// Static logger shared by all instances, used for the warnings raised by the resource
        /// lookup, unzip failures and the AfterDowned hook.
        /// </summary>
        private static readonly ILog AnotarLogger = LogManager.GetLogger(typeof(DescriptionMaterialFileBase));

        /// <summary>
        /// Holds the EasyHttp instance of a main-file download; DownloadImpl assigns it only for
        /// IsLuka items, and it is not serialized.
        /// </summary>
        [JsonIgnore]
        protected EasyHttp EasyHttpDownload;
        /// <summary>
        /// Remote record that everything else derives from; it is serialized through
        /// CloudJsonConverter.
        /// </summary>
        private CloudItem _baseItem;
        [Reactive]
        [JsonConverter(typeof(CloudJsonConverter))]
        public CloudItem BaseItem
        {
            get { return _baseItem; }
            set
            {
                // RaiseAndSetIfChanged notifies only when the reference changes, so assigning the
                // same CloudItem again does not re-run GetNewData.
                this.RaiseAndSetIfChanged(ref _baseItem, value);
            }
        }
        /// <summary>
        /// Base name used for the cover file and for behaviour reporting; GetNewData derives it
        /// from BaseItem.Filename.
        /// </summary>
        private string _materialFileName;
        [Reactive]
        public string MaterialFileName
        {
            get { return _materialFileName; }
            set { this.RaiseAndSetIfChanged(ref _materialFileName, value); }
        }
        /// <summary>
        /// In this class None means downloadable, Downloading means a transfer is running or
        /// queued, and Valid means the local file was analyzed.
        /// </summary>
        private DlcState _state;
        [Reactive]
        public DlcState State
        {
            get => _state;
            set { this.RaiseAndSetIfChanged(ref _state, value); }
        }
        /// <summary>
        /// Percentage from 0 to 100; progress events update it only for main files, but completion
        /// sets 100 for cover downloads too.
        /// </summary>
        private double _dlProgress;
        [Reactive]
        public double DlProgress
        {
            get => _dlProgress;
            set { this.RaiseAndSetIfChanged(ref _dlProgress, value); }
        }
        /// <summary>
        /// Recomputed in SetPropertyChanged whenever BaseItem or State changes: it is true only
        /// when a BaseItem exists and State is None.
        /// </summary>
        private bool _canDownload;
        [Reactive]
        [JsonIgnore]
        public bool CanDownload
        {
            get => _canDownload;
            set { this.RaiseAndSetIfChanged(ref _canDownload, value); }
        }
        /// <summary>
        /// Set true after a successful download, then reset to false by a one-second throttle in
        /// SetPropertyChanged.
        /// </summary>
        private bool _isDelayShow;
        [Reactive]
        [JsonIgnore]
        public bool IsDelayShow
        {
            get => _isDelayShow;
            set { this.RaiseAndSetIfChanged(ref _isDelayShow, value); }
        }
        /// <summary>
        /// Every constructor sets this to true.
        /// </summary>
        private bool _isShowCollect;

        [Reactive]
        public bool IsShowCollect
        {
            get => _isShowCollect;
            set
            {
                this.RaiseAndSetIfChanged(ref _isShowCollect, value);
            }
        }

        /// <summary>
        /// Fetches the cover image into EntityThumbnail; GetCoverPicture runs it when that file is
        /// missing.
        /// </summary>
        [JsonIgnore]
        public ReactiveCommand<Unit, Unit> DownloadThumbnailsCommand { get; set; }

        [JsonIgnore]
        public ReactiveCommand<Unit, Unit> DownloadCommand { get; set; }

        /// <summary>
        /// Takes a parameter but ignores it and runs the same logic as DownloadCommand, passing
        /// along its cancellation token.
        /// </summary>
        [JsonIgnore]
        public ReactiveCommand<object, Unit> DownloadCommand2 { get; set; }

        [JsonIgnore]
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> CollectionCommand { get; set; }

        /// <summary>
        /// Set by CompareInitialValue when the cover URL differs, which makes DownloadImpl fetch
        /// the cover even if the file exists; cleared after each finished transfer.
        /// </summary>
        [JsonIgnore]
        [Reactive]
        public bool IsCoverRefresh { get; set; }

        /// <summary>
        /// 文件壳子存放的文件夹
        /// </summary>
        public string CoverFolder { get; set; }

        /// <summary>
        /// 远程下载存储的文件地址
        /// </summary>
        public string OriginalDownPath { get; set; }

        /// <summary>
        /// 是否loka素材
        /// </summary>
        public bool IsLuka { get; set; }

        /// <summary>
        /// Falls back to Thumbnail while no explicit cover is set.
        /// </summary>
        [JsonIgnore]
        public override object Cover { set { base.Cover = value; } get { return base.Cover ?? Thumbnail; } }


        /// <summary>
        /// Name with its extension removed, for example "Intro.mp4" gives "Intro"; assigned values
        /// are discarded.
        /// </summary>
        [JsonIgnore]
        public override string DisplayName
        {
            get
            {
                return System.IO.Path.GetFileNameWithoutExtension(Name);
            }
            set { }
        }

        [JsonIgnore]
        public override string Tip
        {
            get
            {
                // Items not yet valid show three lines: name, formatted size and duration; a
                // Duration of 75 seconds becomes "00:01:15", and a missing Additional gives
                // "00:00:00".
                if (State == DlcState.Valid)
                    return base.Tip;
                else
                    return DisplayName
                    + "\r\n" + BaseItem.Size.ToFileSizeFormat()
                    + "\r\n" + TimeSpan.FromSeconds(Convert.ToDouble(BaseItem.Additional?.Duration)).ToString("hh\\:mm\\:ss");
            }
        }
        /// <summary>
        /// Creates the commands only; without a later SetPropertyChanged call, BaseItem changes do
        /// not trigger GetNewData.
        /// </summary>
        public DescriptionMaterialFileBase()
        {
            IsShowCollect = true;
            Initialize();
        }
        public DescriptionMaterialFileBase(CloudItem cloudItem, IScheduler scheduler)
        {
            IsShowCollect = true;
            Initialize();
            BaseItem = cloudItem;
            // WhenAnyValue emits the current value when subscribed, so the item assigned just
            // above is processed without another assignment.
            SetPropertyChanged(scheduler);
        }
        public DescriptionMaterialFileBase(CloudItem cloudItem, string coverFolder, IScheduler scheduler)
        {
            IsShowCollect = true;
            Initialize();
            // The folder is created before the observers start, because every path GetNewData
            // builds lies under it.
            CoverFolder = coverFolder;
            if (!Directory.Exists(CoverFolder))
                Directory.CreateDirectory(CoverFolder);
            BaseItem = cloudItem;
            SetPropertyChanged(scheduler);
        }

        /// <summary>
        /// Runs before BaseItem is assigned, so overrides can replace the commands before any
        /// observer uses them.
        /// </summary>
        public virtual void Initialize()
        {
            DownloadThumbnailsCommand = ReactiveCommand.CreateFromTask(DownloadThumbnailsCommandImpl1);
            DownloadCommand = ReactiveCommand.CreateFromTask(DownloadCommandImpl);
            DownloadCommand2 = ReactiveCommand.CreateFromTask<object, Unit>(DownloadCommandImpl2);
            CollectionCommand = ReactiveCommand.Create(CollectionCommandImpl);
        }

        private void CollectionCommandImpl()
        {
            // The explicit notification follows the toggle so bindings on IsCollected update;
            // CollectedDateTime holds a 14-digit local timestamp, or is empty once uncollected.
            IsCollected = !IsCollected;
            this.RaisePropertyChanged(nameof(IsCollected));
            CollectedDateTime = IsCollected ? DateTime.Now.ToString("yyyyMMddHHmmss") : "";
            // The type checks are independent, so every matching branch runs; behaviour data is
            // reported only when an item becomes collected, never when it is uncollected.
            if (this is DescriptionDlc)
            {
                var dlc = this as DescriptionDlc;
                if (IsCollected)
                {
                    Helper.BehaviorHelper.FunctionUsing.SetData("dlc_collected_material", this.GetBehaviorName());
                }

                // DLC文件面板的特殊处理
                if (dlc.IsFileDlc)
                {
                    // A DescriptionDlc refreshes exactly one panel: the file DLC panel, the Luka
                    // cloud panel, or else the general DLC panel.
                    ViewModelLocator.Instance.AreaSource.File.DlcFile.LabelItemsCountChange();
                    ViewModelLocator.Instance.AreaSource.File.DlcFile.View.Refresh();
                }
                else if (dlc.IsLuka)
                {
                    ViewModelLocator.Instance.AreaSource.File.CloudDlcFile.LabelItemsCountChange();
                    ViewModelLocator.Instance.AreaSource.File.CloudDlcFile.View.Refresh();

                }
                else
                {
                    ViewModelLocator.Instance.AreaSource.Dlc.LabelItemsCountChange();
                    ViewModelLocator.Instance.AreaSource.Dlc.View.Refresh();
                }
            }
            if (this is DescriptionImage)
            {
                ViewModelLocator.Instance.AreaSource.File.BackGroundSourceImage.LabelItemsCountChange();
                ViewModelLocator.Instance.AreaSource.File.BackGroundSourceImage.View.Refresh();
                if (IsCollected)
                {
                    Helper.BehaviorHelper.FunctionUsing.SetData("image_collected_material", this.GetBehaviorName());
                }
            }

            if (this is DescriptionMusic)
            {
                ViewModelLocator.Instance.AreaSource.Music.LabelItemsCountChange();
                ViewModelLocator.Instance.AreaSource.Music.View.Refresh();
                if (IsCollected)
                {
                    Helper.BehaviorHelper.FunctionUsing.SetData("music_collected_material", this.GetBehaviorName());
                }
            }
        }

        /// <summary>
        /// Static, so every instance shares it; DownloadImpl takes this lock for cover downloads
        /// and DownloadFileLock for main files.
        /// </summary>
        private static readonly AsyncLock DownloadThumbnailsLock = new AsyncLock(2);

        private static readonly AsyncLock DownloadFileLock = new AsyncLock(4);
        /// <summary>
        /// 当描述一个Dlc属性修改后加入处理
        /// </summary>
        public void SetPropertyChanged(IScheduler scheduler)
        {
            // Call once, after Initialize. The subscriptions are never disposed, so a second call
            // would register every handler twice, and exceptions while wiring are swallowed.
            try
            {
                // ObserveOn moves the display-name and tip notifications onto the supplied
                // scheduler.
                var basePathChanggedObservable = this.WhenAnyValue(dlc => dlc.BaseItem).ObserveOn(scheduler);
                basePathChanggedObservable.Subscribe(item =>
                {
                    this.RaisePropertyChanged(nameof(DisplayName));
                    this.RaisePropertyChanged(nameof(Tip));
                });

                // The throttle collapses rapid reassignments so only the last item reaches
                // GetNewData; Throttle without a scheduler emits on the Rx default scheduler, not
                // on the supplied one.
                basePathChanggedObservable.Throttle(TimeSpan.FromMilliseconds(20)).Subscribe(item =>
                {
                    GetNewData();
                });

                // For example, a set BaseItem with State None gives true, and moving to
                // Downloading flips it to false.
                Observable.Merge(new[]
                {
                    basePathChanggedObservable.ToUnit(),
                    this.WhenAnyValue(music => music.State).ToUnit()
                }).Subscribe(o =>
                {
                    if (BaseItem != null && State==DlcState.None)
                    {
                        CanDownload = true;
                    }
                    else
                    {
                        CanDownload = false;
                    }
                });
                this.WhenAnyValue(dlc => dlc.IsValid).ObserveOn(scheduler).Subscribe(b =>
                {
                    Refresh();
                });
                //当延迟显示为true的时候过时间再刷新防止粒子不终止
                this.WhenAnyValue(p => p.IsDelayShow).Where(p => p == true).Throttle(TimeSpan.FromMilliseconds(1000)).Subscribe(p =>
                {
                    // Runs only after IsDelayShow has stayed true for a full second without
                    // another true value.
                    IsDelayShow = false;
                });
            }
            catch (Exception)
            {
            }
        }

        private void GetNewData()
        {
            // A missing or blank file name clears every derived field, so the item shows as empty
            // and not downloadable.
            if (String.IsNullOrWhiteSpace(BaseItem?.Filename))
            {
                State = DlcState.None;
                OriginalPath = null;
                Task = null;
                FileInfo = null;
                Name = null;
                MaterialFileName = "";
                MediaType = Model.MediaType.None;
                EntityCover = null;
                EntityThumbnail = null;
                ShowVideoIcon.Value = false;
                ShowAudioIcon.Value = false;
            }
            else
            {
                // Example: Filename "clip.mp4" and Uniqid "u1" give OriginalDownPath
                // "<CoverFolder>/clipu1.mp4" and MaterialFileName "clip"; "a.b.mp4" gives "a", and
                // a name without a dot uses Title plus the first five characters of Resource_id.
                Name = BaseItem.Title;
                this.RaisePropertyChanged(nameof(Tip));
                string extension = System.IO.Path.GetExtension(BaseItem.Filename);
                string name = System.IO.Path.GetFileNameWithoutExtension(BaseItem.Filename);
                this.OriginalDownPath = System.IO.Path.Combine(CoverFolder, name + BaseItem.Uniqid + extension);
                this.MaterialFileName = BaseItem.Filename.Contains('.') ? BaseItem.Filename.Split('.')[0] : BaseItem.Title + BaseItem.Resource_id.Substring(0, 5);
                // 状态非有效或本地文件无效，异步下载封面
                if ((State != DlcState.Valid || !File.Exists(OriginalPath)))
                {
                    // A State left at Downloading restarts the transfer; any other non-valid state
                    // drops back to None so the item can be downloaded again.
                    this.GetCoverPicture(this.MaterialFileName);
                    if (State == DlcState.Downloading)
                    {
                        DownloadCommand.Execute().CatchIgnore().Subscribe();
                    }
                    else
                    {
                        State = DlcState.None;
                    }
                }
                // 状态有效且本地文件有效，强制更新Cover和Thumbnail
                else if (IsCoverRefresh)
                {
                    // The empty argument makes GetCoverPicture fall back to MaterialFileName.
                    GetCoverPicture("");
                }

            }
            // Runs in both branches, so bindings re-read cover and thumbnail even after a reset.
            this.RefreshThumbnails();
        }

        /// <summary>
        /// 获取戳子图
        /// </summary>
        public void GetCoverPicture(string filename = "")
        {
            // The name falls back from the argument to MaterialFileName, and then to a new GUID so
            // the path is never blank.
            filename = string.IsNullOrWhiteSpace(filename) ? this.MaterialFileName : filename;
            if (string.IsNullOrWhiteSpace(filename))
                filename = Guid.NewGuid().ToString();

            var ext = CommonFunction.GetSubstrStrForType(BaseItem.Cover_url);

            if (ext.ToLower() != "jpg" || ext.ToLower() != "png")
            {
                // Luka items are given a "jpg" extension here.
                if (IsLuka)
                    ext = "jpg";
            }
            // With no extension, no cover path is set and no download starts.
            if (ext != "")
            {
                var cache = "";
                // The first five characters of the hash of Cover_url go into the file name, so a
                // changed URL gives a new file; for example "clip", "u1", "a1b2c" and "jpg" give
                // "clipu1a1b2c.jpg".
                if (BaseItem.Uniqid != null && BaseItem.Uniqid != "")
                {
                    try { cache = FileExt.GetMD5HashString(BaseItem.Cover_url, true, true).Substring(0, 5); }
                    catch (Exception) { }
                }
                // Cover and thumbnail share one local file, which is downloaded only if it does
                // not exist yet.
                this.EntityThumbnail = this.EntityCover = System.IO.Path.Combine(CoverFolder, filename + BaseItem.Uniqid + cache + "." + (!String.IsNullOrWhiteSpace(ext) ? ext : "png"));
                if (!File.Exists(EntityThumbnail))
                {
                    DownloadThumbnailsCommand.Execute().CatchIgnore().Subscribe();
                }
            }
        }
        private async Task<Unit> DownloadThumbnailsCommandImpl1(CancellationToken token)
        {
            // Cover_url, when present, wins over the audio cover thumbnail URL.
            var src = this.BaseItem.Additional?.Audio_cover_thumb_url;
            if (!String.IsNullOrWhiteSpace(BaseItem.Cover_url))
            {
                src = BaseItem.Cover_url;
            }

            var dest = this.EntityThumbnail;
            return await DownloadImpl(default(CancellationToken), src, dest, false);
        }
        private async Task<Unit> DownloadCommandImpl2(object description, CancellationToken token)
        {
            return await DownloadCommandImpl(token);
        }
        private async Task<Unit> DownloadCommandImpl(CancellationToken token)
        {
            try
            {
                // A subclass can return false from BeginDownloadMain to cancel the download before
                // any state changes.
                if (!await BeginDownloadMain())
                {
                    return Unit.Default;
                }
                var src = BaseItem.Filename;
                var dest = OriginalDownPath;

                // Skips the transfer when the item is valid and the local length equals
                // BaseItem.Size, for example 1048576 bytes on both sides.
                if (State == DlcState.Valid && File.Exists(dest) && BaseItem.Size == new FileInfo(dest).Length)
                {
                    return Unit.Default;
                }
                // State changes before waiting for the lock, so queued items already show as
                // downloading and CanDownload turns false.
                State = DlcState.Downloading;
                DlProgress = 0;
                return await DownloadImpl(token, src, dest, true);
            }
            catch (Exception)
            {
                // Any failure, including cancellation thrown out of DownloadImpl, is swallowed and
                // the command still completes.
                return Unit.Default;
            }
        }
        private async Task<Unit> DownloadImpl(CancellationToken token, string src, string dest, bool isDlMainFile)
        {
            // The body runs in Task.Run because it blocks on a wait handle, and the lock stays
            // held until the whole transfer ends.
            using (var _ = await ((isDlMainFile ? DownloadFileLock : DownloadThumbnailsLock)).LockAsync(token))
            {
                return await System.Threading.Tasks.Task.Run(() =>
                 {
                     if (!String.IsNullOrWhiteSpace(src))
                     {
                         // A cover is fetched when IsCoverRefresh is set or the file is missing; a
                         // main file is fetched when it is missing or its length differs from
                         // BaseItem.Size.
                         if ((!isDlMainFile && IsCoverRefresh) || (!File.Exists(dest) || ((isDlMainFile && BaseItem.Size != new FileInfo(dest).Length))))
                         {
                             // The target must resolve inside CoverFolder; otherwise nothing is
                             // downloaded and a main file returns to State None.
                             if (!IsInsideCoverFolder(dest))
                             {
                                 if (isDlMainFile)
                                 {
                                     State = DlcState.None;
                                 }
                                 return Unit.Default;
                             }
                             //删除原有同名文件，防止新downTask添加进入，不会重复从服务器下载
                             try
                             {
                                 File.Delete(dest);
                             }
                             catch
                             {

                             }
                             // For a main file the source changes from BaseItem.Filename to a URL
                             // looked up by Uniqid for Luka items, or by Resource_id otherwise;
                             // when the lookup fails, it is logged and src keeps its earlier
                             // value.
                             if (isDlMainFile)
                             {
                                 //鼠标点击下载素材
                                 try
                                 {
                                     Helper.BehaviorHelper.UploadBehavior("click_download_Dlc", this.GetBehaviorName());
                                     if (this.IsLuka)
                                     {
                                         src = CommonMaterial.GetCloudMaterial(this.BaseItem.Uniqid);
                                     }
                                     else
                                     {
                                         OssResourceData data = CommonMaterial.GetOssData(this.BaseItem.Resource_id).FromJson<OssList>()?.List.FirstOrDefault()?.Resource;
                                         src = data.Url ?? "";
                                     }
                                 }
                                 catch (Exception ex)
                                 {
                                     AnotarLogger.Warn("OSS Download", ex);
                                 }
                             }
                             // The event is set by the completion callback or by a synchronous
                             // throw from DownloadFileAsync, so the Wait below cannot stay blocked
                             // after such a throw.
                             ManualResetEventSlim eventFinish = new ManualResetEventSlim();

                             DateTime startTime = DateTime.Now;
                             try
                             {
                                 EasyHttp.ProgressChangedDelegate progressDelegate = new EasyHttp.ProgressChangedDelegate((object sender, EasyHttp.ProgressChangedEventArgs args) =>
                                 {
                                     if (isDlMainFile)
                                     {
                                         this.DlProgress = args.ProgressPercentage;
                                     }
                                 });
                                 // Elapsed seconds are rounded to four places, for example 3.14159
                                 // seconds are reported as "3.1416".
                                 EasyHttp.CompletedDelegate completedDelegate = new EasyHttp.CompletedDelegate((object sender, EasyHttp.CompletedEventArgs args) =>
                                 {
                                     this.DlProgress = 100;
                                     if (isDlMainFile)
                                     {
                                         double timeSpanSeconds = (DateTime.Now - startTime).TotalSeconds;
                                         Helper.BehaviorHelper.FunctionUsing.SetData("material_download_time", Math.Round(timeSpanSeconds, 4).ToString());
                                     }
                                     eventFinish?.Set();

                                 });
                                 var easyHttp = new EasyHttp();

                                 // Only Luka main-file downloads keep their EasyHttp instance in
                                 // EasyHttpDownload.
                                 if (isDlMainFile && this.IsLuka)
                                 {
                                     this.EasyHttpDownload = easyHttp;
                                 }
                                 easyHttp.DownloadFileAsync(src, progressDelegate, completedDelegate, true, dest);
                             }
                             catch
                             {
                                 eventFinish?.Set();
                             }

                             // Cancelling the token makes Wait throw OperationCanceledException
                             // out of the task; the cover path passes a default token, so it never
                             // cancels.
                             eventFinish.Wait(token);
                             eventFinish.Dispose();
                             eventFinish = null;
                             this.IsCoverRefresh = false;
                         }
                     }
                     // Post-processing also runs when no transfer was needed, so an existing file
                     // still gets unpacked and validated.
                     if (isDlMainFile)
                     {
                         Handlefile(dest);
                         if (this.State != DlcState.Valid)
                         {
                             // The item becomes valid only when OriginalPath exists and
                             // CheckInputMedia on Task does not return -1.
                             if (File.Exists(this.OriginalPath) && ConvertTask.CheckInputMedia(this.Task) != -1)
                             {
                                 // Analyzes the file, marks it Valid, starts the delayed-show
                                 // flag, sends the PreviewSource message and then calls the
                                 // AfterDowned hook.
                                 Action action = () =>
                                 {
                                     this.AnalyzeFile(this.OriginalPath, true, "");
                                     this.Refresh();
                                     this.State = DlcState.Valid;
                                     this.IsDelayShow = true;
                                     MessageBus.Current.SendMessage<DescriptionBase>(this, "PreviewSource");
                                     try
                                     {
                                         AfterDowned();
                                     }
                                     catch (Exception ex)
                                     {
                                         AnotarLogger.Warn("Report.SubmitUserBehaviorData", ex);
                                     }
                                 };
                                 // While App.DelayImport is set, the pair of path and action is
                                 // queued in App.ImportActions and not run now.
                                 if (App.DelayImport)
                                 {
                                     App.ImportActions.Add(Tuple.Create(dest, action));
                                 }
                                 else
                                 {
                                     action();
                                 }
                             }
                             else
                             {
                                 // Failed validation returns to None, which makes CanDownload true
                                 // again.
                                 State = DlcState.None;
                             }
                         }
                     }
                     else
                     {
                         RefreshThumbnails();
                     }
                     return Unit.Default;
                 }, token);
            }

        }
        /// <summary>
        /// Compares full paths against CoverFolder with a trailing separator, so "covers2/x" does
        /// not match "covers"; an empty CoverFolder means the current directory, and null means
        /// false.
        /// </summary>
        private bool IsInsideCoverFolder(string path)
        {
            if (string.IsNullOrEmpty(path) || CoverFolder == null)
                return false;
            try
            {
                var baseFull = System.IO.Path.GetFullPath(CoverFolder.Length == 0 ? "." : CoverFolder)
                    .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
                var full = System.IO.Path.GetFullPath(path);
                return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// 处理下载后的文件,具体从什么地方下载
        /// </summary>
        /// <param name="filePath"></param>
        public virtual void Handlefile(string filePath)
        {
            if (String.IsNullOrWhiteSpace(filePath)) return;
            if (!File.Exists(filePath)) return;
            var folder = System.IO.Path.GetDirectoryName(filePath);
            // Non-zip files go to SetFilePath unchanged.
            if (CommonFunction.GetSubstrStrForType(filePath).ToUpper() != "ZIP")
            {
                SetFilePath(filePath);
                return;
            }
            // For "covers/pack.zip" the expected folder is "covers/pack"; the archive is extracted
            // into the parent folder, and the code relies on it producing a folder of that name.
            var dirOfFolder = System.IO.Path.Combine(folder, System.IO.Path.GetFileNameWithoutExtension(filePath));

            // An existing folder is reused only for text materials whose OriginalPath exists;
            // otherwise it is deleted so a fresh extraction replaces it.
            if (Directory.Exists(dirOfFolder))
            {
                //预览文字时不需要再删除文件夹
                if (GetMaterialType() == MaterialType.Text)
                {
                    if (File.Exists(OriginalPath))
                    {
                        SetFilePath(dirOfFolder);
                        return;
                    }
                }
                try
                {
                    Directory.Delete(dirOfFolder, true);
                }
                catch (Exception) { }
            }

            if (!Directory.Exists(dirOfFolder))
            {
                try
                {
                    ZipFile.ExtractToDirectory(filePath, folder);
                }
                catch (Exception ex)
                {
                    AnotarLogger.Warn("Unzip", ex);
                    return;
                }
                // The zip is deleted only after extraction succeeds, so a later Handlefile on that
                // path returns early.
                SetFilePath(dirOfFolder, true);
                try
                {
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
                catch (Exception) { }
            }
            else
            {
                // Reached when the old folder could not be deleted, so its current content is
                // used.
                SetFilePath(dirOfFolder, true);
            }



        }

        /// <summary>
        /// 刷新显示缩略图
        /// </summary>
        public void RefreshThumbnails()
        {
            // Clears the cached cover and thumbnail fields, then raises notifications so bindings
            // re-read them.
            Refresh();
            this.cover = null;
            this.thumbnail = null;
            this.RaisePropertyChanged(nameof(Cover));
            this.RaisePropertyChanged(nameof(Thumbnail));
            this.RaisePropertyChanged(nameof(DisplayName));
        }
        /// <summary>
        /// Hooks for subclasses: AfterDowned runs after an item becomes valid, SetFilePath receives
        /// the file or extracted folder, and BeginDownloadMain can veto a download.
        /// </summary>
        public virtual void AfterDowned() { }
        // 设置文件的位置了
        public virtual void SetFilePath(string fileFolderPath ,bool isZip = false) { }
        public virtual async Task<bool> BeginDownloadMain() { return true; }
        public override string GetBehaviorName()
        {
            // Behaviour reports prefer MaterialFileName and fall back to Name.
            if (!string.IsNullOrWhiteSpace(this.MaterialFileName))
            {
                return this.MaterialFileName;
            }
            return this.Name;
        }
        public virtual MaterialType GetMaterialType()
        {
            return MaterialType.None;
        }
        //赋值时判断封面是否有变化
        public void CompareInitialValue(CloudItem cloudItem)
        {
            // Call this before replacing BaseItem; when the cover URL differs, the next cover
            // download replaces the existing file.
            if (this.BaseItem.Cover_url != cloudItem.Cover_url)
                this.IsCoverRefresh = true;
            else
                this.IsCoverRefresh = false;
        }
    }
}
