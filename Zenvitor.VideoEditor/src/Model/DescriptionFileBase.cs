/*
 * Describes a local media file for the source library. AnalyzeFile runs once the source area's
 * dictionary check on the ConvertTask succeeds. It then classifies the file as image, video or
 * audio and copies its duration, resolution and rotation from that task. It also produces cache
 * files under App.TempDir, keyed by an MD5 of path plus write time: a thumbnail PNG, a seek index
 * and a PCM waveform. The Cover and Thumbnail getters turn the Entity paths into bindable values
 * once and cache them in volatile fields; ReInit clears the thumbnail cache. Refresh runs on every
 * language change, revalidates the file, recomputes HasAudio and re-raises Tip.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.Media.FFMpeg;
using Zenvitor.VideoEditor.Converters.Types;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.ViewModel;
using log4net;
using Newtonsoft.Json;
using ReactiveUI;

namespace Zenvitor.VideoEditor.Model
{
    using Reactive.Bindings;
    /// <summary>
    /// 可下载的文件，包含以下来源
    /// R:Record, B:BackGround, I:Image, A:Audio, O:OverLay, L:License, F:Effect, T:Title
    /// </summary>
    /// <seealso cref="Zenvitor.VideoEditor.Model.DescriptionBase" />
    internal abstract class DescriptionFileBase : DescriptionBase
    {
        [JsonIgnore]
        public virtual object Cover
        {
            get
            {
                var result = Setting.Instance.SuperMode;
                // Computed once: while the cover field is non-null it is returned as is, so
                // changing EntityCover afterwards has no effect until that field is set back to
                // null.
                if (cover == null)
                {
                    if (File.Exists(EntityCover))
                    {
                        // Round-tripping through ASCII turns every non-ASCII character into '?',
                        // so the comparison differs only for paths containing such characters;
                        // those covers are handed over as the file's bytes, all other paths as the
                        // path string itself.
                        cover = Encoding.ASCII.GetString(Encoding.ASCII.GetBytes(EntityCover)) != EntityCover
                            ? (object) File.ReadAllBytes(EntityCover)
                            : EntityCover;
                    }
                    else if (MediaType == MediaType.Audio)
                    {
                        // Audio without a cover file gets a built-in icon: the recorder icon when
                        // the folder contains \Record or the file name contains Recording,
                        // otherwise the music icon.
                        if ((FileInfo?.DirectoryName?.Contains(@"\Record") ?? false) || (FileInfo?.Name.Contains("Recording") ?? false))
                        {
                            cover = new SvgImageSourceConverter().ConvertFrom(
                                "pack://application:,,,/Resources/Source/player-recorder.svg");
                        }
                        else
                        {
                            cover = new SvgImageSourceConverter().ConvertFrom(
                                "pack://application:,,,/Resources/Source/player-music.svg");
                        }
                    }
                    else if (MediaType == MediaType.Image)
                    {
                        if (File.Exists(EntityCover))
                        {
                            cover = ImageSourceExt.GetCachedImage(EntityCover).Result;
                        }
                        else
                        {
                            cover = EntityCover;
                        }
                    }
                    else
                    {
                        // Video and other types without an existing cover file expose the path
                        // string, even if no file has been written there yet.
                        cover = EntityCover;
                    }
                }

                return cover;
            }

            // Assignments are ignored; the value always comes from the getter above.
            set { }
        }

        public string EntityCover { get; set; }

        [JsonIgnore]
        public override object Thumbnail
        {
            get
            {
                var result = Setting.Instance.SuperMode;
                // Cached like Cover; ReInit resets this field to null so the next read recomputes
                // it.
                if (thumbnail == null)
                {
                    if (File.Exists(EntityThumbnail))
                    {
                        thumbnail = Encoding.ASCII.GetString(Encoding.ASCII.GetBytes(EntityThumbnail)) != EntityThumbnail
                            ? (object) File.ReadAllBytes(EntityThumbnail)
                            : EntityThumbnail;
                    }
                    else if (MediaType == MediaType.Audio)
                    {
                        // Same recorder-or-music choice as the cover, with the source-list icons.
                        if ((FileInfo?.DirectoryName?.Contains(@"\Record") ?? false) || (FileInfo?.Name.Contains("Recording") ?? false))
                        {
                            thumbnail = new SvgImageSourceConverter().ConvertFrom(
                                "pack://application:,,,/Resources/Source/source-recorder-audio.svg");
                        }
                        else
                        {
                            thumbnail = new SvgImageSourceConverter().ConvertFrom(
                                "pack://application:,,,/Resources/Source/source-music.svg");
                        }
                    }
                    else
                    {
                        // Until the background capture in AnalyzeFile writes the PNG, this caches
                        // a path that does not exist yet; the later Thumbnail change notification
                        // makes bindings read the same path again once the file is there.
                        thumbnail = EntityThumbnail;
                    }
                }

                return thumbnail;
            }

            set { }
        }

        public string EntityThumbnail { get; set; }

        public string AudioSample { get; set; }

        /// <summary>
        /// 文件信息.
        /// </summary>
        public string OriginalPath { get; set; }

        public ConvertTask Task { get; set; }

        public FileInfo FileInfo { get; set; }

        /// <summary>
        /// A null FileInfo yields an empty string.
        /// </summary>
        [JsonIgnore]
        public string Path => FileInfo?.FullName.Replace("." + FileInfo.Name, "") ?? string.Empty;

        /// <summary>
        /// Falls back to "0 Bytes" when FileInfo is null or the file no longer exists on disk.
        /// </summary>
        [JsonIgnore]
        public string FileSize => (File.Exists(FileInfo?.FullName) ? FileInfo?.Length.ToFileSizeFormat() : null) ??
                                  "0 Bytes";

        /// <summary>
        /// Set from the task duration in AnalyzeFile; Duration and Tip format it as hh:mm:ss.
        /// </summary>
        public TimeSpan DurationValue { get; set; }

        [JsonIgnore]
        public string Duration => DurationValue.ToString(@"hh\:mm\:ss");

        /// <summary>
        /// Builds a three-line tooltip of name, size, then duration for audio, video and Ass, or
        /// width x height for images and all other types; Ass and Image prefer the size of
        /// OriginalPath when that file exists.
        /// </summary>
        [JsonIgnore]
        public virtual string Tip
        {
            get
            {
                if (MediaType == MediaType.Audio || MediaType == MediaType.Video)
                {
                    return DisplayName + "\r\n" + FileSize + "\r\n" + DurationValue.ToString(@"hh\:mm\:ss");
                }
                else if (MediaType == MediaType.Ass)
                {
                    var size = FileSize;
                    if (!string.IsNullOrEmpty(OriginalPath) && File.Exists(OriginalPath))
                        size = new FileInfo(OriginalPath)?.Length.ToFileSizeFormat();
                    return DisplayName + "\r\n" + size + "\r\n" + DurationValue.ToString(@"hh\:mm\:ss");
                }
                else if (MediaType == MediaType.Image)
                {
                    if (!string.IsNullOrEmpty(OriginalPath) && File.Exists(OriginalPath))
                        return DisplayName + "\r\n" + new FileInfo(OriginalPath)?.Length.ToFileSizeFormat() + "\r\n" + Width + "x" + Height;
                    else
                        return DisplayName + "\r\n" + FileSize + "\r\n" + Width + "x" + Height;
                }
                else
                {
                    return DisplayName + "\r\n" + FileSize + "\r\n" + Width + "x" + Height;
                }
            }
        }

        public RotateFlipType RotateFlip { get; set; }

        /// <summary>
        /// The setter also updates ShowVideoIcon, so the icon follows both JSON deserialization and
        /// AnalyzeFile.
        /// </summary>
        [JsonProperty]
        public MediaType MediaType
        {
            get => mediaType;
            set
            {
                mediaType = value;
                ShowVideoIcon.Value = mediaType == MediaType.Video;
            }
        }

        public bool HasAudio { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        [JsonIgnore]
        public ReactiveProperty<bool> ShowVideoIcon { get; } = new ReactiveProperty<bool>();

        /// <summary>
        /// True only for media with audio streams and no video stream, as set in AnalyzeFile.
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<bool> ShowAudioIcon { get; } = new ReactiveProperty<bool>();

        /// <summary>
        /// Caches for the Cover and Thumbnail getters; null means the value is recomputed on the
        /// next read.
        /// </summary>
        protected volatile object cover;

        protected volatile object thumbnail;

        protected DescriptionFileBase()
        {
            // Every language change re-runs Refresh so Tip is re-raised; the subscription ends
            // when Canceller.Token is cancelled.
            LanguageManager.Instance.CurrentLanguageChanged.Subscribe(lang =>
            {
                Refresh();
            }, Canceller.Token);
        }

        /// <summary>
        /// 重新分析一次文件
        /// 解决oss文件等在文件被替换后，并不会重新分析的问题
        /// </summary>
        public void ReInit()
        {
            // Clearing both the cached thumbnail and its path makes AnalyzeFile choose the cache
            // name again and regenerate the PNG; the cover is left as it was.
            thumbnail = null;
            EntityThumbnail = "";

            // Requires FileInfo to be set. The cache key is taken from OriginalPath's path and
            // write time when present; a null OriginalPath becomes "" and AnalyzeFile then falls
            // back to FileInfo's name.
            AnalyzeFile(FileInfo.FullName, md5Filename: OriginalPath ?? "");
        }

        /// <summary>
        /// 分析文件，填充信息.
        /// </summary>
        /// <param name="filename">文件名</param>
        /// <param name="md5Filename">用来计算MD5Hash的名称，不传，默认filename</param>
        /// <returns>如果不是已知文件类型，或者文件不存在，则返回false</returns>
        protected bool AnalyzeFile(string filename, bool noThumbnail = false, string md5Filename = "")
        {
            // Returns false without changing state when the file is missing or the dictionary
            // check on Task returns -1; the steps after it read duration, resolution, rotation and
            // stream counts from Task.
            if (!File.Exists(filename)) return false;
            if (md5Filename == "") md5Filename = filename;
            Console.WriteLine("Begin AnalyzeFile" + filename);
            if (ViewModelLocator.Instance.AreaSource.CheckInputMediaInDictionary(Task) == -1) return false;

            Console.WriteLine("End AnalyzeFile");

            #region 读取文件数据信息

            // 取第1秒的画面.
            long capturesecond = Math.Max(0, Math.Min(Task.duration / 1000000 - 1, 1));
            // Task.duration is in microseconds, so times 10 gives 100-ns ticks. The capture second
            // above is whole seconds minus one, clamped to 0..1: 5,000,000 µs gives min(4,1) = 1,
            // and 1,500,000 µs gives 0.
            DurationValue = TimeSpan.FromTicks(Task.duration * 10);
            RotateFlip = Task.in_rotate_flip;
            Width = Task.in_reso_w;
            Height = Task.in_reso_h;

            FileInfo fileInfo = new FileInfo(md5Filename);
            // The key is the full path plus last write time to the millisecond, hashed, so editing
            // or replacing the file produces new cache file names.
            var md5Info = System.IO.Path.GetFullPath(fileInfo.FullName) + fileInfo.LastWriteTime.ToString("yyMMddHHmmssfff");
            var md5Hash = md5Info.GetMD5HashString();
            var tmpFile = System.IO.Path.Combine(App.TempDir, md5Hash);
            // 图片.
            if (Task.duration <= 100000)
            {
                // Anything lasting 100,000 µs (0.1 s) or less is treated as a still image.
                MediaType = MediaType.Image;
                TrackType = TrackType.Image;

                // DescriptionDlc items always take the source file as cover; others keep an
                // existing cover file.
                if (!File.Exists(EntityCover) || this is DescriptionDlc)
                {
                    EntityCover = filename;
                }

                // A thumbnail is generated only when no thumbnail file exists and noThumbnail is
                // false; a PNG already cached under the same key is reused.
                if (!File.Exists(EntityThumbnail) && !noThumbnail)
                {
                    EntityThumbnail = tmpFile + "_Thumbnail.png";
                    if (!File.Exists(EntityThumbnail))
                    {
                        try
                        {
                            using (var fileStream = File.OpenRead(filename))
                            {
                                var frame = BitmapFrame.Create(fileStream, BitmapCreateOptions.None, BitmapCacheOption.None);
                                // Uses the image's embedded thumbnail when present; otherwise it
                                // scales to 160 px wide with the same factor on both axes, e.g.
                                // 1920x1080 becomes 160x90.
                                var source = frame.Thumbnail ?? new TransformedBitmap(frame,
                                                 new ScaleTransform(160 / (double) frame.PixelWidth,
                                                     160 / (double) frame.PixelWidth));
                                // Applies the EXIF orientation to the thumbnail, flip first and
                                // then rotation.
                                if (ImageSourceExt.TryGetRotateFlipValueFlipFirst(
                                    ImageSourceExt.GetExifRotateFlip(frame),
                                    out double scaleX, out double scaleY, out double angle))
                                {
                                    source = new TransformedBitmap(source, new TransformGroup()
                                    {
                                        Children = {new ScaleTransform(scaleX, scaleY), new RotateTransform(angle)}
                                    });
                                }

                                using (var fileWriter = new FileStream(EntityThumbnail, FileMode.Create))
                                {
                                    var encoder = new PngBitmapEncoder();
                                    encoder.Frames.Add(BitmapFrame.Create(source));
                                    encoder.Save(fileWriter);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // On any decoding or writing error the source image itself serves as
                            // thumbnail, and the failure is only logged.
                            EntityThumbnail = filename;
                            AnotarLogger.Warn($"AnalyzeFile.Image.Thumbnail: {filename}", e);
                        }
                    }
                }
            }
            // 视频.
            else
            {
                // When the task reports neither video nor audio streams, MediaType and TrackType
                // keep their previous values.
                if (Task.VideoCount != 0)
                {
                    MediaType = MediaType.Video;
                    // An existing track type is kept; only an unset (NaN) one becomes Video.
                    TrackType = TrackType == TrackType.NaN ? TrackType.Video : TrackType;
                }
                else if (Task.AudioCount != 0)
                {
                    MediaType = MediaType.Audio;
                    // Same recording test as the icons, applied to the filename argument.
                    if (filename.Contains(@"\Record") || filename.Contains(@"Recording"))
                    {
                        TrackType = TrackType.Recording;
                    }
                    else
                    {
                        TrackType = TrackType.Audio;
                    }
                }

                ShowVideoIcon.Value = Task.VideoCount > 0;
                ShowAudioIcon.Value = Task.AudioCount > 0 && !ShowVideoIcon.Value;

                if (!File.Exists(EntityCover) || this is DescriptionDlc)
                {
                    // Only the cover path is chosen here; this method writes no cover file.
                    EntityCover = tmpFile + "_Cover.png";
                }

                if (!File.Exists(EntityThumbnail) && !noThumbnail)
                {
                    EntityThumbnail = tmpFile + "_Thumbnail.png";

                    if (!File.Exists(EntityThumbnail))
                    {
                        // Capture runs off the calling thread, so AnalyzeFile returns before the
                        // thumbnail exists; the change notification is raised on the UI dispatcher
                        // once capture returns.
                        System.Threading.Tasks.Task.Run(() =>
                        {
                            MediaLib.CapturePicture(filename, EntityThumbnail, capturesecond, 60);
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                this.RaisePropertyChanged(nameof(Thumbnail));
                            });
                        });
                    }
                }

                // 为有音视频的媒体生成索引，用于对媒体进行精确的帧搜索.
                if (Task.VideoCount != 0 || Task.AudioCount != 0)
                {
                    // Runs on the calling thread, before the waveform step.
                    MediaLib.BuildIndex(filename);
                }

                // 采集音频波形图.
                if (Task.AudioCount != 0)
                {
                    var pcmFile = tmpFile + ".pcm";
                    // An existing PCM file for the same key is reused; AudioSample is set only if
                    // the file exists after extraction, so a failed extraction leaves it
                    // unchanged.
                    if (!File.Exists(pcmFile))
                    {
                        MediaLib.MakeSplitAudio(filename, pcmFile);
                    }

                    if (File.Exists(pcmFile))
                    {
                        AudioSample = pcmFile;
                    }
                }
            }
            Console.WriteLine("end AnalyzeFile");
            #endregion

            return true;
        }

        /// <summary>
        /// 用来刷新绑定(Thumbnail, Tip等)
        /// </summary>
        public virtual void Refresh()
        {
            try
            {
                // CheckValid updates IsValid first; HasAudio is then derived from the media type,
                // and types not listed leave it untouched.
                CheckValid();
                switch (MediaType)
                {
                    case MediaType.Image:
                        HasAudio = false;
                        break;

                    case MediaType.Audio:
                        HasAudio = true;
                        break;

                    case MediaType.Video:
                        // This reads Task; if that throws, as when Task is null, the catch below
                        // logs it with the TaskIsNull flag and does not rethrow.
                        HasAudio = Task.AudioCount != 0;
                        break;

                    case MediaType.Ass:
                        HasAudio = false;
                        break;
                }

                this.RaisePropertyChanged("Tip");
            }
            catch (Exception e)
            {
                AnotarLogger.Warn($"***DescriptionFileBase Refresh:OriginalPath:{OriginalPath},Path:{Path},FullName:{FileInfo?.FullName},TaskIsNull:{Task == null}", e);
            }
        }

        public override bool CheckValid()
        {
            // File.Exists returns false for a null path, so a missing FileInfo also marks the item
            // invalid.
            return IsValid = File.Exists(FileInfo?.FullName);
        }

        /// <summary>
        /// Logger named after the declaring type, found through reflection.
        /// </summary>
        private static readonly ILog AnotarLogger =
            LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        private MediaType mediaType;
    }
}
