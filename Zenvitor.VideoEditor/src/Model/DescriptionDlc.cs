/*
 * Models one downloadable DLC clip in the source panel, in one of three kinds: a file DLC, a cloud
 * ("Luka") DLC, or a plain DLC. The flags IsFileDlc and IsLuka pick the source list, cover folder,
 * display name and context menu each kind uses. Once a download finishes or a saved item is
 * deserialized, the clip reads its media facts from its ConvertTask through Refresh. For
 * main-track or Luka items it also builds a companion caption DescriptionFile, which SetVip keeps
 * in step with the VIP tag. Two instances are equal when their BaseItem values are equal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Windows;
using log4net;
using Zenvitor.Media.FFMpeg;
using Zenvitor.VideoEditor.Components.MVVMLight.Command;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Services;
using Zenvitor.VideoEditor.ViewModel;
using Zenvitor.Media.AVS;
using Newtonsoft.Json;

namespace Zenvitor.VideoEditor.Model
{
    /// <summary>
    /// dlc描述
    /// </summary>
    internal class DescriptionDlc : DescriptionMaterialFileBase, IEquatable<DescriptionDlc>
    {
        #region XX构造

        /// <summary>
        /// Parameterless form used when no CloudItem is at hand; it always points CoverFolder at
        /// the non-cloud DLC cover folder, and SetCoverFolder can later move a Luka item to the
        /// cloud folder.
        /// </summary>
        [Obsolete]
        public DescriptionDlc()
        {
            CoverFolder = SourceCategoryViewModel.DlcCoverFolder;
        }

        /// <summary>
        /// The cover folder passed to the base depends on isLuka. SetVip then reads the VIP tag
        /// from the CloudItem; this class has not built a CaptionFile yet at this point, so only
        /// IsVip is set here.
        /// </summary>
        public DescriptionDlc(CloudItem cloudItem, IScheduler scheduler, bool isLuka = false) : base(cloudItem, isLuka ? SourceCategoryViewModel.CloudDlcCoverFolder : SourceCategoryViewModel.DlcCoverFolder, scheduler)
        {
            SetVip();
        }

        #endregion

        #region XX属性

        /// <summary>
        /// Chooses which source list owns this item: the file DLC list (AreaSource.File.DlcFile)
        /// when true, otherwise AreaSource.Dlc. Both add-to-track and the context menu depend on
        /// it.
        /// </summary>
        public bool IsFileDlc { get; set; }

        /// <summary>
        /// Empty until SetFilePath unpacks a zip folder that holds a matching mask video.
        /// </summary>
        public string MaskPath { get; set; } = "";

        /// <summary>
        /// dlc的原始字幕
        /// </summary>
        [JsonIgnore]
        public DescriptionFile CaptionFile { get; set; }

        /// <summary>
        /// The getter derives the name from Name: Luka items keep it whole, others drop the
        /// extension, e.g. "intro.mp4" gives "intro". The setter is empty, so any assignment is
        /// discarded.
        /// </summary>
        [JsonIgnore]
        public override string DisplayName
        {
            get
            {
                if (IsLuka)
                {
                    return Name;
                }
                return System.IO.Path.GetFileNameWithoutExtension(Name);
            }
            set
            {
            }
        }

        #endregion

        #region XXXX方法

        /// <summary>
        /// Rebuilds runtime state after JSON deserialization. It does nothing unless a ConvertTask
        /// was restored, since every step reads Task.
        /// </summary>
        [OnDeserialized]
        public void OnDeserialized(StreamingContext context)
        {
            if (Task != null)
            {
                Action action = () =>
                {
                    // A clip with zero video and zero audio streams is marked invalid here.
                    // Refresh reads IsValid later and clears the media and track types because of
                    // it.
                    if (Task.VideoCount == 0 && Task.AudioCount == 0)
                    {
                        // dlc没有音视频，标记为无效
                        this.IsValid = false;
                    }

                    var isMainTrack = false;
                    // The item counts as main-track when any label ID from DlcMainTrackLabelIDs
                    // appears in BaseItem.Tags; a null BaseItem leaves it false.
                    if (BaseItem != null)
                    {
                        // dlc主框架
                        SourceCategoryViewModel.DlcMainTrackLabelIDs.ForEach(labelID =>
                        {
                            if (BaseItem.Tags.Contains(labelID))
                            {
                                isMainTrack = true;
                            }
                        });
                    }

                    if (isMainTrack || IsLuka)
                    {
                        // 生成字幕对象
                        if (CaptionFile == null)
                        {
                            CaptionFile = new DescriptionFile(OriginalPath) { DisplayName = DisplayName };
                            CaptionFile.IsDlc = true;

                            CaptionFile.DisplayName = GetBehaviorName();
                        }
                    }

                    // 已收藏处理
                    if (this.IsCollected && string.IsNullOrWhiteSpace(this.CollectedDateTime))
                    {
                        // Collected items saved without a timestamp get the current local time in
                        // yyyyMMddHHmmss form, e.g. 20240102030405 for 03:04:05 on that day.
                        this.CollectedDateTime = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }

                    // SetVip runs after the caption is created so the new CaptionFile also
                    // receives the VIP flag, and Refresh runs last so it sees the IsValid decided
                    // above.
                    SetVip();
                    Refresh();
                };

                // While App.DelayImport is set, the work is queued in App.ImportActions, keyed by
                // the task's input file, instead of running now. Returning here stops it from also
                // running immediately.
                if (App.DelayImport)
                {
                    App.ImportActions.Add(new Tuple<string, Action>(Task.in_file, action));
                    return;
                }
                action.Invoke();
            }
        }

        /// <summary>
        /// Only Luka items are affected. They move to the cloud cover folder, which is created if
        /// absent, and their download target is built from the original file name plus Uniqid. For
        /// example, Filename "intro.mp4" with Uniqid "x1" gives "introx1.mp4" inside that folder.
        /// </summary>
        public void SetCoverFolder()
        {
            if (IsLuka)
            {
                CoverFolder = SourceCategoryViewModel.CloudDlcCoverFolder;
                if (!Directory.Exists(CoverFolder))
                {
                    Directory.CreateDirectory(CoverFolder);
                }

                string extension = System.IO.Path.GetExtension(BaseItem.Filename);
                string originCoverName = System.IO.Path.GetFileNameWithoutExtension(BaseItem.Filename);
                OriginalDownPath = System.IO.Path.Combine(CoverFolder, originCoverName + BaseItem.Uniqid + extension);
            }
        }

        /// <summary>
        /// Syncs IsVip, and the caption's IsVip when a caption exists, with whether BaseItem.Tags
        /// contains 69. With no BaseItem both flags stay as they were.
        /// </summary>
        private void SetVip()
        {
            if (BaseItem != null)
            {
                // 添加vip标识
                if (BaseItem.Tags.Contains(69))
                {
                    IsVip = true;
                    if (CaptionFile != null)
                    {
                        CaptionFile.IsVip = true;
                    }
                }
                else
                {
                    IsVip = false;
                    if (CaptionFile != null)
                    {
                        CaptionFile.IsVip = false;
                    }
                }
            }
        }

        /// <summary>
        /// 添加到轨道
        /// </summary>
        protected override async Task AddToTrackCommandImp(System.Threading.CancellationToken token)
        {
            // Runs on the UI dispatcher at Normal priority and honours the cancellation token for
            // the dispatch.
            await Application.Current.SafeInvokeAsync(() =>
            {
                SourceDlc dlcSource = null;
                if (IsFileDlc)
                {
                    dlcSource = ViewModelLocator.Instance.AreaSource?.File.DlcFile;
                }
                else
                {
                    dlcSource = ViewModelLocator.Instance?.AreaSource?.Dlc;
                }

                // With more than one enabled and selected item in the list, null is passed so the
                // list adds its whole selection. With one or none, this item is passed as the
                // explicit target.
                var parameter = dlcSource?.Items?.Where(item => item?.IsEnabled == true && item?.IsSelected?.Value == true)?.ToList()?.Count > 1 ? null : this;
                dlcSource?.AddSelectedItemsToTrack(parameter);

            }, token, System.Windows.Threading.DispatcherPriority.Normal);
        }

        /// <summary>
        /// 刷新
        /// </summary>
        public override void Refresh()
        {
            if (Task != null)
            {
                // Task.duration is multiplied by 10 to get 100-nanosecond ticks, which means it is
                // in microseconds; 1,000,000 becomes 10,000,000 ticks, i.e. one second.
                DurationValue = TimeSpan.FromTicks(Task.duration * 10);
                ShowVideoIcon.Value = Task.VideoCount != 0;
                // The audio icon shows only for audio-only clips; a clip with both streams shows
                // just the video icon.
                ShowAudioIcon.Value = (Task.AudioCount != 0 && ShowVideoIcon.Value == false);

                // Video wins over audio when choosing the type. Only video clips copy rotation and
                // resolution from the task.
                if (Task.VideoCount != 0)
                {
                    MediaType = MediaType.Video;
                    TrackType = Model.Track.TrackType.Video;
                    RotateFlip = Task.in_rotate_flip;
                    Width = Task.in_reso_w;
                    Height = Task.in_reso_h;
                }
                else if (Task.AudioCount != 0)
                {
                    MediaType = MediaType.Audio;
                    TrackType = Model.Track.TrackType.Audio;
                }
                else
                {
                    MediaType = MediaType.None;
                    TrackType = Model.Track.TrackType.None;
                }

                // 这里要先刷新，保留IsValid值，以保持上面的判断有效
                base.Refresh();

                // An invalid clip loses its media and track type after the base refresh. A Valid
                // download state is downgraded to None so the menu offers download again, while
                // other states are left alone.
                if (IsValid == false)
                {
                    MediaType = MediaType.None;
                    TrackType = Model.Track.TrackType.None;
                    if (State == DlcState.Valid)
                    {
                        State = DlcState.None;
                    }
                }
            }
        }
        #endregion

        #region XXDownload
        /// <summary>
        /// 创建右键菜单
        /// </summary>
        public override IEnumerable<MenuItemModel> CreateContextMenu()
        {
            // File DLC items are checked first, so an item that is both a file DLC and Luka gets
            // the file DLC menu. A file DLC that is not yet Valid offers single download plus the
            // plain DLC list's download-all command.
            if (IsFileDlc)
            {
                if (State != DlcState.Valid)
                {
                    return new MenuItemModel[]
                    {
                        new MenuItemModel(false)
                        {
                            TextKey = "download_dlc",
                            IconNormal = "pack://application:,,,/Resources/Source/right-dlc-download-normal.svg",
                            IconHover = "pack://application:,,,/Resources/Source/right-dlc-download-hover.svg",
                            Command = DownloadCommand
                        },
                        new MenuItemModel(false)
                        {
                            TextKey = "download_dlc_all",
                            IconNormal = "pack://application:,,,/Resources/Source/right-dlc-downloadAll-normal.svg",
                            IconHover = "pack://application:,,,/Resources/Source/right-dlc-downloadAll-hover.svg",
                            Command = ViewModelLocator.Instance.AreaSource.Dlc.DownloadAllCommand,
                        }
                    };
                }
                else
                {
                    return new MenuItemModel[]
                    {
                        new MenuItemModel(false)
                        {
                            TextKey = "add_to_track",
                            IconNormal = "pack://application:,,,/Resources/Source/right-addTrack-normal.svg",
                            IconHover = "pack://application:,,,/Resources/Source/right-addTrack-hover.svg",
                            Command = new RelayCommand<SourceDlc>(
                                source =>
                                {
                                    source?.AddSelectedItemsToTrack();
                                },
                                source =>
                                {
                                    // Add-to-track is enabled only when some selected item in the
                                    // list matches a track of the current output at the operating
                                    // area's pointer position. With no output or no list it stays
                                    // disabled.
                                    if (source == null)
                                    {
                                        return false;
                                    }

                                    return source.Items.Where(item => item.IsSelected.Value).Any(
                                        item =>
                                        {
                                            var output = OutputMedia.Current.Value;
                                            return output?.Items?.Any(trk => trk?.Match(item,
                                                                                  ViewModelLocator
                                                                                      .Instance.AreaOperating
                                                                                      .PointPosition) == true) == true;
                                        });
                                }),
                            CommandParameter = ViewModelLocator.Instance.AreaSource.File.DlcFile
                        },
                        new MenuItemModel(false)
                        {
                            TextKey = "preview",
                            IconNormal = "pack://application:,,,/Resources/Source/right-view-normal.svg",
                            IconHover = "pack://application:,,,/Resources/Source/right-view-hover.svg",
                            Command = PlayerService.PreviewAndPlayCommand,
                            CommandParameter = this
                        }
                    };
                }
            }

            // Luka items use the cloud file list. Their download-all and add-to-track commands
            // target CloudDlcFile, and once Valid they also offer open-folder and detail commands
            // with the caption file as parameter.
            if (IsLuka)
            {
                if (State != DlcState.Valid)
                {
                    return new MenuItemModel[]
                    {
                        new MenuItemModel(false)
                        {
                            TextKey = "download_dlc",
                            IconNormal = "pack://application:,,,/Resources/Source/right-dlc-download-normal.svg",
                            IconHover = "pack://application:,,,/Resources/Source/right-dlc-download-hover.svg",
                            Command = DownloadCommand,
                        },
                        new MenuItemModel(false)
                        {
                            TextKey = "download_dlc_all",
                            IconNormal = "pack://application:,,,/Resources/Source/right-dlc-downloadAll-normal.svg",
                            IconHover = "pack://application:,,,/Resources/Source/right-dlc-downloadAll-hover.svg",
                            //全部添加用文件下载列表全部下载命令
                            Command = ViewModelLocator.Instance.AreaSource.File.CloudDlcFile.DownloadAllCommand
                        }
                    };
                }

                return new MenuItemModel[]
                {
                    new MenuItemModel(false)
                    {
                        TextKey = "add_to_track",
                        IconNormal = "pack://application:,,,/Resources/Source/right-addTrack-normal.svg",
                        IconHover = "pack://application:,,,/Resources/Source/right-addTrack-hover.svg",
                        Command = new RelayCommand<SourceCloudFileDlc>(
                                source =>
                                {
                                    source?.AddSelectedItemsToTrack();
                                },
                                source =>
                                {
                                    if (source == null)
                                    {
                                        return false;
                                    }

                                    return source.Items.Where(item => item.IsSelected.Value).Any(
                                        item =>
                                        {
                                            var output = OutputMedia.Current.Value;
                                            return output?.Items?.Any(trk => trk?.Match(item,
                                                                                  ViewModelLocator
                                                                                      .Instance.AreaOperating
                                                                                      .PointPosition) == true) == true;
                                        });
                                }),
                        CommandParameter = ViewModelLocator.Instance.AreaSource.File.CloudDlcFile
                    },
                    new MenuItemModel(false)
                    {
                        TextKey = "preview",
                        IconNormal = "pack://application:,,,/Resources/Source/right-view-normal.svg",
                        IconHover = "pack://application:,,,/Resources/Source/right-view-hover.svg",
                        Command = PlayerService.PreviewAndPlayCommand,
                        CommandParameter = this
                    },
                    MenuItemModel.Separator,
                    new MenuItemModel(false)
                    {
                        TextKey = "open_container_folder",
                        IconNormal = "pack://application:,,,/Resources/Source/right-openFolder-normal.svg",
                        IconHover = "pack://application:,,,/Resources/Source/right-openFolder-hover.svg",
                        Command = ViewModelLocator.Instance.AreaSource.File.OpenContainFolder,
                        CommandParameter = CaptionFile
                    },
                    new MenuItemModel(false)
                    {
                        TextKey = "detail",
                        IconNormal = "pack://application:,,,/Resources/Source/right-attribute-normal.svg",
                        IconHover = "pack://application:,,,/Resources/Source/right-attribute-hover.svg",
                        Command = ViewModelLocator.Instance.AreaSource.File.DetailCommand,
                        CommandParameter = CaptionFile
                    }
                };
            }

            // Plain DLC items follow the same two-state pattern against AreaSource.Dlc: download
            // commands until Valid, then add-to-track and preview.
            if (State != DlcState.Valid)
            {
                return new MenuItemModel[]
                {
                    new MenuItemModel(false)
                    {
                        TextKey = "download_dlc",
                        IconNormal = "pack://application:,,,/Resources/Source/right-dlc-download-normal.svg",
                        IconHover = "pack://application:,,,/Resources/Source/right-dlc-download-hover.svg",
                        Command = DownloadCommand
                    },
                    new MenuItemModel(false)
                    {
                        TextKey = "download_dlc_all",
                        IconNormal = "pack://application:,,,/Resources/Source/right-dlc-downloadAll-normal.svg",
                        IconHover = "pack://application:,,,/Resources/Source/right-dlc-downloadAll-hover.svg",
                        Command = ViewModelLocator.Instance.AreaSource.Dlc.DownloadAllCommand,
                    }
                };
            }
            else
            {
                return new MenuItemModel[]
                {
                    new MenuItemModel(false)
                    {
                        TextKey = "add_to_track",
                        IconNormal = "pack://application:,,,/Resources/Source/right-addTrack-normal.svg",
                        IconHover = "pack://application:,,,/Resources/Source/right-addTrack-hover.svg",
                        Command = new RelayCommand<SourceDlc>(
                            source =>
                            {
                                source?.AddSelectedItemsToTrack();
                            },
                            source =>
                            {
                                if (source == null)
                                {
                                    return false;
                                }

                                return source.Items.Where(item => item.IsSelected.Value).Any(
                                    item =>
                                    {
                                        var output = OutputMedia.Current.Value;
                                        return output?.Items?.Any(trk => trk?.Match(item,
                                                                              ViewModelLocator.Instance
                                                                                  .AreaOperating.
                                                                                  PointPosition) == true) == true;
                                    });
                            }),
                        CommandParameter = ViewModelLocator.Instance.AreaSource.Dlc
                    },
                    new MenuItemModel(false)
                    {
                        TextKey = "preview",
                        IconNormal = "pack://application:,,,/Resources/Source/right-view-normal.svg",
                        IconHover = "pack://application:,,,/Resources/Source/right-view-hover.svg",
                        Command = PlayerService.PreviewAndPlayCommand,
                        CommandParameter = this
                    }
                };
            }
        }

        /// <summary>
        /// In zip mode fileFolderPath is an unpacked folder and is searched. Otherwise it is taken
        /// as the media file itself.
        /// </summary>
        public override void SetFilePath(string fileFolderPath, bool isZip = false)
        {
            if (isZip)
            {
                // Takes the first file whose text after the last dot is MP4 or WEBM, ignoring
                // case; "clip.webm" yields "WEBM". If none matches, OriginalPath becomes empty.
                this.OriginalPath =
                    Directory.GetFiles(fileFolderPath)
                             .Where(
                                 file =>
                                     file.Substring(file.LastIndexOf(".") + 1).ToUpper() == "MP4" ||
                                     file.Substring(file.LastIndexOf(".") + 1).ToUpper() == "WEBM")
                             .FirstOrDefault() ?? "";

                // 获取maskpath
                var maskPath = fileFolderPath + "\\mask";
                if (Directory.Exists(maskPath))
                {
                    // A mask file must be an MP4 whose four characters before the extension read
                    // MASK, ignoring case. For example, "logo_mask.mp4" matches because the
                    // substring before the dot is "mask".
                    this.MaskPath = Directory.GetFiles(maskPath)
                                             .Where(
                                                 file =>
                                                     file.Substring(file.LastIndexOf(".") + 1).ToUpper() == "MP4" &&
                                                     file.Substring(file.LastIndexOf(".") - 4, 4).ToUpper() ==
                                                     "MASK")
                                             .FirstOrDefault() ?? "";
                }
                // With no video found, the method returns before building FileInfo or a
                // ConvertTask, so Task keeps its previous value.
                if (string.IsNullOrEmpty(OriginalPath))
                {
                    return;
                }
                FileInfo = new System.IO.FileInfo(OriginalPath);
                Task = new ConvertTask(OriginalPath);
            }
            else
            {
                OriginalPath = fileFolderPath;
            }

            FileInfo = new System.IO.FileInfo(OriginalPath);
            Task = new ConvertTask(OriginalPath);
        }

        /// <summary>
        /// Non-Luka items may always start downloading. Luka items wait for
        /// RecCloudService.JudgeDownload, and a false result blocks the download.
        /// </summary>
        public override async Task<bool> BeginDownloadMain()
        {
            var result = true;
            if (IsLuka)
            {
                result = await RecCloudService.JudgeDownload(true);
            }

            return result;
        }

        /// <summary>
        /// Post-download hook. It reports the download only for items with a non-blank resource id,
        /// then rebuilds the caption for main-track or Luka items.
        /// </summary>
        public override void AfterDowned()
        {
            if (!String.IsNullOrWhiteSpace(BaseItem?.Resource_id))
            {
                BehaviorHelper.UploadBehavior("download_Dlc", GetBehaviorName());
            }

            var isMainTrack = false;

            // dlc主框架
            SourceCategoryViewModel.DlcMainTrackLabelIDs.ForEach(labelID =>
            {
                if (BaseItem.Tags.Contains(labelID))
                {
                    isMainTrack = true;
                }
            });

            if (isMainTrack || IsLuka)
            {
                // 生成字幕对象
                CaptionFile = new DescriptionFile(OriginalPath) { DisplayName = DisplayName };
                CaptionFile.IsDlc = true;

                // Luka captions show the cloud title; others use the behavior name.
                CaptionFile.DisplayName = IsLuka ? BaseItem.Title : GetBehaviorName();
            }

            // Runs after the caption is built so its VIP flag matches the item's tags.
            SetVip();

            if (IsLuka)
            {
                // 下载完成后处理
                this.EasyHttpDownload = null;
            }
        }

        public override MaterialType GetMaterialType()
        {
            return MaterialType.Dlc;
        }

        #endregion

        #region XXEquals

        /// <summary>
        /// Identity is the BaseItem. Two instances that both have a null BaseItem compare equal,
        /// because the static Equals treats two nulls as equal.
        /// </summary>
        public bool Equals(DescriptionDlc other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return Equals(this.BaseItem, other.BaseItem);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // An exact type match is required, so a subclass instance never equals a
            // DescriptionDlc even with the same BaseItem.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((DescriptionDlc) obj);
        }

        public override int GetHashCode()
        {
            // Consistent with Equals: items with equal BaseItem values hash alike, and a null
            // BaseItem hashes to 0.
            return (this.BaseItem != null ? this.BaseItem.GetHashCode() : 0);
        }

        public static bool operator ==(DescriptionDlc left, DescriptionDlc right)
        {
            // The static object.Equals handles null on either side and then dispatches to the
            // overridden Equals(object).
            return Equals(left, right);
        }

        public static bool operator !=(DescriptionDlc left, DescriptionDlc right)
        {
            return !Equals(left, right);
        }

        #endregion

        #region XXCancelDownload

        /// <summary>
        /// Shared by every instance; CancelDownload writes to it.
        /// </summary>
        private static ILog AnotarLogger = LogManager.GetLogger(typeof(DescriptionDlc));
        /// <summary>
        /// A missing downloader means there is nothing to cancel. Any exception thrown while
        /// cancelling is logged at Info level and not rethrown, so callers never see a failure.
        /// </summary>
        public void CancelDownload()
        {
            try
            {
                if (this.EasyHttpDownload != null)
                {
                    this.EasyHttpDownload.CancelDownload();
                }
            }
            catch(Exception ex)
            {
                var logInfo = String.Format("CancelDownload: {0}", ex);
                AnotarLogger.Info(logInfo);
            }
        }

        /// <summary>
        /// Copies the current cloud title onto the caption if one exists. Any exception, for
        /// instance from a null BaseItem, is swallowed and leaves the old name in place.
        /// </summary>
        public void RefreshDisplayName()
        {
            try
            {
                if (CaptionFile != null)
                {
                    CaptionFile.DisplayName = BaseItem.Title;
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion

    }
}
