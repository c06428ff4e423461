/*
 * Represents one music entry in the material panel, built from a cloud item (BaseItem) and, once a
 * local file is set, a ConvertTask that describes its streams. Equality and hashing depend only on
 * BaseItem. SetFilePath creates the FileInfo and ConvertTask, and Refresh reads duration and
 * stream counts from that task to set icons, media type and track type. After JSON loading,
 * OnDeserialized checks and refreshes the restored task, either at once or by queuing the work
 * when App.DelayImport is set. The context menu and tooltip change with State: entries that are
 * not Valid offer download, and Valid ones offer add-to-track and preview.
 */
using Zenvitor.Infrastructure.Extension;
using Zenvitor.Media.AVS;
using Zenvitor.Media.FFMpeg;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.Services;
using Zenvitor.VideoEditor.ViewModel;
using Newtonsoft.Json;
using Reactive.Bindings;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Subjects;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Zenvitor.VideoEditor.Model
{
    class DescriptionMusic : DescriptionMaterialFileBase, IEquatable<DescriptionMusic>
    {
        public bool Equals(DescriptionMusic other)
        {
            if (other == null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Two entries are equal when object.Equals holds for their BaseItem values, so the
            // cloud item's own Equals decides, and two entries whose BaseItem is null count as
            // equal.
            return object.Equals(BaseItem, other.BaseItem);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // The exact runtime types must match, so a derived instance never equals a plain
            // DescriptionMusic even when both hold the same BaseItem.
            if (obj.GetType() != GetType())
            {
                return false;
            }
            return Equals((DescriptionMusic) obj);
        }

        public override int GetHashCode()
        {
            // Agrees with Equals: a null BaseItem hashes to 0, and equal BaseItems give equal
            // hashes.
            return BaseItem != null ? BaseItem.GetHashCode() : 0;
        }

        public static bool operator ==(DescriptionMusic left, DescriptionMusic right)
        {
            return object.Equals(left, right);
        }

        public static bool operator !=(DescriptionMusic left, DescriptionMusic right)
        {
            return !object.Equals(left, right);
        }

        [JsonIgnore]
        public override string DisplayName
        {
            // Shows Name without its folder or extension, e.g. "beat.mp3" becomes "beat". The
            // empty setter discards every assignment.
            get => System.IO.Path.GetFileNameWithoutExtension(Name);
            set { }
        }

        /// <summary>
        /// When State is not Valid, the tooltip comes from the cloud metadata: name, formatted size
        /// and Additional.Duration read as seconds. For example, 125 gives "00:02:05". A missing
        /// Additional converts to 0 and shows "00:00:00". "hh" shows only the hour part, so a day
        /// or more wraps. BaseItem must be non-null here.
        /// </summary>
        [JsonIgnore]
        public override string Tip =>
            State == DlcState.Valid
                ? base.Tip
                : DisplayName + "\r\n" + BaseItem.Size.ToFileSizeFormat() + "\r\n" +
                  TimeSpan.FromSeconds(Convert.ToDouble(BaseItem.Additional?.Duration)).ToString("hh\\:mm\\:ss");

        /// <summary>
        /// Sets only the music cover folder; no cloud item or scheduler reaches the base class.
        /// </summary>
        [Obsolete]
        public DescriptionMusic()
        {
            this.CoverFolder = SourceCategoryViewModel.MusicCoverFolder;
        }

        public DescriptionMusic(CloudItem cloudItem, IScheduler scheduler)
            :base(cloudItem,SourceCategoryViewModel.MusicCoverFolder,scheduler)
        {
        }

        /// <summary>
        /// If a task was restored, the queued action marks the entry invalid when the task has
        /// neither video nor audio streams. It also stamps CollectedDateTime as yyyyMMddHHmmss for
        /// collected entries that lack one, then calls Refresh.
        /// </summary>
        [OnDeserialized]
        public void OnDeserialized(StreamingContext context)
        {
            if (Task != null)
            {
                Action action = () =>
                {
                    if (Task.VideoCount == 0 && Task.AudioCount == 0)
                    {
                        IsValid = false;
                    }
                    if (IsCollected && string.IsNullOrWhiteSpace(CollectedDateTime))
                    {
                        CollectedDateTime = DateTime.Now.ToString("yyyyMMddHHmmss");
                    }
                    Refresh();
                };
                // With delayed import, the action is stored in App.ImportActions with the task's
                // input file and does not run here.
                if (App.DelayImport)
                {
                    App.ImportActions.Add(new Tuple<string, Action>(Task.in_file, action));
                }
                else
                {
                    action();
                }
            }

        }

        /// <summary>
        /// Reports the "download_Music" behavior only for entries that have a non-blank cloud
        /// resource id.
        /// </summary>
        public override void AfterDowned()
        {
            if (!string.IsNullOrWhiteSpace(this.BaseItem?.Resource_id))
            {
                BehaviorHelper.UploadBehavior("download_Music", GetBehaviorName());
            } 
        }

        /// <summary>
        /// Runs on the UI dispatcher via SafeInvokeAsync with the token. If more than one enabled,
        /// selected Dlc item exists, null is passed so the panel adds the selection as a whole.
        /// Otherwise this entry is passed. For example, 2 selected gives null, and 0 or 1 gives
        /// this.
        /// </summary>
        protected override async Task AddToTrackCommandImp(CancellationToken token)
        {
            await Application.Current.SafeInvokeAsync(() =>
                    {
                        var dlc = ViewModelLocator.Instance?.AreaSource?.Dlc;
                        if (dlc != null)
                        {
                            var dlcItems = dlc.Items?.Where(item => item?.IsEnabled == true &&item?.IsSelected?.Value==true).ToArray();
                            var currentItem = dlcItems?.Length > 1 ? null : this;
                            dlc.AddSelectedItemsToTrack(currentItem);
                        }
                    }, token);

        }
        public override void Refresh()
        {
            if (Task != null)
            {
                // Multiplying by 10 turns the value into 100 ns ticks, which treats duration as
                // microseconds: 3,000,000 gives 3 s. checked makes an overflow throw instead of
                // wrapping.
                DurationValue = TimeSpan.FromTicks(checked(Task.duration * 10));
                ShowVideoIcon.Value = Task.VideoCount != 0;
                // A file with both stream kinds shows only the video icon.
                ShowAudioIcon.Value = Task.AudioCount != 0 && !ShowVideoIcon.Value;
                this.MediaType = MediaType.Audio;
                this.TrackType = Model.Track.TrackType.Audio;
                base.Refresh();
                // After base.Refresh, an invalid entry keeps the Audio media type but gets
                // TrackType.None, and a Valid state drops to None.
                if (!IsValid)
                {
                    this.MediaType = MediaType.Audio;
                    this.TrackType = Model.Track.TrackType.None;
                    if (State == DlcState.Valid)
                    {
                        State = DlcState.None;
                    }
                }
            }
        }

        public override void SetFilePath(string fileFolderPath, bool isZip = false)
        {
            if (isZip)
            {
                // Looks only at the folder's top level and takes the first file whose extension
                // upper-cases to "MP3", so "a.Mp3" matches. If none matches, the result is "".
                OriginalPath = Directory.GetFiles(fileFolderPath).Where(file => file.Substring(file.LastIndexOf(".") + 1).ToUpper() == "MP3").FirstOrDefault() ?? "";
            }
            else
            {
                OriginalPath = fileFolderPath;
            }
            // An empty path returns early and leaves the existing FileInfo and Task as they were.
            if (string.IsNullOrEmpty(OriginalPath))
            {
                return;
            }
            FileInfo = new FileInfo(OriginalPath);
            Task = new ConvertTask(OriginalPath);
        }
        public override IEnumerable<MenuItemModel> CreateContextMenu()
        {
            // Entries that are not downloaded get two menu items: download this item, or download
            // all music.
            if (State != DlcState.Valid)
            {
                return new[]
                {
                    new MenuItemModel(false)
                    {
                        TextKey = "download_music",
                        IconNormal = "pack://application:,,,/Resources/Source/right-dlc-download-normal.svg",
                        IconHover = "pack://application:,,,/Resources/Source/right-dlc-download-hover.svg",
                        Command = DownloadCommand
                    },
                    new MenuItemModel(false)
                    {
                        TextKey = "download_dlc_all",
                        IconNormal = "pack://application:,,,/Resources/Source/right-dlc-downloadAll-normal.svg",
                        IconHover = "pack://application:,,,/Resources/Source/right-dlc-downloadAll-hover.svg",
                        Command = ViewModelLocator.Instance.AreaSource.Music.DownloadAllCommand
                    }
                };
            }
            // Downloaded entries get two menu items: add to track, and preview this entry.
            return new[]
            {
                new MenuItemModel(false)
                {
                    TextKey = "add_to_track",
                    IconNormal = "pack://application:,,,/Resources/Source/right-addTrack-normal.svg",
                    IconHover = "pack://application:,,,/Resources/Source/right-addTrack-hover.svg",
                    Command = new Components.MVVMLight.Command.RelayCommand<SourceMusic>(source =>
                    {
                        source?.AddSelectedItemsToTrack();
                    }, source => source?.Items?.Where(item => item.IsSelected.Value).Any(item =>
                    {
                        var output = OutputMedia.Current.Value; 
                        return output?.Items?.Any(trk => trk.Match(item, ViewModelLocator.Instance.AreaOperating.PointPosition)  == true) ?? false;
                    }) ==true),
                    CommandParameter = ViewModelLocator.Instance.AreaSource.Music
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

        public override MaterialType GetMaterialType()
        {
            return MaterialType.Music;
        }
    }
}
