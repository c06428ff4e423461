/*
 * Keeps the editor's local media library: a list of imported media descriptions, saved between
 * runs and shown through a filtered and sorted collection view, next to child libraries for
 * downloadable, cloud and background items. Paths arrive from pickers, folder picks, drag and
 * drop, the recorder's ini file and the saved JSON list. LoadFile receives them, directly or
 * through _playTaskSubject, and expands folders into media files. It probes each file with
 * CheckSourceCanImport, which converts large or HEVC video, large images and SRT subtitles, and
 * then adds the results on the UI thread behind a cancellable progress dialog. Static flags set
 * during import decide which tip ImportTip shows afterwards, and the list is saved after each
 * change made through AddRange, RemoveRange or LoadFile.
 */
using Zenvitor.CommUtilities.Utils;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.Media.FFMpeg;
using Zenvitor.VideoEditor.DependencyProperties;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.Pipe;
using Zenvitor.VideoEditor.Services;
using Zenvitor.VideoEditor.View;
using Zenvitor.VideoEditor.ViewModel;
using log4net;
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Reactive.Bindings.Extensions;
using Reactive.Bindings.Notifiers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace Zenvitor.VideoEditor.Model
{
    using Reactive.Bindings;
    /// <summary>
    /// LoadMaterial reads a saved copy of this class back from JSON and uses only its Items.
    /// Members marked JsonIgnore hold runtime state such as commands, views and child libraries,
    /// which the constructor rebuilds for every instance.
    /// </summary>
    internal class SourceFile : SoureBase<DescriptionFile>
    {
        private static ILog AnotarLogger = LogManager.GetLogger("Zenvitor.VideoEditor.Model.SourceFile");
        /// <summary>
        /// Shared entry point for batches of file paths. Drag and drop, RecImportCommand,
        /// ImportCommand and ImportFolderCommand all push into it, and InitObservers runs LoadFile
        /// on a pool thread for each non-empty batch.
        /// </summary>
        private readonly ISubject<string[]> _playTaskSubject;
        /// <summary>
        /// Holds the process started by the two-argument ExecuteExe, which runs the SRT
        /// conversions. Because the field is static, it tracks only the most recently started
        /// process, and ClearConvertProcess kills that process when an import is cancelled.
        /// </summary>
        public static Process ImportConvertProcess;
        /// <summary>
        /// Holds the process started by the four-argument ExecuteExe for video transcoding.
        /// ClearConvertProcess stops it by sending "close" over the pipe instead of killing it.
        /// </summary>
        public static Process ImportConvertProcess2;
        /// <summary>
        /// Watches the recorder's RecFilePath.ini in the app data folder. A change, creation or
        /// deletion of that file calls LoadMaterialFile, which imports the paths written there.
        /// </summary>
        private FileSystemWatcher _watcher;
        [JsonIgnore]
        public SortDescription SortDescription;
        [JsonIgnore]
        public DescriptionFile DubbingDescriptionFile;

        /// <summary>
        /// The constructor order matters. _playTaskSubject and the four drag properties must exist
        /// before InitObservers subscribes to them, and View must exist before the sort and filter
        /// subscribers run, because those subscribers replay their current values at once.
        /// </summary>
        public SourceFile()
        {
            DlcFile = new SourceFileDlc();
            // Second label bar with five fixed labels keyed by BaseItem.Id. The label with Id -5
            // starts checked, and Label2ViewRefresh moves the check back to it when the Id -7
            // label has to be unchecked.
            DlcFile.LabelItems2.AddRangeOnScheduler(new LabelType[]
            {
                new FileLabelType("local_material") { IsChecked = true, BaseItem = new CloudLabelItem{Id = -5}},
                new FileLabelType("CloudMaterial") { BaseItem = new CloudLabelItem{Id = -7}},
                new FileLabelType("opening_animation") { BaseItem = new CloudLabelItem{Id = 55}},
                new FileLabelType("scene_material") { BaseItem = new CloudLabelItem{Id = 78}},
                new FileLabelType("background") { BaseItem = new CloudLabelItem{Id = -6}},
            });
            Label2View = CollectionViewSource.GetDefaultView(DlcFile.LabelItems2);
            // The label with Id -7 is hidden when the passport user id is empty or "0" (a null id
            // becomes "" first) or when the build is not the cloud version. Every other label
            // passes the filter.
            Label2View.Filter = o =>
            {
                FileLabelType label = o as FileLabelType;
                string cookies = ViewModelLocator.Instance.Passport.UserId ?? "";
                if (label.BaseItem.Id == -7)
                {
                    if (cookies == "" || cookies == "0" || (!App.IsRecCloudVersion))
                    {
                        return false;
                    }
                }

                return true;
            };
            BackGroundSourceImage = new SourceImage();
            CloudDlcFile = new SourceCloudFileDlc();

            RenameCommand.Subscribe(RenameImpl);
            RemoveFileCommand.Subscribe(RemoveFileImpl);
            AddCommands.Subscribe(AddCommandImpl);
            // Opens a modal details dialog for the file with only an OK button. The handler awaits
            // the dialog, so the command returns while the dialog is still open.
            DetailCommand.Subscribe(async v => await DialogHostHelper.Show(new DialogContainer(v, LanguageManager.Instance["detail"], "Pop/pop-attribute", "")
            {
                DialogButton = DialogButton.OK
            }));
            // Opens the folder of FileInfo.FullName. RemoveFileImpl shows that this path can
            // differ from OriginalPath, so the folder opened may be that of a converted copy.
            OpenContainFolder.Subscribe(async file => await CommonObservable.Instance.CommandOpenFolder.Execute(file.FileInfo.FullName));
            _playTaskSubject = new Subject<string[]>();


            // ReactivePropertyMode.None raises on every assignment, even when the same args are
            // written twice, and does not replay on subscribe. Each drag event the view writes
            // here therefore reaches InitObservers once and only when it happens.
            PreviewDragEnter = new ReactiveProperty<DragEventArgs>(null, ReactivePropertyMode.None);
            PreviewDragOver = new ReactiveProperty<DragEventArgs>(null, ReactivePropertyMode.None);
            PreviewDrop = new ReactiveProperty<DragEventArgs>(null, ReactivePropertyMode.None);
            Drop = new ReactiveProperty<DragEventArgs>(null, ReactivePropertyMode.None);
            // Wraps its parameter into a one-element array on the UI dispatcher. InitObservers
            // forwards the array to _playTaskSubject for import.
            RecImportCommand = ReactiveUI.ReactiveCommand.CreateFromObservable<string, string[]>(GetRecFilePaths);
            // ImportCommand and ImportFolderCommand hand the work to the shared file and folder
            // pickers. InitObservers wraps the chosen folder into a one-element array before
            // LoadFile expands it.
            ImportCommand = ReactiveUI.ReactiveCommand.CreateFromObservable<string, string[]>(CommonObservable.Instance.CommandSelectFile.Execute);
            ImportFolderCommand = ReactiveUI.ReactiveCommand.CreateFromObservable<string, string>(CommonObservable.Instance.CommandSelectFolder.Execute);
            // Commands built with CreateFromTask pass a CancellationToken, and each handler checks
            // that token before doing anything on the UI thread.
            ImportFromPhoneCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(ImportFromPhoneCommandImpl);
            RecordCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(RecordCommandImpl);
            BoxSelectionCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(BoxSelectionCommandImpl);
            View = CollectionViewSource.GetDefaultView(Items);
            // When FilterMediaType is All, every item passes; otherwise only items of that media
            // type do. The filter reads the property each time it runs, so a change takes effect
            // only after the View.Refresh done by the FilterMediaType subscriber.
            View.Filter = o => FilterMediaType.Value == MediaType.All || (o as DescriptionFile).MediaType == FilterMediaType.Value;
            // The SortDirectionType and SortPropertyName subscribers only write into the
            // SortDescription field and do not rebuild the view. Their values take effect the next
            // time Sort, PropertyName, SetPropertyName or SetSortDirection re-adds the field.
            SortDirectionType.Subscribe
                (
                    p =>
                        SortDescription.Direction = p
                );

            SortPropertyName.Subscribe
                (
                    p =>
                        SortDescription.PropertyName = p
                );
            // Refreshing re-runs the filter. Because of RaiseLatestValueOnSubscribe, this also
            // runs once right away with the value All.
            FilterMediaType.Subscribe
                (
                    p =>
                      View.Refresh()
                );


            //设置sort的属相和顺序
            Sort.Subscribe
                (
                    p =>
                    {
                        // Only "ascending" maps to Ascending; any other text, including the
                        // default "descending", maps to Descending. The keys are rebuilt with the
                        // current property first and ExtensionName second in the same direction,
                        // so items that tie on the property are ordered by extension.
                        SortDescription.Direction = p == "ascending"
                            ? ListSortDirection.Ascending
                            : ListSortDirection.Descending;
                        // The keys are cleared first because a SortDescription copy cannot be
                        // edited once it is in the collection. Without the clear, keys would pile
                        // up and the old ones would keep priority.
                        View.SortDescriptions.Clear();
                        View.SortDescriptions.Add(SortDescription);
                        //添加第二个排序字段
                        View.SortDescriptions.Add(new SortDescription
                        {
                            PropertyName = "ExtensionName",
                            Direction = SortDescription.Direction
                        });
                        ViewRefresh(View);
                    }
                );
            //设置属性名称
            SetPropertyName.Subscribe
                (
                    p =>
                    {
                        // Unlike PropertyName, this rebuilds the sort with one key and no
                        // ExtensionName tie-breaker.
                        SortDescription.PropertyName = p;
                        View.SortDescriptions.Clear();
                        View.SortDescriptions.Add(SortDescription);
                        ViewRefresh(View);
                    }
                );
            //设置属相
            PropertyName.Subscribe
                (
                    p =>
                    {
                        // Sort and PropertyName both replay their current values on subscribe.
                        // During construction, Sort therefore first sets Descending while the
                        // property is still "Name" from SortPropertyName, and then this handler
                        // sets "ImportTime". The starting order is ImportTime descending, then
                        // ExtensionName descending.
                        SortDescription.PropertyName = p;
                        View.SortDescriptions.Clear();
                        View.SortDescriptions.Add(SortDescription);
                        //添加第二个排序字段
                        View.SortDescriptions.Add(new SortDescription
                        {
                            PropertyName = "ExtensionName",
                            Direction = SortDescription.Direction
                        });
                        ViewRefresh(View);
                    }
                );
            //设置顺序
            SetSortDirection.Subscribe
                (
                    p =>
                    {
                        // Keeps the current property and replaces all keys with that one key in
                        // the given direction, which drops the ExtensionName tie-breaker.
                        SortDescription.Direction = p;
                        View.SortDescriptions.Clear();
                        View.SortDescriptions.Add(SortDescription);
                        ViewRefresh(View);
                    }
                );
            FileAreaShow.Subscribe
                (
                    o =>
                    {
                        // Only area value 3 has handling here. When that area is shown and the
                        // cloud list is still empty, cloud material is loaded on a pool thread
                        // with a new event-loop scheduler; a list that already has items is not
                        // reloaded.
                        if (o == 3)
                        {
                            if (CloudDlcFile.Items.Count == 0)
                            {
                                var loadEventLoopSchduler = new EventLoopScheduler();
                                Task.Factory.StartNew(() => { CloudDlcFile.LoadCloudMaterial(loadEventLoopSchduler); });
                            }
                        }
                    }
                );
            InitObservers();
            // root is a field initializer, so it is set before this constructor body runs. The
            // watcher matches only that exact file name in root, because IncludeSubdirectories
            // defaults to false.
            _watcher = new FileSystemWatcher(root, "RecFilePath.ini");
            _watcher.Changed += Watch_Changed;
            _watcher.Created += Watch_Changed;
            _watcher.Deleted += Watch_Changed;
            _watcher.EnableRaisingEvents = true;
        }

        public static ReactiveProperty<FrameworkElement> RenameElement { get; } = new ReactiveProperty<FrameworkElement>();

        /// <summary>
        /// 排序
        /// </summary>
        /// <param name="view"></param>
        public void ViewRefresh(ICollectionView view = null)
        {
            // The view argument is ignored and View is used instead. With no sort keys nothing
            // happens. When the first key is DisplayName (compared case-insensitively),
            // SortDescription1 is put in front with that key's direction, and any ExtensionName
            // tie-breaker is dropped.
            if (View.SortDescriptions.Count > 0)
            {
                // Example: the keys DisplayName Descending and ExtensionName Descending become
                // SortProperty Descending followed by DisplayName Descending, and then the view is
                // refreshed. For any other first key the existing keys stay and only the refresh
                // happens.
                if (View.SortDescriptions[0].PropertyName.ToUpper() == "DisplayName".ToUpper())
                {
                    var sortBefore = View.SortDescriptions[0];
                    SortDescription1.Direction = sortBefore.Direction;
                    View.SortDescriptions.Clear();
                    View.SortDescriptions.Add(SortDescription1);
                    View.SortDescriptions.Add(sortBefore);
                    View.Refresh();
                }
                else
                {
                    View.Refresh();
                }
            }
        }

        /// <summary>
        /// The main player is paused first. The call drops either the passed file or, when none is
        /// passed or the argument is not a DescriptionFile, every selected item onto the tracks at
        /// the operating area's playhead position, inside RunWithOutUndo.
        /// </summary>
        public override void AddSelectedItemsToTrack(DescriptionBase selectedItem = null, bool isRightClickOnDlc = false)
        {
            PlayerService.SetPlaying(PlayerService.MainPlayer, false);
            ITrack targetTrack = null;
            // This text key stays in AddMaterialTimes for about one second. The timer below
            // removes it on the UI dispatcher, so other code can tell that material was added
            // moments ago.
            string timeMark = DateTime.Now.ToString() + DateTime.Now.Millisecond.ToString();
            GlobalVariable.Instance.AddMaterialTimes.Add(timeMark);
            // The list is taken before the drop, so it holds the tracks that were enabled when the
            // call started.
            var enabledTracks = OutputMedia.Current.Value.Items.Where(p => p.IsEnabled).ToList();

            List<DescriptionFile> descriptions;
            DescriptionFile descriptionFile = selectedItem as DescriptionFile;
            if (descriptionFile == null)
            {
                // Items are read through the filtered and sorted View, not through Items. Selected
                // items hidden by the current media-type filter are not added, and the drop
                // follows the view's sort order.
                descriptions = View.OfType<DescriptionFile>().Where(item => item.IsSelected.Value).ToList();
            }
            else
            {
                descriptions = new List<DescriptionFile>();
                descriptions.Add(descriptionFile);
            }

            Point position = new Point();

            App.ActionManager.RunWithOutUndo(() =>
            {
                position = new Point(ViewModelLocator.Instance.AreaOperating.PointPosition, 0);
                TrackItemMoveController
                    .CreateDropItemsAndPutDown(descriptions.OfType<DescriptionBase>().ToList(), position, true, true, isRightClickOnDlc);
            });

            var trackItems = enabledTracks.SelectMany(track => track.Items).Where(item => item.IsSelected.Value);
            GlobalVariable.StrikeTip("");
            GlobalVariable.StrikeVipTip();
            Observable.Timer(TimeSpan.FromSeconds(1))
                .ObserveOnUIDispatcher()
                .Subscribe(l =>
                {
                    GlobalVariable.Instance.AddMaterialTimes.Remove(timeMark);
                });
            if (targetTrack != null && trackItems.Count() > 0)
            {
                GlobalVariable.TrackSizeAdjusting(Convert.ToDouble(trackItems.Min(o => o.Duration.Value)));
                MessageBus.Current.SendMessage(new LocateTrackPara(targetTrack, trackItems.FirstOrDefault()), "LocateTrack");
            }
        }
        public override void ClearSelection()
        {
            // Clears the selection in all four collections (cloud, background images, downloadable
            // and local) and then clears Current. ToList takes a snapshot of each sequence before
            // the setters run.
            CloudDlcFile.Items.OfType<ISelectable>().ToList().ForEach(selectable => selectable.IsSelected.Value = false);
            BackGroundSourceImage.Items.OfType<ISelectable>().ToList().ForEach(selectable => selectable.IsSelected.Value = false);
            DlcFile.Items.OfType<ISelectable>().ToList().ForEach(selectable => selectable.IsSelected.Value = false);
            Items.OfType<ISelectable>().ToList().ForEach(selectable => selectable.IsSelected.Value = false);
            Current.Value = null;
        }
        public override bool Contains(object item)
        {
            // && binds tighter than ||, so this reads: a DescriptionFile in Items, or an item in
            // DlcFile, or an item in BackGroundSourceImage. CloudDlcFile is not checked.
            return item is DescriptionFile && Items.Contains(item as DescriptionFile) || DlcFile.Contains(item) || BackGroundSourceImage.Contains(item);
        }
        public void LabelItemsCountChange()
        {
            // Counts are taken over all Items and ignore the current filter. The All label gets
            // the total and each other label the number of items with its media type. Example: 3
            // videos and 2 images give All 5, video 3, image 2, audio 0 and subtitle 0.
            LabelItems.ForEach(item =>
            {
                if (item.FileMediaType == MediaType.All)
                {
                    item.MaterialCount = Items.Count;
                }
                else
                {
                    item.MaterialCount = Items.Where(p => p.MediaType == item.FileMediaType).Count();
                }
            });
        }
        public override void LabelDataRefresh()
        {
            // Requires at least one label to be checked. The first checked label's media type
            // becomes the filter, and the FilterMediaType subscriber then refreshes View.
            FilterMediaType.Value = LabelItems.Where(o => o.IsChecked).FirstOrDefault().FileMediaType;
        }

        /// <summary>
        /// 加载上次关闭程序时，保存的媒体文件
        /// </summary>
        public override void LoadMaterial(IScheduler scheduler)
        {
            // The labels and saved items are reset through the scheduler. The saved JSON is read
            // and deserialized on the calling thread, but entries are rebuilt and added on the UI
            // dispatcher through BeginInvoke, so Items fills after this queued work runs.
            var loadStart = DateTime.Now;
            string log = $"TimeSet loadSourceFile Begin";
            AnotarLogger.Info(log);
            Items.ClearOnScheduler();
            LabelItems.ClearOnScheduler();
            // The All label starts checked, which matches FilterMediaType's default of All.
            LabelItems.AddRangeOnScheduler(new LabelType[]
            {
                new FileLabelType("all", MediaType.All){IsChecked = true},
                new FileLabelType("video", MediaType.Video),
                new FileLabelType("image", MediaType.Image),
                new FileLabelType("audio", MediaType.Audio),
                new FileLabelType("subtitle", MediaType.Ass),
            });
            if (File.Exists(SourceCategoryViewModel.PathSource))
            {
                // A whole SourceFile is deserialized only to read its Items. A null result is
                // checked on the dispatcher: nothing is added, but IsLoadLocalMaterial is still
                // set.
                SourceFile savedSourceFile = File.ReadAllText(SourceCategoryViewModel.PathSource).JsonFromString<SourceFile>();
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (savedSourceFile != null)
                    {
                        var addDescriptionFiles = new List<DescriptionFile>();
                        var tokenSource = new CancellationTokenSource();
                        savedSourceFile.Items.ForEach(o =>
                        {
                            try
                            {
                                // The saved FileInfo is used when present; otherwise one is built
                                // from OriginalPath.
                                FileInfo info = o.FileInfo ?? new FileInfo(o.OriginalPath);
                                // Expected thumbnail name: an MD5 hash of the full path plus the
                                // last-write time to the millisecond, placed under TempDir.
                                // Editing the file changes its timestamp and therefore the name,
                                // so the name no longer matches the stored EntityThumbnail and the
                                // entry is rebuilt.
                                string thumbPath = System.IO.Path.Combine(App.TempDir, (Path.GetFullPath(info.FullName) + info.LastWriteTime.ToString("yyMMddHHmmssfff")).GetMD5HashString(true, true)) + "_Thumbnail.png";
                                // An entry is rebuilt only when the thumbnail is missing or its
                                // path differs from the stored one (ignoring case). Audio and
                                // subtitle entries are not rebuilt and keep their saved
                                // description.
                                if (!File.Exists(thumbPath) || !(string.Equals(o.EntityThumbnail, thumbPath, StringComparison.OrdinalIgnoreCase)))
                                {
                                    if (o.MediaType != MediaType.Audio && o.MediaType != MediaType.Ass)
                                    {
                                        // The source is probed and, if needed, converted again.
                                        // The fresh description replaces o in the list being
                                        // built, and the old ImportTime is carried over so sorting
                                        // by import time stays the same.
                                        CheckSourceCanImport(info, out ConvertTask convertTask, tokenSource.Token);
                                        var importTime = o.ImportTime;
                                        o = new DescriptionFile(convertTask)
                                        {
                                            OriginalPath = info.FullName,
                                            DisplayName = info.Name,
                                            State = DlcState.None,
                                            DlProgress = 0, //下载进度,
                                        };
                                        o.ReInit();
                                        o.Refresh();
                                        o.ImportTime = importTime;
                                    }

                                }
                                // State and progress are reset on every entry, rebuilt or not, so
                                // a saved download state is not restored.
                                o.State = DlcState.None;
                                o.DlProgress = 0;
                                addDescriptionFiles.Add(o);
                            }
                            catch (Exception ex)
                            {
                                // An entry that fails to rebuild is still kept in its saved form.
                                // The error is only logged, so one broken file does not stop the
                                // rest.
                                addDescriptionFiles.Add(o);
                                string errorLog = "LoadMaterial:" + ex.ToString();
                                AnotarLogger.Info(errorLog);
                            }
                        });
                        // The AddRange override also saves the list when at least one entry was
                        // added.
                        AddRange(addDescriptionFiles);
                    }
                    // Set even when the saved list was null, to mark that loading has finished.
                    IsLoadLocalMaterial = true;
                    LabelItemsCountChange();
                }));
            }
            else
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    IsLoadLocalMaterial = true;
                }));
            }
            // Label counts are recomputed whenever Items.Count changes, and once right away
            // because WhenAnyValue emits the current value. While the guide is showing, its step
            // is advanced after 50 ms on the UI dispatcher.
            this.WhenAnyValue(o => o.Items.Count)
                .SubscribeOnUIDispatcher()
                .Subscribe(o =>
                {
                    LabelItemsCountChange();
                    if (ViewModelLocator.Instance.WindowMain.ShouldShowGuide.Value)
                    {
                        Observable.Timer(TimeSpan.FromMilliseconds(50))
                                 .ObserveOnUIDispatcher()
                                 .Subscribe(p =>
                                 {
                                     ViewModelLocator.Instance.WindowMain.UpdateGuideValue("AddToTrack");
                                 });
                        
                    }
                });
            // When this flag is set, any recorder paths already in the ini file are imported now,
            // since the watcher reacts only to later changes.
            if (App.IsPrivevelInvoke)
            {
                LoadMaterialFile();
            }
            // Label titles are re-localized on every language change.
            LanguageManager.Instance.CurrentLanguageChanged.Subscribe(lang =>
            {
                LabelItems.ForEach(item => item.SetTitleName());
            });
            var loadEnd = DateTime.Now;
            // Elapsed time through tick subtraction, which equals loadEnd - loadStart. For
            // example, 1.5 seconds is recorded as ImportTime 1.5 together with the current item
            // count.
            var span = new TimeSpan(loadEnd.Ticks).Subtract(new TimeSpan(loadStart.Ticks));
            var times = new
            {
                ImportTime = span.TotalSeconds,
                ImportCount = Items.Count(),
            };
            BehaviorHelper.Time.SetData("FileLoad", ServiceStack.StringExtensions.ToJson(times));
            log = $"TimeSet loadSourceFile End , {span.TotalSeconds}";
            AnotarLogger.Info(log);
        }
        /// <summary>
        /// 加载教程视频
        /// </summary>
        public void LoadGuideMaterial()
        {
            // The simplified-Chinese guide video is used when the configured language is
            // ChineseSimplified, otherwise the English one, both under ProgramDataDir. Nothing is
            // added when the file is missing or the build is OEM; otherwise AddRange saves the
            // list.
            string fileName = Path.Combine(App.ProgramDataDir, ConfigFiles.Language == "ChineseSimplified" ? @"Data\Guide\guide-zh.mp4" : @"Data\Guide\guide-en.mp4");
            if (File.Exists(fileName) && (!App.IsOEM))
            {
                DescriptionFile guideFile = new DescriptionFile(new ConvertTask(fileName))
                {
                    DisplayName = ConfigFiles.Language == "ChineseSimplified" ? "教程视频" : "Guide"
                };
                AddRange(new List<DescriptionFile>() { guideFile });
            }
        }

        [JsonIgnore, Reactive] public bool IsLabelVisib { get; set; } = true;
        public ReactiveProperty<string> PropertyName { get; } = new ReactiveProperty<string>("ImportTime", ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);
        /// <summary>
        /// 文件排序prop
        /// </summary>
        public ReactiveProperty<string> Sort { get; } = new ReactiveProperty<string>("descending", ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);
        /// <summary>
        /// These sort keys are offered to the user. Each is used as a property path on the items by
        /// the collection view, so each must name a property of DescriptionFile.
        /// </summary>
        public String[] PropertyNames { get; } = new[]
        {
            "DisplayName",
            "Duration",
            "MediaType",
            "ImportTime",
        };
        /// <summary>
        /// Values for Sort. Only "ascending" gives ascending order; every other value gives
        /// descending.
        /// </summary>
        public String[] Sorts { get; } = new[]
        {
            "ascending",
            "descending",
        };
        /// <summary>
        /// Index of the visible file area. The constructor handles only value 3, which loads the
        /// cloud list.
        /// </summary>
        [JsonIgnore, Reactive] public ReactiveProperty<int> FileAreaShow { get; set; } = new ReactiveProperty<int>(0, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);
        [JsonIgnore]
        public ReactiveCommand<DescriptionFile> RenameCommand { get; } = new ReactiveCommand<DescriptionFile>();
        [JsonIgnore]
        public ReactiveCommand<DescriptionFile> RemoveFileCommand { get; } = new ReactiveCommand<DescriptionFile>();
        /// <summary>
        /// 是否正在重命名
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<bool> IsRenaming { get; } = new ReactiveProperty<bool>();
        /// <summary>
        /// Combining a single path returns it unchanged, so root is the app data folder itself, the
        /// folder the watcher and LoadMaterialFile use.
        /// </summary>
        string root = System.IO.Path.Combine(new[] { App.AppdataDir });

        /// <summary>
        /// 筛选文件类型
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<MediaType> FilterMediaType { get; } = new ReactiveProperty<MediaType>(MediaType.All, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);
        /// <summary>
        /// 排序方式
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<ListSortDirection> SortDirectionType { get; } = new ReactiveProperty<ListSortDirection>(ListSortDirection.Ascending, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);
        /// <summary>
        /// 排序属性
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<string> SortPropertyName { get; } = new ReactiveProperty<string>("Name", ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);

        /// <summary>
        /// ViewRefresh puts this key in front of a DisplayName sort. Only its Direction changes
        /// there; its PropertyName stays SortProperty.
        /// </summary>
        [JsonIgnore]
        public SortDescription SortDescription1 = new SortDescription
        {
            PropertyName = "SortProperty"
        };
        /// <summary>
        /// Observed in InitObservers: true adds DubbingDescriptionFile to Items, and false replaces
        /// it with a fresh description of the same path.
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<bool> FileDubbing = new ReactiveProperty<bool>(false, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);

        /// <summary>
        /// 拖拽事件
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<DragEventArgs> PreviewDragEnter { get; }

        /// <summary>
        /// 拖拽事件
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<DragEventArgs> PreviewDragOver { get; }

        /// <summary>
        /// 拖拽事件
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<DragEventArgs> PreviewDrop { get; }

        /// <summary>
        /// 拖拽事件
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<DragEventArgs> Drop { get; }

        [JsonIgnore]
        public ReactiveCommand<string, string[]> RecImportCommand { get; }

        /// <summary>
        /// 导入文件
        /// </summary>
        [JsonIgnore]
        public ReactiveCommand<string, string[]> ImportCommand { get; }

        /// <summary>
        /// 导入文件夹
        /// </summary>
        [JsonIgnore]
        public ReactiveCommand<string, string> ImportFolderCommand { get; }

        /// <summary>
        /// 导入配乐
        /// </summary>
        [JsonIgnore]
        public ReactiveCommand<string> ImportDubbingCommand { get; } = new ReactiveCommand<string>();

        /// <summary>
        /// 更新配乐
        /// </summary>
        [JsonIgnore]
        public ReactiveCommand<DescriptionFile> UpdateDubbingCommand { get; } = new ReactiveCommand<DescriptionFile>();

        [JsonIgnore]
        public ReactiveCommand<DescriptionFile> DetailCommand { get; } = new ReactiveCommand<DescriptionFile>();

        [JsonIgnore]
        public ReactiveCommand<DescriptionFile> OpenContainFolder { get; } = new ReactiveCommand<DescriptionFile>();

        /// <summary>
        /// Plain commands with no stored value, unlike the ReactiveProperty pair above. They act
        /// only when executed and do not replay on subscribe.
        /// </summary>
        [JsonIgnore]
        public ReactiveCommand<string> SetPropertyName { get; } = new ReactiveCommand<string>();

        [JsonIgnore]
        public ReactiveCommand<ListSortDirection> SetSortDirection { get; } = new ReactiveCommand<ListSortDirection>();

        [JsonIgnore]
        public ReactiveCommand<object, Unit> ImportFromPhoneCommand { get; }

        /// <summary>
        /// 录制
        /// </summary>
        [JsonIgnore]
        public ReactiveCommand<object, Unit> RecordCommand { get; }

        public ICommand BoxSelectionCommand { get; }

        [JsonIgnore]
        public ReactiveProperty<bool> IsVisible { get; set; }
        /// <summary>
        /// Set by LoadMaterial on the dispatcher once the saved list has been processed, or right
        /// away when no saved list exists.
        /// </summary>
        [JsonIgnore]
        public bool IsLoadLocalMaterial { get; set; }
        [JsonIgnore]
        public bool IsLocalSelectVideoSingle { get; set; }
        [JsonIgnore]
        public SourceFileDlc DlcFile
        {
            get; set;
        }

        [JsonIgnore]
        public SourceCloudFileDlc CloudDlcFile { get; set; }

        [JsonIgnore]
        public SourceImage BackGroundSourceImage { get; set; }
        [JsonIgnore] private BusyNotifier Busy { get; } = new BusyNotifier();

        private void RenameImpl(DescriptionFile element)
        {
            // The element is used only to make it Current before IsRenaming is set to true;
            // nothing in this class sets it back to false.
            Current.Value = element;
            IsRenaming.Value = true;
        }

        private async void RemoveFileImpl(DescriptionFile element)
        {
            // The argument is ignored, and every selected DescriptionFile in Items is removed.
            // RemoveRange saves the list when the selection was not empty.
            List<DescriptionFile> items = Items.OfType<ISelectable>().Where(p => p.IsSelected.Value).OfType<DescriptionFile>().ToList();
            RemoveRange(items);
            object previewing = PlayerService.PreviewingObject?.Value;
            // The previewed object is either a description or a tuple whose Item1 is one. If a
            // removed file is being previewed, the player is first switched back to the output
            // preview.
            DescriptionBase item = (previewing as Tuple<DescriptionBase, object>)?.Item1 ?? previewing as DescriptionBase;
            if (items?.Any(file => Equals(file, item)) == true)
            {
                await ViewModelLocator.Instance.AreaOperating.SetPlayOutputCommand.Execute(null);
            }
            await Task.Run(() =>
            {
                try
                {
                    // Only converted copies are deleted: files whose FileInfo path differs from
                    // OriginalPath and lies under the program's ProgramData folder. The user's
                    // source files are left alone, and the deletion runs on a pool thread.
                    items.Where(o => o.OriginalPath != o.FileInfo.FullName && o.FileInfo.FullName.Contains("ProgramData\\Zenvitor\\Video Editor Pro\\"))
                        .Select(o => o.FileInfo.FullName)
                        .ForEach(path =>
                        {
                            if (File.Exists(path))
                            {
                                File.Delete(path);
                            }
                        });
                }
                catch (Exception ex)
                {
                    string log = "sourcefile delete convert file:" + ex.ToString();
                    AnotarLogger.Error(log);
                }
            });
        }

        private async void AddCommandImpl(string[] files)
        {
            {

                // The lambda calls LoadFile without returning its task, so Task.Run treats it as
                // an Action. This await ends once LoadFile first yields, not when the import
                // finishes.
                await Task.Run(() => { LoadFile(files); });
            }


        }
        private void InitObservers()
        {
            // Empty or null batches are dropped. Each remaining batch runs LoadFile on a pool
            // thread, and because this lambda returns the task, the await lasts for the whole
            // import.
            _playTaskSubject
                .Where(files => !files.IsNullOrEmpty())
                .Subscribe(async files =>
                {
                    await Task.Run(() => { return LoadFile(files); });
                });


            PreviewDragEnter
                .Where(args => args != null)
                .Subscribe(args =>
                {
                    // The drag is accepted as Link only when the data is a file drop with at least
                    // one existing file or folder, masked by what the source allows. For example,
                    // a source that allows Copy only gets None, because Link & Copy is None.
                    args.Effects = (args.Data.GetDataPresent(DataFormats.FileDrop) && (args.Data.GetData(DataFormats.FileDrop, true) as string[])?.Any(path => File.Exists(path) || Directory.Exists(path)) == true) ? DragDropEffects.Link & args.AllowedEffects : DragDropEffects.None;
                });

            PreviewDragOver
                .Where(args => args != null)
                .Subscribe(args =>
                {
                    // The same rule is repeated for drag-over so the cursor keeps showing the same
                    // answer while the drag moves.
                    args.Effects = (args.Data.GetDataPresent(DataFormats.FileDrop) && (args.Data.GetData(DataFormats.FileDrop, true) as string[])?.Any(path => File.Exists(path) || Directory.Exists(path)) == true) ? DragDropEffects.Link & args.AllowedEffects : DragDropEffects.None;
                });

            PreviewDrop
                .Where(args => args != null)
                .Subscribe(args =>
                {
                    // The same rule is repeated for preview-drop, which sets the Effects that the
                    // Drop filter below reads.
                    args.Effects = (args.Data.GetDataPresent(DataFormats.FileDrop) && (args.Data.GetData(DataFormats.FileDrop, true) as string[])?.Any(path => File.Exists(path) || Directory.Exists(path)) == true) ? DragDropEffects.Link & args.AllowedEffects : DragDropEffects.None;
                });

            Drop
                .Where(args => args != null && (args.Effects & DragDropEffects.Link) != 0 && args.Data.GetDataPresent(DataFormats.FileDrop))
                .Do(args =>
                {
                    if (!(args.Source is UIElement source))
                    {
                        return;
                    }
                    Func<UIElement, bool?> action = element => element?.Focus();
                    source.SafeInvoke(action);
                })
                .Select(args => args.Data.GetData(DataFormats.FileDrop, true) as string[])
                .Subscribe(_playTaskSubject);

            // With true, the current dubbing file is added to Items. With false, it is removed and
            // replaced by a new description of the same Path stamped with the current time; the
            // new one becomes DubbingDescriptionFile and the list is saved. The first emission
            // during construction does nothing because the field is still null.
            FileDubbing
                .WhenAnyValue(fileDubbing => fileDubbing.Value)
                .Subscribe(
                    value =>
                    {
                        if (DubbingDescriptionFile != null)
                        {
                            if (value)
                            {
                                Items.Add(DubbingDescriptionFile);
                            }
                            else
                            {
                                Items.Remove(DubbingDescriptionFile);
                                var file = new DescriptionFile(DubbingDescriptionFile.Path);
                                file.ImportTime = DateTime.Now;
                                Items.Add(file);
                                DubbingDescriptionFile = file;
                                ViewModelLocator.Instance.AreaSource.SaveSourcesList();
                            }
                        }

                    });

            // Picker and recorder results flow straight into the subject. A folder pick becomes a
            // one-element array, which LoadFile expands into the media files inside it.
            RecImportCommand.Subscribe(_playTaskSubject);
            ImportCommand.Subscribe(_playTaskSubject);
            ImportFolderCommand
            .Select(p =>
                new[] {
                    p
                }
            )
            .Subscribe(_playTaskSubject);
            ImportDubbingCommand
                .Subscribe(
                    f =>
                    {
                        // Adds through Items.Add rather than AddRange, so the list is not saved
                        // here.
                        Items.Add(CreateDubbingFile(f));
                    });
            UpdateDubbingCommand
                .Subscribe(
                    f =>
                    {
                        // f is replaced by a fresh description of the same path, which is then
                        // selected, made Current, and the list saved. Other items keep their
                        // selection state.
                        Items.Remove(f);
                        DescriptionFile descriptionFile = CreateDubbingFile(f.Path);
                        Items.Add(descriptionFile);
                        descriptionFile.IsSelected.Value = true;
                        Current.Value = descriptionFile;
                        ViewModelLocator.Instance.AreaSource.SaveSourcesList();
                    });
        }

        public async Task<int> LoadFile(string[] files)
        {
            // Distinct ignores case, so a pattern listed in two cases is searched only once.
            string[] formatsMedia = FileAssociation.Instance.FormatsMedia.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

            //展开文件夹
            string[] totalFiles = files.Where(path => !path.IsNullOrWhiteSpace() && !string.Equals(Path.GetPathRoot(path), path, StringComparison.OrdinalIgnoreCase))
                .SelectMany(item =>
                {
                    // Empty paths and bare drive roots such as "C:\" are skipped before this step.
                    // A file is kept when its extension matches a pattern's extension, for example
                    // ".mp4" from "*.mp4", ignoring case; otherwise isImportTip is set for the
                    // unsupported-type tip. A folder is searched recursively with each pattern.
                    if (File.Exists(item))
                    {
                        string extension = Path.GetExtension(item);
                        if (formatsMedia.Select(Path.GetExtension).Any(ext => string.Equals(extension, ext, StringComparison.OrdinalIgnoreCase)))
                        {
                            return new[] { item };
                        }
                        else
                        {
                            isImportTip = true;
                        }
                    }
                    else if (Directory.Exists(item))
                    {
                        try
                        {
                            return formatsMedia.SelectMany(s =>
                            {
                                try
                                {
                                    // ToArray runs the enumeration inside this try, so an access
                                    // error drops only this pattern's results instead of failing
                                    // the whole query later.
                                    return Directory.EnumerateFiles(item, s, SearchOption.AllDirectories).ToArray();
                                }
                                catch
                                {
                                    return Enumerable.Empty<string>();
                                }
                            });
                        }
                        catch
                        {
                        }
                    }
                    return Enumerable.Empty<string>();
                })
                .Distinct()
                .Where(File.Exists).ToArray();
            if (totalFiles.Length == 0)
            {
                // With nothing to import, only the pending tips are shown; the list is not saved
                // and no dialog opens.
                ImportTip();
                return 1;

            }
            Application.Current.SafeInvoke(() =>
            {
                // Resets the filter to All and checks the All label so the newly added files are
                // visible.
                FilterMediaType.Value = MediaType.All;
                LabelType type = LabelItems.Where(o => o.FileMediaType == MediaType.All).FirstOrDefault();
                if (type != null) { type.IsChecked = true; }
            });

            // 解析出所有已经成功加载的文件

            var tokenSource = new CancellationTokenSource();
            // Reset for each import. CreateDescriptionFile reads this flag so that files stopped
            // by a cancel are not flagged as unsupported.
            isImportCancel = false;
            BehaviorHelper.Funnel.SetData("ImportFileBegin", totalFiles.Count().ToString());
            try
            {
                // The dialog's opened handler does the import. The awaited result is the dialog's
                // close value turned into text, which is compared with "Cancel" below.
                string result = (await Application.Current.SafeInvokeAsync(async () =>
                {
                    FileImport fileImport = new FileImport() { Total = 100 };
                    Func<FileInfo, DescriptionFile> Generate = (info) =>
                    {
                        return CreateDescriptionFile(info, fileImport, tokenSource.Token);
                    };
                    DialogContainer dlg = new DialogContainer(fileImport, LanguageManager.Instance["importing"], "Pop/pop-import", "")
                    {
                        DialogButton = DialogButton.Cancel
                    };
                    return await DialogHostHelper.Show(dlg,
                        async (sender, args) =>
                        {
                            await Task.Run(() =>
                            {
                                FileInfo[] allFileInfos = totalFiles.Select(s => new FileInfo(s)).ToArray();
                                // Each file is worth 100 points. A file that is built adds 15
                                // before probing, brings the probe step to a total of 70 and adds
                                // 15 after it, for 100. For example, three files give a Total of
                                // 300.
                                fileImport.Total = allFileInfos.Length * 100;
                                try
                                {
                                    // Files are processed one after another, and null or Unknown
                                    // results are skipped. When an item with the same OriginalPath
                                    // exists, the new description takes that item's ImportTime and
                                    // the old item is removed before the new one is added, both on
                                    // the UI thread.
                                    allFileInfos.Select(Generate).Where(o => o != null && o.MediaType != MediaType.Unknown).ForEach(o =>
                                    {
                                        o.ImportTime = DateTime.Now;
                                        // allFiles 里的 instance 是worker中实例化的, 这里要替换成source中的对象
                                        DescriptionFile theFile = Items.FirstOrDefault(o1 =>
                                                string.Equals(o1.OriginalPath, o.OriginalPath, StringComparison.OrdinalIgnoreCase));
                                        if (theFile != null)
                                        {
                                            o.ImportTime = theFile.ImportTime;
                                            Application.Current.Dispatcher.Invoke(new Action(() =>
                                            {
                                                Items.Remove(theFile);
                                            }));
                                        }
                                        Application.Current.Dispatcher.Invoke(new Action(() =>
                                        {
                                            Items.Add(o);
                                        }));

                                        BehaviorHelper.Funnel.SetData("ImportFileEnd", "1");
                                    });
                                }
                                catch(Exception ex)
                                {
                                    string log = "LoadFile:" + ex.ToString();
                                    AnotarLogger.Error(log);
                                }

                                // 选中首个添加的媒体库文件
                                if (!totalFiles.IsNullOrEmpty())
                                {
                                    // The selection is replaced. Each item whose full path or
                                    // OriginalPath matches an imported path (ignoring case) is
                                    // selected and all others are deselected. The first selected
                                    // item in Items order becomes Current, is scrolled into view
                                    // and previewed. Files that failed to import are not in Items
                                    // and select nothing.
                                    Application.Current.SafeInvoke(() =>
                                    {
                                        DescriptionFile[] allFiles = Items.Where(file => file?.IsSelected != null).ToArray();
                                        allFiles.ForEach(file =>
                                        {
                                            file.IsSelected.Value = totalFiles.Any(
                                                path => string.Equals(path, file.FileInfo.FullName, StringComparison.OrdinalIgnoreCase)
                                                    || string.Equals(path, file.OriginalPath, StringComparison.OrdinalIgnoreCase));
                                        });
                                        DescriptionFile firstFile = allFiles.FirstOrDefault(file => file.IsSelected.Value);

                                        Current.Value = firstFile;
                                        // Queued with BeginInvoke, so the resort runs after this
                                        // selection pass has returned.
                                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                        {
                                            ViewRefresh();
                                        }));
                                        MessageBus.Current.SendMessage(firstFile, "LocateSources");
                                        PlayerService.PreviewCommand.Execute(firstFile).Subscribe();
                                    });
                                }
                                if (ViewModelLocator.Instance.WindowMain.ShouldShowGuide.Value)
                                {
                                    ViewModelLocator.Instance.WindowMain.UpdateGuideValue("AddToTrack");
                                }
                            }, tokenSource.Token);

                            // When the work finishes, the dialog is closed with false. If the user
                            // already cancelled, the session has ended and is left alone.
                            if (!args.Session.IsEnded)
                            {
                                args.Session.Close(false);
                            }
                        },
                        (sender, args) =>
                        {
                            // Cancelling the token makes CreateDescriptionFile return null for the
                            // files still waiting, and any running conversion is ended. The pool
                            // task then finishes the loop quickly.
                            tokenSource.Cancel();
                            ClearConvertProcess();
                            isImportCancel = true;
                        });
                }, tokenSource.Token, DispatcherPriority.Normal)).ToString();
                // A cancel result also clears all pending tip flags and the message, so no tip
                // follows a cancelled import.
                if (result == "Cancel")
                {
                    {
                        ClearConvertProcess();
                        isImportCancel = true;
                        isImportTip = false;
                        isPathLengthTooLong = false;
                        failImportTip = "";
                    }
                }
            }
            catch(Exception e)
            {
                // The TaskCanceledException caused by the token is swallowed; any other exception
                // propagates to the caller.
                if (!(e is TaskCanceledException))
                {
                    throw e;
                }
            }
            // On completion, the tips collected during the import are shown and the list is saved,
            // which also keeps the replaced ImportTime values.
            ImportTip();
            ViewModelLocator.Instance.AreaSource.SaveSourcesList();
            return 1;
        }
        public static void ClearConvertProcess()
        {
            // Stops a running conversion: the transcoder is sent "close" over the pipe and the
            // pipe is closed, and the other process is killed. Each step swallows its own
            // exceptions, so a failure in one does not skip the other.
            try
            {
                if(ImportConvertProcess2 != null  && (!ImportConvertProcess2.HasExited) )
                {
                    PipeManage.SendPipeMessage("close");
                    PipeManage.ClosePipe();
                }
            }
            catch(Exception)
            {

            }
            try
            {
                if (ImportConvertProcess != null && (!ImportConvertProcess.HasExited))
                {
                    ImportConvertProcess.Kill();
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Static import state shared by all instances and static helpers. It is set while files
        /// are probed and read, then cleared, by ImportTip.
        /// </summary>
        private static bool isImportTip = false;
        /// <summary>
        /// Set when a path exceeds 1040 UTF-8 bytes. ImportTip shows this message ahead of the
        /// others.
        /// </summary>
        private static bool isPathLengthTooLong = false;
        private static string failImportTip = "";
        private static bool isImportCancel = false;

        public override void AddRange(List<DescriptionFile> items)
        {
            // Saves only when something was added, so an empty list causes no write.
            base.AddRange(items);
            if (!items.IsNullOrEmpty())
            {
                ViewModelLocator.Instance.AreaSource.SaveSourcesList();
            }
        }

        public override void RemoveRange(List<DescriptionFile> items)
        {
            // Saves only when something was removed, in the same way as AddRange.
            base.RemoveRange(items);
            if (!items.IsNullOrEmpty())
            {
                ViewModelLocator.Instance.AreaSource.SaveSourcesList();
            }
        }

        static DescriptionFile CreateDescriptionFile(FileInfo info, FileImport fileImport, CancellationToken token)
        {
            // Builds a description for one file on a pool thread, pushing progress to the dialog
            // through the dispatcher. Returns null when cancelled or not importable. Subtitle
            // extensions give a DescriptionAss and all others a DescriptionFile, each built from
            // the probe's task.
            DescriptionFile descriptionFile = null;
            if (!token.IsCancellationRequested)
            {
                var importStart = DateTime.Now;
                fileImport.FileName = info.Name;
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    fileImport.Progress += 15;
                }));
                // Progress before probing. The next step raises this stage to exactly convertTime
                // (70) no matter how much the converter reported. For example, if conversion
                // output added 52, Progress rises by 70 - (52) = 18.
                var frontProgress = fileImport.Progress;
                bool canImport = CheckSourceCanImport(info, out ConvertTask convertTask, token, fileImport);
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    //展示进度条
                    fileImport.Progress += convertTime - (fileImport.Progress - frontProgress);
                }));
                if (canImport && !token.IsCancellationRequested)
                {
                    descriptionFile = FileAssociation.SubtitleFiles.Contains(Path.GetExtension(info.FullName), StringComparison.OrdinalIgnoreCase) ? (convertTask != null ? new DescriptionAss(convertTask) : new DescriptionAss(info.FullName)) : (convertTask != null ? new DescriptionFile(convertTask) : new DescriptionFile(info.FullName));
                    // OriginalPath keeps the user's file even when the task points at a converted
                    // copy. LoadFile matches existing items and selects new ones by this path.
                    descriptionFile.OriginalPath = info.FullName;//path做下替换，重新做了基数导致路径改变
                    descriptionFile.DisplayName = info.Name;
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        //展示进度条
                        fileImport.Progress += 15;
                    }));
                }
                if (descriptionFile == null)
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        //展示进度条
                        fileImport.Progress += 30;
                    }));
                }
                // The unsupported-type tip is flagged only while no cancel has happened, so
                // cancelled files are not reported as unsupported.
                if (!canImport || (descriptionFile != null && descriptionFile.MediaType == MediaType.Unknown))
                {
                    if (!isImportCancel)
                    {
                        // 提示不支持的类型
                        isImportTip = true;
                    }
                }
                var importEnd = DateTime.Now;
                var time = (importEnd - importStart).TotalMilliseconds;
                // Records the time in milliseconds for this file, including any conversion done
                // during probing.
                BehaviorHelper.FunctionUsing.SetData("import_duration", time.ToString());
            }
            return descriptionFile;
        }
        public static void ImportTip()
        {
            // At most one tip is shown, 200 ms later on the UI dispatcher. The path-length message
            // comes first, then a custom failure message, then the unsupported-format message. In
            // OEM builds that last message also offers a button that opens the online converter.
            if (isImportTip || isPathLengthTooLong)
            {
                // isImportTip is cleared before the timers fire, while the other flags are cleared
                // at the end of this call.
                isImportTip = false;
                if (isPathLengthTooLong)
                {
                    Observable.Timer(TimeSpan.FromMilliseconds(200))
                        .ObserveOnUIDispatcher()
                        .Subscribe(async p =>
                        {
                            DialogContainer dlg = new DialogContainer(new TextBlock() { Width = 390, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Text = LanguageManager.Instance["PathLengthTip"], HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                        LanguageManager.Instance["popupTips"], "logo", "")
                            {
                                DialogButton = DialogButton.OK,
                                Width = 550,
                                Height = 250
                            };
                            var result = await DialogHostHelper.Show(dlg);
                        });
                }
                else if (!string.IsNullOrEmpty(failImportTip))
                {
                    // The message is copied because failImportTip is cleared below, before the
                    // timer callback runs.
                    string tipText = failImportTip;
                    Observable.Timer(TimeSpan.FromMilliseconds(200))
                        .ObserveOnUIDispatcher()
                        .Subscribe(async p =>
                        {
                            DialogContainer dlg = new DialogContainer(new TextBlock() { Width = 390, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Text = tipText, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                            LanguageManager.Instance["popupTips"], "logo", "")
                            {
                                DialogButton = DialogButton.OK,
                                Width = 550,
                                Height = 250
                            };
                            var result = await DialogHostHelper.Show(dlg);
                        });
                }
                else
                {
                    Observable.Timer(TimeSpan.FromMilliseconds(200))
                        .ObserveOnUIDispatcher()
                        .Subscribe(async p =>
                        {
                            if (App.IsDrateVan)
                            {
                                DialogContainer dlg1 = new DialogContainer(new TextBlock() { Width = 390, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Text = LanguageManager.Instance["convert_tip1"], HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                                    LanguageManager.Instance["popupTips"], "logo", "")
                                {
                                    DialogButton = DialogButton.OK,
                                    Width = 550,
                                    Height = 250
                                };
                                await DialogHostHelper.Show(dlg1);
                            }
                            else
                            {
                                TextBlock tipTb = new TextBlock() { Width = 390, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Text = LanguageManager.Instance["convert_tip1"], HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                                if (!App.IsOEM)
                                {
                                    DialogContainer dlg1 = new DialogContainer(tipTb, LanguageManager.Instance["popupTips"], "logo", "")
                                    {
                                        DialogButton = DialogButton.OK,
                                        Width = 550,
                                        Height = 250
                                    };
                                    await DialogHostHelper.Show(dlg1);
                                }
                                else
                                {
                                    DialogContainer dlg = new DialogContainer(tipTb, LanguageManager.Instance["popupTips"], "logo", LanguageManager.Instance["convert_btn"])
                                    {
                                        DialogButton = DialogButton.OKCancel,
                                        Width = 550,
                                        Height = 250
                                    };
                                    var result = await DialogHostHelper.Show(dlg);
                                    // Only OK opens the online converter. The result text is
                                    // compared in upper case, so the case of the dialog's result
                                    // does not matter.
                                    if (result.ToString().ToUpper() == "OK")
                                    {
                                        BehaviorHelper.FunctionUsing.SetData("tip_convert_btn", "1");
                                        await CommonObservable.Instance.CommandOpenUrl.Execute(Urls.Instance.OnlineVideoConverterUrl);
                                    }
                                }
                            }

                        });
                }
                isPathLengthTooLong = false;
                failImportTip = "";
            }
        }

        private static DescriptionFile CreateDubbingFile(string filePath)
        {
            return new DescriptionFile(filePath);
        }

        /// <summary>
        /// Runs a command-line tool with no window and blocks the calling thread until it exits.
        /// While it runs, the handle sits in ImportConvertProcess so ClearConvertProcess can kill
        /// it. All exceptions, including a missing executable, are swallowed.
        /// </summary>
        public static void ExecuteExe(string executePath, string arguments)
        {
            try
            {
                ImportConvertProcess = new Process();
                ImportConvertProcess.StartInfo.FileName = executePath;//执行exe 
                ImportConvertProcess.StartInfo.Arguments = arguments;//执行exe  传入参数 
                ImportConvertProcess.StartInfo.UseShellExecute = false;
                ImportConvertProcess.StartInfo.CreateNoWindow = true;
                ImportConvertProcess.StartInfo.RedirectStandardInput = true;
                ImportConvertProcess.StartInfo.RedirectStandardOutput = true;
                ImportConvertProcess.StartInfo.RedirectStandardError = true;
                //设置命令参数执行顺序
                ImportConvertProcess.Start();
                ImportConvertProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                ImportConvertProcess.BeginErrorReadLine();
                ImportConvertProcess.WaitForExit();
                ImportConvertProcess.Close();
                ImportConvertProcess.Dispose();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Share of each file's 100 progress points given to probing and conversion.
        /// SetVideoConvertProcess scales frame counts to this value, and CreateDescriptionFile
        /// raises the step to it.
        /// </summary>
        static private double convertTime = 70;
        /// <summary>
        /// 调用执行 转码的exe文件
        /// </summary>
        /// <param name="executePath"></param>
        /// <param name="arguments"></param>
        public static void ExecuteExe(string executePath, string arguments, ConvertTask convertTask, FileImport fileImport)
        {
            // Opens the server pipe before starting the transcoder, so ClearConvertProcess can
            // send it "close". Progress is parsed from its output by SetVideoConvertProcess. The
            // pipe is closed after a normal exit and also on failure.
            try
            {
                PipeManage.CreateSeverPipe("");
                ImportConvertProcess2 = new Process();
                ImportConvertProcess2.StartInfo.FileName = executePath;//执行exe 
                ImportConvertProcess2.StartInfo.Arguments = arguments;//执行exe  传入参数 
                ImportConvertProcess2.StartInfo.UseShellExecute = false;
                ImportConvertProcess2.StartInfo.CreateNoWindow = true;
                ImportConvertProcess2.StartInfo.RedirectStandardInput = true;
                ImportConvertProcess2.StartInfo.RedirectStandardOutput = true;
                ImportConvertProcess2.StartInfo.RedirectStandardError = true;

                //设置命令参数执行顺序
                ImportConvertProcess2.Start();

                ImportConvertProcess2.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                SetVideoConvertProcess(ImportConvertProcess2, convertTask, fileImport);
                //设置命令参数执行顺序
                ImportConvertProcess2.WaitForExit();
                ImportConvertProcess2.Close();
                ImportConvertProcess2.Dispose();
                string logc = "PipeManage.CreateSeverPipe()4";
                AnotarLogger.Info(logc);
                PipeManage.ClosePipe();
            }
            catch (Exception ex)
            {
                PipeManage.ClosePipe();
                string log = "ExecuteExe"+ ex.ToString();
                AnotarLogger.Info(log);
            }

        }
        public static void convertVideo(FileInfo info, ConvertTask convertTask, FileImport fileImport)
        {
            // Converts HEVC video, or any video of at least 8294400 pixels (3840 × 2160), into
            // ConvertFilePath. HEVC below that size keeps its resolution. checked makes an
            // overflowing width × height throw instead of wrapping around.
            if (convertTask.in_fname.ToUpper() == "HEVC" || checked(convertTask.in_reso_w * convertTask.in_reso_h) >= 8294400)//4k转1080p
            {
                int targetWidth = convertTask.in_reso_w;
                int targetHeight = convertTask.in_reso_h;
                if (checked(convertTask.in_reso_w * convertTask.in_reso_h) >= 8294400)
                {
                    var shortSide = App.IsSupport2K ? 1440 : 1080;
                    // The long side is scaled so the short side becomes shortSide and the aspect
                    // ratio is kept. For example, 3840 × 2160 without 2K support gives round(3840
                    // / 2160 × 1080) = 1920. Landscape therefore becomes 1920 × 1080 and portrait
                    // 2160 × 3840 becomes 1080 × 1920.
                    var longSide = Convert.ToInt32(Math.Max(convertTask.in_reso_w, convertTask.in_reso_h) * 1.0 / Math.Min(convertTask.in_reso_w, convertTask.in_reso_h) * shortSide);
                    // A square input is neither wider nor taller, so both sides take longSide. For
                    // example, 2880 × 2880 becomes 1080 × 1080.
                    targetWidth = convertTask.in_reso_w < convertTask.in_reso_h ? shortSide : longSide;
                    targetHeight = convertTask.in_reso_w > convertTask.in_reso_h ? shortSide : longSide;
                }

                // Arguments are the quoted input, the quoted output, the width and the height. The
                // output name puts a MMddHHmmss stamp in front of the source file name.
                string sourceExe = AppDomain.CurrentDomain.BaseDirectory + "Transcode.exe";

                //供ffmpeg转换的文件路径
                string destFile = App.ConvertFilePath + "\\" + DateTime.Now.ToString("MMddHHmmss") + System.IO.Path.GetFileName(info.FullName);
                string fileInput = "\"" + info.FullName + "\"";
                string fileOut = "\"" + destFile + "\"";
                var arg = string.Format("{0} {1} {2} {3}", fileInput, fileOut, targetWidth, targetHeight);
                ExecuteExe(sourceExe, arg, convertTask, fileImport);
                // The task now points at the converted file and is probed again, while the
                // description's OriginalPath still records the source.
                convertTask.in_file = destFile;
                ConvertTask.CheckInputMedia(convertTask);
            }
        }
        /// <summary>
        /// 设置视频转换的进度显示
        /// </summary>
        /// <param name="process">进程</param>
        public static void SetVideoConvertProcess(Process process, ConvertTask convertTask, FileImport fileImport)
        {
            // Turns the transcoder's "frame=" lines into dialog progress. totalFrame is duration /
            // 1000000 × frame rate, and each frame is worth convertTime / (totalFrame + 25). For
            // example, 10 s at 30 fps is 300 frames, so each adds 70 / 325 ≈ 0.215, the last frame
            // reaches about 64.6, and "complete.." adds the remaining 5.4.
            if (convertTask != null)
            {
                if (process != null)
                {
                    var totalFrame = convertTask.duration / 1000000 * convertTask.in_framerate;
                    double currentFrame = 0;
                    double perProcess = convertTime / (totalFrame + 25);//这里的25只是为了防止18秒左右完成转换
                    double totalProcess = 0;
                    double frontTotalProcess = 0;
                    double addProgress = 0;
                    double addTotalProgress = 0;
                    process.BeginErrorReadLine();
                    process.ErrorDataReceived += delegate (object sender, DataReceivedEventArgs e)
                    {

                    };
                    process.BeginOutputReadLine();
                    process.OutputDataReceived += (object sender, DataReceivedEventArgs e) =>
                    {
                        // frame=1364 fps=179 q=-1.0 Lsize=    6003kB time=00:01:35.71 bitrate= 513.9kbits/s speed=12.5x 

                        try
                        {
                            if (e.Data == null) { return; }
                            var str = e.Data.Trim();
                            if (str.StartsWith("frame="))
                            {

                                // The count sits between "frame=" (6 characters) and "fps"; for
                                // example, "frame=1364 fps=179 ..." gives 1364. A line without
                                // "fps" makes Substring throw, and the catch below logs it.
                                var begin = 6;
                                var end = str.IndexOf("fps");

                                currentFrame = Convert.ToDouble(str.Substring(begin, end - begin).Trim());
                                totalProcess = perProcess * currentFrame;
                                // Only the increase since the last posted value is sent, so a
                                // repeated frame count adds nothing.
                                if (totalProcess != frontTotalProcess)
                                {
                                    addProgress = totalProcess - frontTotalProcess;
                                    addTotalProgress += addProgress;
                                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        fileImport.Progress += addProgress;
                                    }));
                                    frontTotalProcess = totalProcess;
                                }
                            }
                            else if (str.StartsWith("complete.."))
                            {
                                // Raises the total to convertTime when fewer frames were reported
                                // than estimated, so the step ends at its full share.
                                if (addTotalProgress < convertTime)
                                {
                                    addProgress = convertTime - addTotalProgress;
                                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                       {
                                           fileImport.Progress += addProgress;
                                       }));
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            string log = "SetVideoConvertProcess " + ex.ToString();
                            AnotarLogger.Info(log);
                        }
                    };
                }
            }
        }
        /// <summary>
        /// 检测文件是否能被导入，并初始化转换好的文件
        /// </summary>
        /// <param name="info"></param>
        /// <param name="convertTask">输出文件</param>
        /// <param name="fileImport">需要展示的value,视频进度展示</param>
        /// <returns></returns>
        public static bool CheckSourceCanImport(FileInfo info, out ConvertTask convertTask, CancellationToken token, FileImport fileImport = null)
        {
            // Probes a file and, where needed, converts it into a usable form, leaving the result
            // in convertTask.in_file. Returns whether that file exists. Large or rotated images
            // are rendered again as JPEG, HEIC files that fail probing become JPEG, and SRT
            // becomes ASS.
            var source = info.FullName;
            convertTask = new ConvertTask(info.FullName);
            // 验证路径长度是否过长，目前还没有引入匀码的编程思想
            if (Encoding.UTF8.GetBytes(Convert.ToString(info.FullName, CultureInfo.InvariantCulture)).Count() > 1040)
            {
                // The tip flag is set and the file is refused before any probing. convertTask
                // still points at the source.
                isPathLengthTooLong = true;
                BehaviorHelper.Waring.SetData("DirTooLong", "1");
                return false;
            }

            // 检测和生成
            if (ConvertTask.CheckInputMedia(convertTask) >= 0)
            {
                // A non-negative probe result counts as readable. The resolution and the duration
                // in seconds (0 for images) are reported.
                BehaviorHelper.UploadBehavior(new Dictionary<object, object>()
                {
                                { "import_wide_high",convertTask.in_reso_w+"*"+ convertTask.in_reso_h},
                                { "import_time", convertTask.IsImageType? 0.ToString() :(convertTask.duration / 1000000.0).ToString() },
                });
                //图片转换，图片太大的话，设置最长的边为App.IsSupport2K ? 2560 : 1920；
                if (convertTask.IsImageType && ((checked(convertTask.in_reso_w * convertTask.in_reso_h > (App.IsSupport2K ? 2560 : 1920) * (App.IsSupport2K ? 1440 : 1080))) || convertTask.in_rotate_flip != System.Drawing.RotateFlipType.RotateNoneFlipNone))
                {
                    // Images are rendered again when their area exceeds 1920 × 1080 (2560 × 1440
                    // with 2K support) or when they carry a rotation or flip. For example, 4000 ×
                    // 3000 = 12,000,000 > 2,073,600. The cache name hashes the path plus the
                    // last-write time.
                    var file = (Path.GetFullPath(info.FullName) + info.LastWriteTime.ToString("yyMMddHHmmssfff")).GetMD5HashString(true, true);

                    convertTask.in_file = PathExt.GetValidPath(App.RenamedCacheDir, file, "jpg", null);
                    // Landscape images are captured with 1080 (1440 with 2K) as the size argument,
                    // and other images with a third more: 1440 (1920).
                    if (convertTask.in_reso_w > convertTask.in_reso_h)
                    {
                        MediaLib.CaptureImage(info.FullName, 0, convertTask.in_file, App.IsSupport2K ? 1440 : 1080);
                    }
                    else
                    {
                        MediaLib.CaptureImage(info.FullName, 0, convertTask.in_file, (App.IsSupport2K ? 1440 : 1080) * 4 / 3);
                    }

                    ConvertTask.CheckInputMedia(convertTask);
                }
            }
            else
            {
                // Reached only when probing failed. An extension containing "heic" is converted to
                // JPEG through MediaLib and probed again.
                if (info.Extension.Contains("heic", StringComparison.OrdinalIgnoreCase))
                {
                    var file = (Path.GetFullPath(info.FullName) + info.LastWriteTime.ToString("yyMMddHHmmssfff")).GetMD5HashString(true, true);
                    convertTask.in_file = PathExt.GetValidPath(App.RenamedCacheDir, file, "jpg", null);
                    MediaLib.CaptureHEIC(info.FullName, convertTask.in_file);
                    ConvertTask.CheckInputMedia(convertTask);
                    BehaviorHelper.Format.SetData("FormatValue", "heic");
                }
            }
            if (info.Extension.Contains("srt", StringComparison.OrdinalIgnoreCase))
            {
                // SRT files are converted to ASS with the ffmpeg build matching the process
                // bitness, written into ConvertFilePath with a MMddHHmmss prefix.
                var systfolder = Environment.Is64BitProcess ? "x64" : "x86";
                var sourceExe = AppDomain.CurrentDomain.BaseDirectory + systfolder + "\\ffmpeg.exe";
                string destFile = App.ConvertFilePath + "\\" +
                                  DateTime.Now.ToString("MMddHHmmss") + Path.GetFileNameWithoutExtension(info.FullName) + ".ass";
                string fileInput = "\"" + source + "\"";
                string fileOut = "\"" + destFile + "\"";
                var arg = $"-i {fileInput} {fileOut}";
                ExecuteExe(sourceExe, arg);
                //转完ass时间比较短，要计算不正确
                double getAssTime = -1;
                try
                {
                    getAssTime = TimeSpan.FromSeconds(MediaLib.GetAssDuration(destFile)).TotalSeconds;
                }
                catch (Exception ex)
                {
                    string log = destFile + " get duration error; \n " + ex.ToString();
                    AnotarLogger.Error(log);
                }
                
                // The first conversion counts only if the output exists and its duration could be
                // read. Otherwise the source is re-encoded and converted a second time.
                if (File.Exists(destFile) && getAssTime!=-1)
                {
                    convertTask.in_file = destFile;
                    ConvertTask.CheckInputMedia(convertTask);
                }
                else
                {
                    //解决srt转换ass时编码问题
                    string gbkPath = App.ConvertFilePath + "\\" +
                                     DateTime.Now.ToString("MMddHHmmss") + Path.GetFileName(info.FullName);
                    // The source is read with the system default encoding and rewritten as UTF-8
                    // to a temporary copy. The copy is converted and then deleted.
                    string text = File.ReadAllText(source, System.Text.Encoding.Default);
                    //新创建文件编码为带BOM的UTF-8
                    UTF8Encoding utf8String = new UTF8Encoding(false);
                    File.WriteAllText(gbkPath, text, System.Text.Encoding.UTF8);
                    fileInput = "\"" + gbkPath + "\"";
                    fileOut = "\"" + destFile + "\"";
                    // Output from the first attempt is deleted before the retry writes to the same
                    // path.
                    if (File.Exists(destFile))
                    {
                        File.Delete(destFile);
                    }
                    arg = $"-i {fileInput} {fileOut}";
                    ExecuteExe(sourceExe, arg);
                    File.Delete(gbkPath);
                    convertTask.in_file = destFile;
                    ConvertTask.CheckInputMedia(convertTask);
                }
            }
            // Records the format: the extension for subtitles, in_acname when there is no video
            // stream, nothing more for HEIC, and in_fname otherwise.
            if (info.Extension.Contains("srt", StringComparison.OrdinalIgnoreCase) || info.Extension.Contains("ass", StringComparison.OrdinalIgnoreCase))
            {
                BehaviorHelper.Format.SetData("FormatValue", info.Extension.ToLower());
            }
            else
            {
                if (convertTask.VideoCount == 0)
                {
                    BehaviorHelper.Format.SetData("FormatValue", convertTask.in_acname);
                }
                else if (info.Extension.Contains("heic", StringComparison.OrdinalIgnoreCase))
                {
                    //上边已经计算过
                }
                else
                {
                    BehaviorHelper.Format.SetData("FormatValue", convertTask.in_fname);
                }
            }



            // Success depends only on the final in_file existing. For a plain video that was not
            // converted, this is the source file itself.
            return File.Exists(convertTask.in_file);
        }

        [OnDeserialized]
        internal void FilterInvalid(StreamingContext context)
        {
            // Runs after deserialization and drops saved entries whose Path no longer exists.
            // ToList takes a snapshot of Items so removing entries does not disturb the
            // enumeration.
            Items.ToList().Where(p => !File.Exists(p.Path)).ToList().ForEach(item =>
            {
                Items.Remove(item);
            });
        }

        private async Task BoxSelectionCommandImpl(object o, CancellationToken token)
        {
            // Applies a box selection on the UI thread. Items that intersect the box are selected,
            // items listed as not intersecting are deselected, and items in neither list keep
            // their state; for an item in both lists, the deselect runs last.
            await Application.Current.SafeInvokeAsync(() =>
            {
                if (!token.IsCancellationRequested)
                {
                    BoxSelectionPara boxSelectionPara = o as BoxSelectionPara;
                    DescriptionFile[] hasIntersectfiles = boxSelectionPara?.HasIntersectPara?.OfType<DescriptionFile>().ToArray() ?? new DescriptionFile[0];
                    DescriptionFile[] notHasIntersectFiles = boxSelectionPara?.NotHasIntersectPara?.OfType<DescriptionFile>().ToArray() ?? new DescriptionFile[0];
                    Items.ForEach(file =>
                    {
                        if (hasIntersectfiles.Contains(file))
                        {
                            file.IsSelected.Value = true;
                        }
                        if (notHasIntersectFiles.Contains(file))
                        {
                            file.IsSelected.Value = false;
                        }
                    });
                }
            }, token, DispatcherPriority.Normal);
        }
        /// <summary>
        /// 录制有导出上限
        /// </summary>
        /// <param name="param"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        private async Task RecordCommandImpl(object param, CancellationToken token)
        {
            // Acts on the parameter text, and unknown values do nothing. The camera, class and
            // screen recorders start only after RecordVipLimit allows it; the phone option opens a
            // page without that check. Errors are logged, not rethrown.
            await Application.Current.SafeInvokeAsync(async () =>
            {
                if (!token.IsCancellationRequested)
                {
                    try
                    {
                        switch (param as string)
                        {
                            case "RecordCamera":
                                BehaviorHelper.Record.SetData("Record", "record_camera");
                                if (await RecordVipLimit())
                                {
                                    OnlineScreenRecorderPlugin.Start("");
                                }
                                break;
                            case "RecordPhone":
                                await CommonObservable.Instance.CommandOpenUrl.Execute(Urls.Instance.MirrorUrl);
                                BehaviorHelper.Record.SetData("Record", "record_phone");
                                break;
                            case "RecordClass":
                                BehaviorHelper.Record.SetData("Record", "record_class");
                                if (await RecordVipLimit())
                                {
                                    OnlineScreenRecorderPlugin.Start("", true);
                                }
                                break;
                            case "RecordScreen":
                                BehaviorHelper.Record.SetData("Record", "record_screen");
                                if (await RecordVipLimit())
                                {
                                    OnlineScreenRecorderPlugin.Start("");
                                }
                                break;
                        }
                    }
                    catch(Exception ex)
                    {
                        string log = "RecordCommandImpl " + ex.ToString();
                        AnotarLogger.Info(log);
                    }

                }
            }, token, DispatcherPriority.Normal);
        }
        public async Task<bool> RecordVipLimit()
        {
            // Activated users pass at once. Others see a purchase prompt, where OK opens the VIP
            // flow. The result is the activation state after the dialog, so it stays false unless
            // activation has finished by then.
            if (ViewModelLocator.Instance.Passport.IsActivated)
            {
                return true;
            }
            DialogContainer dlg = new DialogContainer(new TextBlock() { Width = 560, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Text = LanguageManager.Instance["RecordVipLimit"], HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                LanguageManager.Instance["popupTips"], "Pop/pop-attribute", LanguageManager.Instance["buy_1"])
            {
                DialogButton = DialogButton.OKCancel,
                Width = 682,
                Height = 268
            };
            var result = await DialogHostHelper.Show(dlg);
            if (result.ToString() == "OK")
            {
                ViewModelLocator.Instance.Passport.OpenVip("");
            }
            return ViewModelLocator.Instance.Passport.IsActivated;
        }

        public IObservable<string[]> GetRecFilePaths(object o = null)
        {
            // Defer gives each execution its own array. The parameter is turned into text on the
            // UI dispatcher and wrapped as a one-element batch, so it must not be null.
            return Observable.Defer(() => Observable.FromAsync(async () =>
                await Application.Current.SafeInvokeAsync(() => new string[] { o.ToString() }, new CancellationToken(),
                    DispatcherPriority.Normal)));
        }

        /// <summary>
        /// 通过手机上传文件
        /// </summary>
        /// <param name="param"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        private async Task ImportFromPhoneCommandImpl(object param, CancellationToken token)
        {
            // Records the usage and opens one of two phone-transfer pages, chosen by whether the
            // current UI language's long name is simplified Chinese (ignoring case).
            await Application.Current.SafeInvokeAsync(() =>
            {
                if (!token.IsCancellationRequested)
                {
                    BehaviorHelper.FunctionUsing.SetData("import_from_phone", "1");
                    if (LanguageManager.Instance.Current.LongName.ToLower() == "chinesesimplified")
                    {
                        CommonObservable.Instance.CommandOpenUrl.Execute("http://web.phonelink-cn.example/").Subscribe();
                    }
                    else
                    {
                        CommonObservable.Instance.CommandOpenUrl.Execute("http://web.phonelink.example/").Subscribe();
                    }
                }
            }, token, DispatcherPriority.Normal);
        }

        private void Watch_Changed(object sender, FileSystemEventArgs e)
        {
            // Raised on a watcher thread, and LoadMaterialFile moves the work to the dispatcher.
            // One save can raise several events, but the first pass clears the ini values, so
            // later passes find nothing to import.
            LoadMaterialFile();
        }

        public void LoadMaterialFile()
        {
            // Reads up to two recorded paths, clears both entries so they are imported once,
            // brings the window to the front and imports them. RecFilePath goes through GetUtf8
            // and RecFilePath2 through DecodeFileString, and a second path equal to the first is
            // dropped.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Ini ini = new Ini(System.IO.Path.Combine(root, "RecFilePath.ini"));
                string path = Common.GetUtf8(ini.Get("Path", "RecFilePath", ""));
                string path2 = DecodeFileString(ini.Get("Path", "RecFilePath2", ""));
                if (!string.IsNullOrWhiteSpace(path) || !string.IsNullOrWhiteSpace(path2))
                {
                    MessageBus.Current.SendMessage(true, "Topmost");
                    ini.Write("Path", "RecFilePath", "");
                    ini.Write("Path", "RecFilePath2", "");
                    Thread.Sleep(200);
                    if (path == path2)
                    {
                        path2 = "";
                    }
                    // Example: "a.mp4" and an empty path2 give "a.mp4;", which splits into "a.mp4"
                    // and "". LoadFile then skips the empty entry.
                    string recPath = string.Join(";", new List<string> { path, path2 });
                    ViewModelLocator.Instance.AreaSource.File.LoadFile(recPath.Split(new char[] { ';' }));
                }
            }));
        }
        private string DecodeFileString(string str)
        {
            // Accepts a plain existing path or a Base64-encoded one. It returns the path only when
            // that file exists, otherwise an empty string, and decoding errors are swallowed.
            try
            {
                if (!string.IsNullOrEmpty(str))
                {
                    if (File.Exists(str))
                    {
                        return str;
                    }
                    else
                    {
                        string path = Base64.Decode(str, false);
                        if (File.Exists(path))
                        {
                            return path;
                        }
                        else
                        {
                            return "";
                        }
                    }
                }
            }
            catch { }
            return "";
        }

        public override string ToString()
        {
            return "medias";
        }

        public void Label2ViewRefresh()
        {
            // Applies the label filter again. For a user with an id of "" or "0", a checked Id -7
            // label is unchecked, the Id -5 label is checked instead, and the label data is
            // refreshed.
            Label2View.Refresh();
            string cookies = ViewModelLocator.Instance.Passport.UserId;
            if (cookies == "" || cookies == "0")
            {
                if (DlcFile.LabelItems2.FirstOrDefault(o => o.BaseItem.Id == -7).IsChecked)
                {
                    DlcFile.LabelItems2.FirstOrDefault(o => o.BaseItem.Id == -7).IsChecked = false;
                    DlcFile.LabelItems2.FirstOrDefault(o => o.BaseItem.Id == -5).IsChecked = true;
                    DlcFile.Label2DataRefresh();
                }
            }
        }
    }
}
