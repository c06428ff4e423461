/*
 * Represents one imported media file in the source library and keeps its analysis data, display
 * name, localized detail properties and cloud upload state. Constructors either analyze the file
 * through Init (possibly deferred to App.ImportActions) or, for callers that already know duration
 * and size, only call Refresh. Refresh rebuilds the Properties dictionary from the ConvertTask and
 * MediaType, and is re-run after renames and re-initialisation. The context menu and UploadCommand
 * lead into UploadFile or UploadFile2, which gate on the passport's native-common flag, login and
 * RecCloudService space checks before a VideoUploadViewModel writes back VideoUrl, State and
 * DlProgress.
 */
using Zenvitor.Infrastructure.Extension;
using Zenvitor.Media.FFMpeg;
using Zenvitor.CommUtilities.Native;
using Zenvitor.VideoEditor.Components.MVVMLight.Command;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Helper;
using static Zenvitor.VideoEditor.Helper.BehaviorHelper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.Services;
using Zenvitor.VideoEditor.View;
using Zenvitor.VideoEditor.ViewModel;
using log4net;
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Reactive.Bindings.Extensions;
using ServiceStack;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Zenvitor.VideoEditor.Model
{
    using Reactive.Bindings;
    class DescriptionFile : DescriptionFileBase
    {
        /// <summary>
        /// Shared by all instances; it records the missing-file case in the ConvertTask constructor
        /// and errors caught while adding to the track.
        /// </summary>
        static ILog AnotarLogger = LogManager.GetLogger(typeof(DescriptionFile));

        #region Properties

        public DateTime ImportTime { set; get; }

        #region Wordarround

        /// <summary>
        /// Backing value for DisplayName; while it is null the getter falls back to the file name.
        /// </summary>
        public string displayName { get; set; }
        public bool IsDlc { get; set; }

        /// <summary>
        /// Set to Downloading when UploadFile starts an upload and back to None when it completes;
        /// the upload menu item is disabled while it reads Downloading.
        /// </summary>
        [Reactive]
        public DlcState State { get; set; }

        /// <summary>
        /// Reset to 0 when UploadFile starts and then fed from the upload view model's
        /// ChangeProgress callback.
        /// </summary>
        [Reactive]
        public double DlProgress { get; set; }
        #endregion

        private string maskPath = "";
        public string MaskPath
        {
            get { return maskPath; }
            set { maskPath = value; }
        }

        private string videoUrl = "";
        /// <summary>
        /// An empty string means no uploaded link is known: the menu then offers upload, and
        /// UploadCommand uploads instead of opening a link. Upload completion overwrites it with
        /// the view model's VideoUrl.
        /// </summary>
        public string VideoUrl
        {
            get { return videoUrl; }
            set { videoUrl = value; }
        }
        /// <summary>
        /// Returns the explicit name if one was set, else FileInfo's name, else an empty string
        /// when FileInfo is null.
        /// </summary>
        public override string DisplayName
        {
            get
            {
                if (displayName == null)
                    return FileInfo?.Name ?? string.Empty;
                return displayName;
            }
            // Raises change notifications for DisplayName and Tip, rebuilds Properties only when a
            // file is attached, and always leaves rename mode, so the Rename command's edit state
            // ends with any assignment.
            set
            {
                displayName = value;
                this.RaisePropertyChanged(nameof(DisplayName));
                this.RaisePropertyChanged(nameof(Tip));

                if (FileInfo != null)
                    Refresh();
                IsRenaming.Value = false;
            }
        }


        /// <summary>
        /// Numeric sort key taken from the name left of its last dot, so "12.mp4" gives 12; names
        /// whose stem is not a plain integer, or items without a file or with a blank name, get
        /// int.MaxValue and sort after every numbered item.
        /// </summary>
        public int SortProperty
        {
            get
            {
                if (FileInfo == null || string.IsNullOrWhiteSpace(DisplayName))
                {
                    return int.MaxValue;
                }
                else
                {
                    int ret = 0;
                    string str = DisplayName.LastLeftPart('.').Trim();
                    int.TryParse(str, out ret);
                    // Round-trip check: TryParse leaves ret at 0 on failure, so "clip" gives "0"
                    // != "clip" and is rejected, and "007" parses to 7 but "7" != "007", so
                    // zero-padded stems also count as non-numeric.
                    if (ret.ToString() == str)
                    {
                        return ret;
                    }
                    else
                    {
                        return int.MaxValue;
                    }

                }
            }
        }

        /// <summary>
        /// Same parsing as SortProperty, but a non-numeric stem yields 0 instead of int.MaxValue,
        /// so "clip.mp4" ties with "0.mp4" and sorts ahead of positive numbers; missing file or
        /// blank name still give int.MaxValue.
        /// </summary>
        public int SortProperty1
        {
            get
            {
                if (FileInfo == null || string.IsNullOrWhiteSpace(DisplayName))
                {
                    return int.MaxValue;
                }
                else
                {
                    int ret = 0;
                    string str = DisplayName.LastLeftPart('.').Trim();
                    int.TryParse(str, out ret);
                    if (ret.ToString() == str)
                    {
                        return ret;
                    }
                    else
                    {
                        return 0;
                    }

                }
            }
        }

        public override string GetBehaviorName()
        {
            return DisplayName;
        }

        public string extensionName { get; set; }

        /// <summary>
        /// Derived lazily from OriginalPath's extension and cached in extensionName, so later
        /// changes to OriginalPath are not seen unless the setter resets it; when nothing can be
        /// derived (GetExtension returns null for a null path) the getter returns an empty string.
        /// </summary>
        public string ExtensionName
        {
            get
            {
                if (extensionName == null && OriginalPath != "")
                {
                    extensionName = System.IO.Path.GetExtension(OriginalPath);
                }

                if (extensionName == null)
                {
                    return "";
                }

                return extensionName;
            }
            set { extensionName = value; }
        }

        /// <summary>
        /// Excluded from JSON and null until Refresh first runs; Refresh replaces the whole
        /// dictionary each time, with localized display labels as keys.
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, object> Properties { get; set; }

        /// <summary>
        /// Executing it only sets IsRenaming; the DisplayName setter clears it again.
        /// </summary>
        [JsonIgnore]
        public ReactiveCommand<object> Rename { get; } = new ReactiveCommand<object>();

        public ReactiveCommand<object> UploadCommand { get; } = new ReactiveCommand<object>();

        [JsonIgnore]
        public ReactiveProperty<bool> IsRenaming { get; } = new ReactiveProperty<bool>();
        #endregion

        #region 构造函数
        public DescriptionFile()
        {
            // Switches the item into inline rename mode.
            Rename.Subscribe(p =>
            {
                IsRenaming.Value = true;
            });
            // A null parameter is ignored. With a known link, CheckFile decides: "1" does nothing,
            // any other non-empty answer opens the link, and an empty answer opens it and clears
            // VideoUrl so the next invocation uploads Task.in_file again.
            UploadCommand.Subscribe(async p =>
            {
                if (p != null)
                {
                    if (VideoUrl != "")
                    {
                        var check = await RecCloudService.CheckFile(ViewModelLocator.Instance.Passport.ApiToken, ViewModelLocator.Instance.Passport.UserId, OriginalPath);
                        if(check == "1")
                        {
                            return;
                        }

                        if (check != "")
                        {
                            Urls.URLOperating("Open", VideoUrl);
                        }
                        else
                        {
                            Urls.URLOperating("Open", VideoUrl);
                            VideoUrl = "";
                        }
                    }
                    else
                    {
                        await UploadFile(Task.in_file, true);
                    }
                }
            });
        }
        /// <summary>
        /// Builds the task and FileInfo from the path, takes Name from the file name, then runs
        /// Init so the file is analyzed or queued for analysis.
        /// </summary>
        public DescriptionFile(string filename):this()
        {
            Task = new ConvertTask(filename)
            {
                
            };
            FileInfo = new FileInfo(filename);

            Name = FileInfo.Name;
            Console.WriteLine("78:" + filename);
            Init();
        }

        /// <summary>
        /// Used when duration and size are already known, so only Refresh runs and no analysis or
        /// index build happens. Duration is converted from seconds to microseconds for the task,
        /// e.g. 2.5 s gives 2,500,000. Thumbnail and cover paths replace "bg.mp4" in the file name;
        /// a path without that text is used unchanged for both.
        /// </summary>
        public DescriptionFile(string filename, double duration, int width, int height) : this()
        {
            Task = new ConvertTask(filename);
            ViewModelLocator.Instance.AreaSource.CheckInputMediaInDictionary(Task);
            MediaType = Task.IsImageType ? MediaType.Image : MediaType.Video;
            TrackType = Task.IsImageType ? TrackType.Image : TrackType.Video;
            FileInfo = new FileInfo(filename);
            Name = FileInfo.Name;
            Width = width;
            Height = height;
            DurationValue = TimeSpan.FromSeconds(duration);
            Task.duration = (long)(duration * 1000000);
            EntityThumbnail = filename.Replace("bg.mp4", "thumb.jpg");
            EntityCover = filename.Replace("bg.mp4", "fg.png");
            Refresh();
        }

        /// <summary>
        /// The task's input file must exist; a null task or a missing file is logged and raised as
        /// ArgumentException before any state is set.
        /// </summary>
        public DescriptionFile(ConvertTask task) : this()
        {
            if (!File.Exists(task?.in_file))
            {
                var message = $"Must CheckInputMedia path:{task?.in_file}";
                AnotarLogger.Info(message);
                throw new ArgumentException("Must CheckInputMedia", nameof(task));
            };
            Task = task;
            FileInfo = new FileInfo(task.in_file);
            Name = FileInfo.Name;
            Console.WriteLine("109:" + FileInfo.FullName);

            Init();
        }


        /// <summary>
        /// Newtonsoft.Json calls this after populating the object, so Task and FileInfo must be
        /// restored by then for Init to work.
        /// </summary>
        [OnDeserialized]
        public void OnDeserialized(StreamingContext context)
        {
            Init();
        }
        /// <summary>
        /// Analysis runs when the task reports no video and no audio streams, then Refresh rebuilds
        /// the properties. A non-audio file that was not just analyzed is analyzed again if its
        /// cover or thumbnail file is missing. Audio files turn on the audio icon.
        /// </summary>
        protected virtual void Init()
        {
            Action action = () =>
            {
                bool needRefresh = false;

                if (Task.VideoCount == 0 && Task.AudioCount == 0)
                {
                    AnalyzeFile(FileInfo.FullName);
                    needRefresh = true;
                }
                Refresh();
                if (!needRefresh)
                {
                    if (MediaType != MediaType.Audio)
                    {
                        if (!File.Exists(EntityCover) || !File.Exists(EntityThumbnail))
                        {
                            Console.WriteLine("124:" + FileInfo.FullName);
                            AnalyzeFile(FileInfo.FullName);
                        }
                    }
                }

                if (MediaType == MediaType.Audio)
                {
                    ShowAudioIcon.Value = true;
                }
            };
            // With delayed import the work is queued under the file's full path instead of running
            // now.
            if (App.DelayImport)
            {
                App.ImportActions.Add(Tuple.Create<string, Action>(FileInfo.FullName, action));
            }
            else
            {
                action.Invoke();
            }

            // Checked immediately, even when the action above was only queued, so it uses the
            // stream counts the task holds at this moment.
            if (Task.VideoCount != 0 || Task.AudioCount != 0)
                MediaLib.BuildIndex(FileInfo.FullName);
        }


        /// <summary>
        /// Base refresh runs first so Path, FileSize and Duration are current before they are
        /// copied; the three common entries are then adjusted or extended per media type, and types
        /// without a case keep just those three.
        /// </summary>
        public override void Refresh()
        {
            base.Refresh();
            Properties = new Dictionary<string, object>();
            Properties.Add(LanguageManager.Instance["Path"], Path);
            Properties.Add(LanguageManager.Instance["FileSize"], FileSize);
            Properties.Add(LanguageManager.Instance["Duration"], Duration);

            switch (MediaType)
            {
                case MediaType.ImportDlc:
                    break;
                case MediaType.ExportDlc:
                    break;
                case MediaType.DownloadDlc:
                    break;
                case MediaType.WebCamera:
                    break;
                case MediaType.Text:
                    break;
                case MediaType.Image:
                    // Images report path and size of OriginalPath when that file exists, add
                    // extension and pixel size, and drop Duration.
                    if (!string.IsNullOrEmpty(OriginalPath) && File.Exists(OriginalPath))
                    {
                        Properties[LanguageManager.Instance["Path"]] = OriginalPath;
                        var fileInfo = new FileInfo(OriginalPath);
                        Properties[LanguageManager.Instance["FileSize"]] = fileInfo?.Length.ToFileSizeFormat();

                    }
                    Properties.Add(LanguageManager.Instance["image_format"], FileInfo?.Extension + "\r\n" + Width.ToString() + " x " + Height.ToString());
                    Properties.Remove(LanguageManager.Instance["Duration"]);
                    break;
                case MediaType.Audio:
                    // Lines are separated by blank lines; the bitrate is shown in kbps (128000
                    // gives 128) and omitted entirely when the task reports 0.
                    string audioStr = $"{Task.in_acname}\r\n\r\n{Task.in_channel_layout}\r\n\r\n{Task.in_samplerate} HZ\r\n\r\n{Task.in_abitrate / 1000} kbps";
                    if (Task.in_abitrate == 0)
                    {
                        audioStr = $"{Task.in_acname}\r\n\r\n{Task.in_channel_layout}\r\n\r\n{Task.in_samplerate} HZ";
                    }
                    Properties.Add(LanguageManager.Instance["audio_format"], audioStr);
                    break;
                case MediaType.Video:
                    // The ".##" format drops trailing zeros and rounds to two places, so 25
                    // becomes "25" and 23.976 becomes "23.98"; a zero video bitrate removes the
                    // kbps line.
                    string videoStr = $"{Task.in_fname}\r\n\r\n{Task.in_reso_w.ToString() + " x " + Task.in_reso_h.ToString()}\r\n\r\n{Task.in_framerate.ToString(".##")} fps\r\n\r\n{Task.in_vbitrate / 1000} kbps";
                    if (Task.in_vbitrate == 0)
                    {
                        videoStr = $"{Task.in_fname}\r\n\r\n{Task.in_reso_w.ToString() + " x " + Task.in_reso_h.ToString()}\r\n\r\n{Task.in_framerate.ToString(".##")} fps";
                    }
                    Properties.Add(LanguageManager.Instance["video_format"], videoStr);
                    // Videos with an audio stream get a second entry built the same way as the
                    // audio-only case.
                    if (Task.AudioCount != 0)
                    {
                        string audioStr2 = $"{Task.in_acname}\r\n\r\n{Task.in_channel_layout}\r\n\r\n{Task.in_samplerate} HZ\r\n\r\n{Task.in_abitrate / 1000} kbps";
                        if (Task.in_abitrate == 0)
                        {
                            audioStr2 = $"{Task.in_acname}\r\n\r\n{Task.in_channel_layout}\r\n\r\n{Task.in_samplerate} HZ";
                        }
                        Properties.Add(LanguageManager.Instance["audio_format"], audioStr2);
                    }
                    break;
                case MediaType.All:
                    break;
                case MediaType.Ass:
                    // Subtitle items report OriginalPath and its size when that file exists,
                    // keeping the base entries otherwise.
                    if (!string.IsNullOrEmpty(OriginalPath) && File.Exists(OriginalPath))
                    {
                        Properties[LanguageManager.Instance["Path"]] = OriginalPath;
                        var fileInfo = new FileInfo(OriginalPath);
                        Properties[LanguageManager.Instance["FileSize"]] = fileInfo?.Length.ToFileSizeFormat();
                    }
                    break;
                case MediaType.DebugSvgImage:
                    break;
                default:
                    break;
            }
        }
        #endregion

        #region 行为
        /// <summary>
        /// Runs on the UI dispatcher at Normal priority. With more than one enabled, selected item,
        /// null is passed so the source adds all selected items; otherwise this item is the one
        /// added. Exceptions are logged and reported through ErrorBehvior instead of being
        /// rethrown.
        /// </summary>
        protected async override Task AddToTrackCommandImp(CancellationToken token)
        {
            await Application.Current.SafeInvokeAsync(() =>
            {
                try
                {
                    var selectedSource = ViewModelLocator.Instance?.AreaSource?.File;
                    if (selectedSource != null)
                    {
                        var isMultipleSelected = selectedSource.Items?.Where(item => item?.IsEnabled == true && item?.IsSelected?.Value == true)?.ToList()?.Count() > 1;

                        var fromItem = isMultipleSelected ? null : this;
                        // When the first video track holds exactly one item, auto-fitting is
                        // switched on before adding; a missing video track throws here and ends in
                        // the catch block.
                        if (OutputMedia.Current.Value.Items.OfType<VideoTrack>().FirstOrDefault().Items.Count() == 1)
                        {
                            UserControlAreaOperating.SetAutoFittingByOther(true);
                        }

                        selectedSource.AddSelectedItemsToTrack(fromItem, false);

                    }
                }
                catch (Exception ex)
                {
                    var logmessage = $"AddToTrackCommandImp Error:{ex}";
                    AnotarLogger.Error(logmessage);
                    new ErrorBehvior
                    {
                        error_name = $"AddToTrackCommandImpError",
                        error_message = ex.Message,
                        error_detail = ex.ToString()
                    }.SetData();
                }
                return;
            }, token, DispatcherPriority.Normal);
        }
        #endregion

        #region 右键菜单

        /// <summary>
        /// A new array is built on each call, so VideoUrl, State and MediaType are read when the
        /// menu is created. "add_to_track" can execute only if some selected item matches an output
        /// track at AreaOperating.PointPosition, and the upload entry is visible only for videos in
        /// the cloud-enabled build.
        /// </summary>
        public override IEnumerable<MenuItemModel> CreateContextMenu()
        {
            return new[]
            { 
                new MenuItemModel(false)
                {
                    TextKey = "add_to_track",
                    IconNormal= "pack://application:,,,/Resources/Source/right-addTrack-normal.svg",
                    IconHover= "pack://application:,,,/Resources/Source/right-addTrack-hover.svg",
                    Command = new RelayCommand<SourceFile>( source => { source?.AddSelectedItemsToTrack(null, false); }, source => source?.Items?.Where(item => item?.IsSelected.Value == true)?.Any(item => OutputMedia.Current.Value?.Items?.Any(trk => trk?.Match(item, ViewModelLocator.Instance.AreaOperating.PointPosition) ?? false) == true) ?? false),
                    CommandParameter = ViewModelLocator.Instance.AreaSource.File
                },
                new MenuItemModel(false)
                {
                    TextKey = "preview",
                    IconNormal = "pack://application:,,,/Resources/Source/right-view-normal.svg",
                    IconHover = "pack://application:,,,/Resources/Source/right-view-hover.svg",
                    Command = PlayerService.PreviewAndPlayCommand,
                    CommandParameter = this
                },
                new MenuItemModel(false)
                {
                    TextKey = VideoUrl==""?"UploadTip":"OpenUrl",
                    Command = UploadCommand,
                    IsEnabled = State != DlcState.Downloading,
                    PreseveStretch = Stretch.Uniform,
                    PreseveHeight =12,
                    IconNormal= VideoUrl==""? "pack://application:,,,/Resources/Source/uploadCloud.svg": "pack://application:,,,/Resources/Setting/openCloudFile.svg",
                    IconHover= VideoUrl==""? "pack://application:,,,/Resources/Source/uploadCloudHover.svg": "pack://application:,,,/Resources/Setting/openCloudFileHover.svg",
                    IsVisible =MediaType ==MediaType.Video&&App.IsRecCloudVersion,
                    CommandParameter = this
                },
                MenuItemModel.Separator,
                new MenuItemModel(false)
                {
                    TextKey = "rename",
                    IconNormal = "pack://application:,,,/Resources/Source/right-rename-normal.svg",
                    IconHover = "pack://application:,,,/Resources/Source/right-rename-hover.svg",
                    Command = ViewModelLocator.Instance.AreaSource.File.RenameCommand,
                    CommandParameter = this
                },
                new MenuItemModel(false)
                {
                    TextKey = "delete",
                    IconNormal = "pack://application:,,,/Resources/Source/right-delete-normal.svg",
                    IconHover = "pack://application:,,,/Resources/Source/right-delete-hover.svg",
                    Command = ViewModelLocator.Instance.AreaSource.File.RemoveFileCommand,
                    CommandParameter = this
                },
                MenuItemModel.Separator,
                new MenuItemModel(false)
                {
                    TextKey = "open_container_folder",
                    IconNormal = "pack://application:,,,/Resources/Source/right-openFolder-normal.svg",
                    IconHover = "pack://application:,,,/Resources/Source/right-openFolder-hover.svg",
                    Command = ViewModelLocator.Instance.AreaSource.File.OpenContainFolder,
                    CommandParameter = this
                },
                new MenuItemModel(false)
                {
                    TextKey = "detail",
                    IconNormal = "pack://application:,,,/Resources/Source/right-attribute-normal.svg",
                    IconHover = "pack://application:,,,/Resources/Source/right-attribute-hover.svg",
                    Command = ViewModelLocator.Instance.AreaSource.File.DetailCommand,
                    CommandParameter = this
                }
            };
        }
        #endregion

        #region behavior
        /// <summary>
        /// Points the item at a new file and re-runs Init; Name is left as it was.
        /// </summary>
        public override void ChangeFile(string path)
        {
            Task = new ConvertTask(path);
            FileInfo = new FileInfo(path);
            Init();
        }

        /// <summary>
        /// Rebuilds task and FileInfo from OriginalPath, undoing ChangeFile.
        /// </summary>
        public override void Restore()
        {
            Task = new ConvertTask(OriginalPath);
            FileInfo = new FileInfo(OriginalPath);
            Init();
        }



        /// <summary>
        /// Each gate returns silently: missing file, no native common (opens the purchase page),
        /// still not logged in after the account prompt (shows a notice), isUpload false, or
        /// insufficient account space.
        /// </summary>
        public async Task UploadFile(string path, bool isUpload = true)
        {
            if (!File.Exists(path))
            {
                return;
            }

            if (!ViewModelLocator.Instance.Passport.IsUseNativeCommon)
            {
                Zenvitor.CommUtilities.Native.Utils.OpenPurcheUrl(Urls.Instance.ShowMoreUpload);
                return;
            }

            if (!ViewModelLocator.Instance.Passport.IsLogin)
            {
                await ViewModelLocator.Instance.Passport.ShowAccountCommand.Execute(null);
            }

            if (!ViewModelLocator.Instance.Passport.IsLogin)
            {
                var loginDialog = new DialogContainer
                (
                    new TextBlock
                    {
                        Width = 560,
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = TextAlignment.Center,
                        Text = LanguageManager.Instance["LoginToUploadShowMore"],
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    LanguageManager.Instance["popupTips"],
                    $"Pop/pop-outport",
                    ""
                );
                loginDialog.DialogButton = DialogButton.OK;
                loginDialog.Width = 682;
                loginDialog.Height = 268;
                await DialogHostHelper.Show(loginDialog);
                return;
            }

            if (!isUpload)
            {
                return;
            }

            var check = await RecCloudService.CheckAccountSpace(ViewModelLocator.Instance.Passport.ApiToken, ViewModelLocator.Instance.Passport.UserId, path);
            if (!check)
            {
                return;
            }

            // StartNew with an async delegate returns a nested task, and only the outer one is
            // awaited, so this method finishes once the upload has started; progress and results
            // arrive through the callbacks below.
            await System.Threading.Tasks.Task.Factory.StartNew(async () =>
            {
                // Resetting progress and marking Downloading disables the menu's upload entry for
                // this item.
                DlProgress = 0;
                State = DlcState.Downloading;

                var uploadVm = new VideoUploadViewModel(path, "0", "0");

                uploadVm.ChangeProgress = i =>
                {
                    DlProgress = i;
                };

                // VideoUrl is taken from the view model whether or not the upload succeeded, and
                // State returns to None; on failure the view model's UploadText is shown in a
                // dialog on the UI thread.
                uploadVm.Completed = async () =>
                {
                    VideoUrl = uploadVm.VideoUrl;
                    State = DlcState.None;

                    if (!uploadVm.IsSuccess)
                    {
                        await Application.Current.Dispatcher.BeginInvoke(new Action(async () =>
                        {
                            var dialogContainer = new DialogContainer
                            (
                                new TextBlock
                                {
                                    Width = 560,
                                    TextWrapping = TextWrapping.Wrap,
                                    TextAlignment = TextAlignment.Center,
                                    Text = uploadVm.UploadText,
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    VerticalAlignment = VerticalAlignment.Center
                                },
                                LanguageManager.Instance["popupTips"],
                                $"Pop/pop-attribute",
                                DialogButton.OK,
                                "",
                                ""
                            );
                            dialogContainer.DialogButton = DialogButton.OK;
                            dialogContainer.Width = 682;
                            dialogContainer.Height = 268;
                            await DialogHostHelper.Show(dialogContainer);
                        }));
                    }
                };

                await uploadVm.UploadStart();
            });
        }

        /// <summary>
        /// Same gates as UploadFile but reports the outcome: false for a missing file, no native
        /// common, no login or no space, true when isUpload is false and the user is logged in, and
        /// otherwise the result of the modal upload dialog.
        /// </summary>
        public async Task<bool> UploadFile2(string path, bool isUpload = true)
        {
            if (File.Exists(path))
            {
                if (!ViewModelLocator.Instance.Passport.IsUseNativeCommon)
                {
                    Zenvitor.CommUtilities.Native.Utils.OpenPurcheUrl(Urls.Instance.ShowMoreUpload);
                    return false;
                }

                if (!ViewModelLocator.Instance.Passport.IsLogin)
                {
                    await ViewModelLocator.Instance.Passport.ShowAccountCommand.Execute(null);
                }

                if (!ViewModelLocator.Instance.Passport.IsLogin)
                {
                    var dialogContainer = new DialogContainer
                    (
                        new TextBlock
                        {
                            Width = 560,
                            TextWrapping = TextWrapping.Wrap,
                            TextAlignment = TextAlignment.Center,
                            Text = LanguageManager.Instance["LoginToUploadShowMore"],
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center
                        },
                        LanguageManager.Instance["popupTips"],
                        $"Pop/pop-outport",
                        ""
                    );
                    dialogContainer.DialogButton = DialogButton.OK;
                    dialogContainer.Width = 682;
                    dialogContainer.Height = 268;
                    await DialogHostHelper.Show(dialogContainer);
                    return false;

                }

                if (!isUpload)
                {
                    return true;
                }

                var check = await RecCloudService.CheckAccountSpace(ViewModelLocator.Instance.Passport.ApiToken, ViewModelLocator.Instance.Passport.UserId, path);

                if (!check)
                {
                    return false;
                }

                bool isSuccess = true;
                var tokenSource = new CancellationTokenSource();
                var uploadVm = new VideoUploadViewModel(path, "0", "0");

                // The dialog hosts the upload view model itself and starts with only a Cancel
                // button.
                var uploadDialog = new DialogContainer(uploadVm, uploadVm.FileName, "Pop/pop-outport", "")
                {
                    DialogButton = DialogButton.Cancel,
                    Height = 270
                };
                // Runs on upload completion: swaps the button to Close on success, or keeps
                // Cancel, on the UI thread, and stores the returned link.
                Action completedHandle = delegate
                {
                    Application.Current.Dispatcher.Invoke(() => uploadDialog.DialogButton = uploadVm.IsSuccess ? DialogButton.Close : DialogButton.Cancel);
                    VideoUrl = uploadVm.VideoUrl;
                };
                // The upload starts only after the dialog has opened, and the completion handler
                // is attached before UploadStart so it cannot be missed.
                DialogOpenedEventHandler dialogOpenedEventHandler = async delegate
                {
                    uploadVm.Completed = completedHandle;
                    await uploadVm.UploadStart();
                };
                DialogClosingEventHandler eventHandler = delegate (object sender, DialogClosingEventArgs args)
                {
                    var str = Convert.ToString(args.Parameter);
                    // Cancel stops the upload and clears isSuccess. The method therefore returns
                    // true when the dialog closes through Close, OpenLink, CopyLink or another
                    // parameter.
                    if (str == "Cancel")
                    {
                        uploadVm.StopCommand.Execute(null);
                        tokenSource.Cancel();
                        isSuccess = false;
                    }
                    else if (str == "OpenLink")
                    {
                        uploadVm.URLCommand.Execute("Open");
                        uploadVm.IsCancel = true;
                        tokenSource.Cancel();
                    }
                    else if (str == "CopyLink")
                    {
                        uploadVm.URLCommand.Execute("Copy");
                        uploadVm.IsCancel = true;
                        tokenSource.Cancel();
                    }
                };
                // Returns only after the dialog closes, so isSuccess reflects the closing
                // handler's decision.
                await DialogHostHelper.Show(uploadDialog, dialogOpenedEventHandler, eventHandler);
                return isSuccess;
            }

            return false;
        }


        #endregion
    }
}
