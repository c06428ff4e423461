/*
 * Holds the export settings for one output format profile (video encoder, frame rate, frame size
 * and bit rate, plus audio encoder, sample rate, channel and bit rate) and the lists of values
 * each may take. The constructor seeds the current values from the profile's preset or first video
 * and audio entries, with fixed fallbacks. InitObservers builds the allowed lists from static
 * defaults, the XmlProfiles codec tables and the aspect ratio of OutputMedia.Current. Once
 * IsChange is set, a Quality change loads that quality's settings through GetInfo, and any other
 * value change is copied into the matching entry of the shared
 * ExportSettings.Instance.FormatsTemple list. IsValueChange is cleared around bulk loads so those
 * writes are not copied back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.Serialization;
using System.Windows;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Profiles;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Reactive.Bindings.Extensions;
using ServiceStack;

namespace Zenvitor.VideoEditor.Model.Export
{
    /// <summary>
    /// The [Reactive] properties raise change notifications that both WhenAnyValue in the
    /// constructor and the handler attached in InitObservers listen to.
    /// </summary>
    internal class OutputFormatInfo : ReactiveObjectEx
    {
        /// <summary>
        /// Orders numeric strings by decimal value, so "96" sorts below "320"; if either conversion
        /// throws, that pair falls back to ordinal string order.
        /// </summary>
        private class StringToDicimalComparer : IComparer<string>
        {
            public int Compare(string x, string y)
            {
                try
                {
                    return x.ToDecimal().CompareTo(y.ToDecimal());
                }
                catch
                {
                    return string.CompareOrdinal(x, y);
                }
            }
        }

        /// <summary>
        /// Compares size strings split on ',', 'x' or space, width first and then height, so
        /// "1280x720" sorts after "960x540" and before "1280x1024". Strings that don't split into
        /// exactly two parts, or fail to convert, fall back to ordinal order.
        /// </summary>
        private class StringToResolutionComparer : IComparer<string>
        {
            public int Compare(string x, string y)
            {
                try
                {
                    var xArray = x.Split(",x ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    var yArray = y.Split(",x ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                    if (xArray.Length != 2 || yArray.Length != 2)
                        return string.CompareOrdinal(x, y);

                    var widthComparison = xArray[0].ToDecimal().CompareTo(yArray[0].ToDecimal());
                    if (widthComparison != 0)
                        return widthComparison;

                    return xArray[1].ToDecimal().CompareTo(yArray[1].ToDecimal());
                }
                catch
                {
                    return string.CompareOrdinal(x, y);
                }
            }
        }

        /// <summary>
        /// Same entries as DefaultVideoResolutionStrings plus 2560x1440 and 1440x2560; the static
        /// constructor picks one list by App.IsSupport2K. Order matters, because the aspect filter
        /// in InitObservers keeps it and takes the first survivor as VideoFrameSize.
        /// </summary>
        private readonly static List<string> DefaultVideoResolutionStrings2K = new List<string>
        {
            "1280x720",
            "2560x1440",
            "1920x1080",
            "1366x768",
            "960x540",
            "852x480",
            "640x360",
            "432x240",
            "720x1280",
            "360x640",
            "1440x2560",
            "1080x1920",
            "240x432",
            "1024x768",
            "1600x1200",
            "1440x1080",
            "800x600",
            "768x576",
            "640x480",
            "320x240",
            "1200x1600",
            "750x1000",
            "600x800",
            "480x640",
            "240x320",
            "720x720",
            "360x360",
            "1080x1080",
            "240x240",
            "1600x1024",
            "1408x1152",
            "1280x1024",
            "720x576",
            "720x480",
            "704x576",
            "640x350",
            "768x1024",
            "348x348",
            "800x800",
            "1080x1260",
            "720x840",
            "2560x1080",
            "1792x768"
        };

        private readonly static List<string> DefaultVideoResolutionStrings = new List<string>
        {
            "1280x720",
            "1920x1080",
            "1366x768",
            "960x540",
            "852x480",
            "640x360",
            "432x240",
            "720x1280",
            "360x640",
            "1080x1920",
            "240x432",
            "1024x768",
            "1600x1200",
            "1440x1080",
            "800x600",
            "768x576",
            "640x480",
            "320x240",
            "1200x1600",
            "750x1000",
            "600x800",
            "480x640",
            "240x320",
            "720x720",
            "360x360",
            "1080x1080",
            "240x240",
            "1600x1024",
            "1408x1152",
            "1280x1024",
            "720x576",
            "720x480",
            "704x576",
            "640x350",
            "768x1024",
            "348x348",
            "800x800",
            "1080x1260",
            "720x840",
            "2560x1080",
            "1792x768"
        };

        /// <summary>
        /// Filled once in the static constructor, in list order, keeping only sizes with positive
        /// width and height.
        /// </summary>
        public static readonly List<Size> DefaultVideoResolution;

        private readonly static string[] DefaultVideoFrameRateStrings = new[]
        {
            "60",
            "50",
            "30",
            "25",
            "24",
            "20",
            "15",
            "12"
        };

        /// <summary>
        /// Sorted by numeric value, highest first, so index 0 is 60; converted values below zero
        /// are dropped.
        /// </summary>
        public static readonly decimal[] DefaultVideoFrameRate = DefaultVideoFrameRateStrings.OrderByDescending(s => s,
                new StringToDicimalComparer()).Select(s => s.ToDecimal(-1m)).Where(value => value >= decimal.Zero)
            .ToArray();

        private readonly static string[] DefaultVideoBitRateStrings = new[]
        {
            "5451",
            "4708",
            "4078",
            "3548",
            "3097",
            "2711",
            "2372",
            "2076",
            "1820",
            "1599",
            "1410",
            "1245",
            "1103"
        };

        /// <summary>
        /// Highest first, so index 0 is 5451, the value GetInfo falls back to through
        /// AllowedVideoBitRates[0].
        /// </summary>
        public static readonly int[] DefaultVideoBitRate =
            DefaultVideoBitRateStrings.OrderByDescending(s => s, new StringToDicimalComparer())
                .Select(s => s.ToInt(-1)).Where(value => value >= 0).ToArray();

        private readonly static string[] DefaultAudioSampleRateStrings = new[]
        {
            "48000",
            "44100",
            "32000",
            "24000",
            "22050",
            "16000"
        };

        /// <summary>
        /// Highest first, so AutoAdjust's fallback to the first allowed rate gives 48000.
        /// </summary>
        public static readonly int[] DefaultAudioSampleRate = DefaultAudioSampleRateStrings
            .OrderByDescending(s => s, new StringToDicimalComparer()).Select(s => s.ToInt(-1))
            .Where(value => value >= 0).ToArray();

        private readonly static string[] DefaultAudioBitRateStrings = new[]
        {
            "320",
            "256",
            "192",
            "160",
            "128",
            "96",
            "64",
            "48",
            "32"
        };

        /// <summary>
        /// The numeric comparer matters here: ordinal descending order would start with "96", while
        /// this yields 320, 256 and so on down to 32.
        /// </summary>
        public static readonly int[] DefaultAudioBitRate =
            DefaultAudioBitRateStrings.OrderByDescending(s => s, new StringToDicimalComparer())
                .Select(s => s.ToInt(-1)).Where(value => value >= 0).ToArray();

        /// <summary>
        /// Static field initializers above run before this body; the 2K choice is read once, when
        /// the type is first used, and never revisited.
        /// </summary>
        static OutputFormatInfo()
        {
            if (App.IsSupport2K)
            {
                DefaultVideoResolution = DefaultVideoResolutionStrings2K
                .Select(s =>
                {
                    // "1280x720" splits into "1280" and "720"; any other shape gives Size.Empty,
                    // whose negative-infinity width fails the filter below.
                    var array = s.Split("x ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                    if (array.Length != 2)
                        return Size.Empty;

                    return new Size(array[0].ToDouble(), array[1].ToDouble());
                })
                .Where(size =>size.Width > 0 && size.Height > 0)
                .ToList();
            }
            else
            {
                // Same parsing as the 2K branch, over the list without 2560x1440 and 1440x2560.
                DefaultVideoResolution = DefaultVideoResolutionStrings
                    .Select(s =>
                    {
                        var array = s.Split("x ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                        if (array.Length != 2)
                            return Size.Empty;

                        return new Size(array[0].ToDouble(), array[1].ToDouble());
                    })
                    .Where(size => size.Width > 0 && size.Height > 0)
                    .ToList();
            }
        }

        /// <summary>
        /// The frame size changes only when the current one isn't allowed. Unlike
        /// SetVideoFrameSize, the maximum here includes 2K sizes, so a 16:9 project at quality 1
        /// gets 2560x1440 when 2K is supported. An empty allowed list gives 0x0.
        /// </summary>
        internal void AutoAdjust()
        {
            if (!AllowedVideoFrameSizes.Contains(VideoFrameSize))
            {
                // DefaultIfEmpty makes the maximum 0 for an empty list rather than letting Max
                // throw.
                var maxWidth = AllowedVideoFrameSizes.Select(o => o.Width).DefaultIfEmpty().Max();
                switch (Quality)
                {
                    case 1:
                        VideoFrameSize = AllowedVideoFrameSizes.Where(o => o.Width == maxWidth).OrderByDescending(o => o.Width).FirstOrDefault();
                        break;
                    case 0:
                        // Quality 0, -1 and any other value share one rule: the widest allowed
                        // size strictly narrower than the maximum.
                        VideoFrameSize = AllowedVideoFrameSizes.Where(o => o.Width < maxWidth).OrderByDescending(o => o.Width).FirstOrDefault();
                        break;
                    case -1:
                        VideoFrameSize = AllowedVideoFrameSizes.Where(o => o.Width < maxWidth).OrderByDescending(o => o.Width).FirstOrDefault();
                        break;
                    default:
                        VideoFrameSize = AllowedVideoFrameSizes.Where(o => o.Width < maxWidth).OrderByDescending(o => o.Width).FirstOrDefault();
                        break;
                }
            }

            // Compared by codec Value, the same field the constructor stores into VideoEncoder; an
            // unknown encoder is replaced by the first allowed codec's Value.
            if (AllowedVideoEncoders.Count(p => p.Value == VideoEncoder) == 0)
            {
                VideoEncoder = AllowedVideoEncoders.FirstOrDefault().Value;
            }

            // The allowed list is the descending default, so a rate outside it such as 11025
            // becomes 48000; an empty list would give 0.
            if (!AllowedAudioSampleRates.Contains(AudioSampleRate))
            {
                AudioSampleRate = AllowedAudioSampleRates.FirstOrDefault();
            }
        }

        /// <summary>
        /// Chains with a null profile, so every Profile?. path takes its fallback: libx264 at 25
        /// fps and 8000 kbps, mp3 at 44100 Hz, stereo, 256 kbps.
        /// </summary>
        [Obsolete]
        public OutputFormatInfo() : this(null)
        {

        }

        public OutputFormatInfo([NotNull]Profile profile)
        {
            {
                this.Profile = profile;
                // Quality and the values below are set before InitObservers attaches the
                // PropertyChanged handler, so none of them reaches the template list.
                this.Quality = 0;
                // Skipped only for audio profiles; a null Profile compares unequal to Audio and
                // still gets the video defaults.
                if (Profile?.Type != FormatType.Audio)
                {
                    // When the preset is marked Default its Video entry is preferred, falling back
                    // to the first of Videos.
                    var videoProfile = Profile?.Preset?.Default == true
                        ? Profile.Preset.Video ?? Profile.Videos?.FirstOrDefault()
                        : Profile?.Videos?.FirstOrDefault();
                    //  encoder
                    var videoEncoder = videoProfile == null
                        ? null
                        : XmlProfiles.Instance.VideoCodecs.FirstOrDefault(info =>
                            info.Type == FormatType.Video && string.Equals(info.Name, videoProfile.Codec,
                                StringComparison.OrdinalIgnoreCase));
                    // Lookup is by codec Name ignoring case, limited to video-type codecs; the
                    // codec's Value is stored, or libx264 when there is no entry or no match.
                    this.VideoEncoder = videoEncoder?.Value ?? "libx264";
                    //  frame rate
                    this.VideoFrameRate = videoProfile?.FrameRate?.ToDecimal() ?? 25;
                    //  bit rate
                    this.VideoBitRate = videoProfile?.BitRate?.ToInt() ?? 8000;
                    //  frame size
                    var size = OutputMedia.Current.Value?.RenderingSize;
                    // Without a current OutputMedia the size stays at 0x0 unless the subscription
                    // in InitObservers sets it. A 1920x1080 rendering size is within 0.01 of 16:9
                    // and gives 1280x720; 1440x1080 (1.33) gives 640x480.
                    if (size != null)
                    {
                        this.VideoFrameSize = ((size.Value.Width / size.Value.Height).ApproxEquals(16d / 9, 0.01))
                            ? new Size(1280, 720)
                            : new Size(640, 480);
                    }
                }

                //  encoder
                var audioProfile = Profile?.Preset?.Default == true
                    ? Profile.Preset.Audio ?? Profile.Audios?.FirstOrDefault()
                    : Profile?.Audios?.FirstOrDefault();
                // Audio settings are filled for every profile type, video ones included, by the
                // same preset-then-first-entry rule against AudioCodecs.
                var audioEncoder = audioProfile == null
                    ? null
                    : XmlProfiles.Instance.AudioCodecs.FirstOrDefault(info =>
                        info.Type == FormatType.Audio && string.Equals(info.Name, audioProfile.Codec,
                            StringComparison.OrdinalIgnoreCase));
                //  channel
                var channel = audioProfile == null
                    ? null
                    : XmlProfiles.Instance.Channels.FirstOrDefault(info =>
                        string.Equals(info.Name, audioProfile.Channels, StringComparison.OrdinalIgnoreCase));
                this.AudioEncoder = audioEncoder?.Value ?? "mp3";
                //  sample rate
                this.AudioSampleRate = audioProfile?.SampleRate?.ToInt() ?? 44100;
                // Channels match by Name ignoring case, with no type filter; stereo is used when
                // nothing matches.
                this.AudioChannel = channel?.Value ?? "stereo";
                //  bit rate
                this.AudioBitRate = audioProfile?.BitRate?.ToInt() ?? 256;

                InitObservers();
                // WhenAnyValue emits the current Profile as soon as it is subscribed, so
                // InitObservers runs a second time here and again after each later Profile change.
                this.WhenAnyValue(p => p.Profile).Subscribe(p1 =>
                {
                    InitObservers();
                });
            }
        }

        /// <summary>
        /// The Allowed* lists are [IgnoreDataMember] and aren't restored by deserialization, so
        /// InitObservers rebuilds them and re-attaches the observers.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            InitObservers();
        }

        public void ResetProfile(Profile profile)
        {
            // Only Videos is copied, into the existing Profile object; Profile isn't reassigned,
            // so WhenAnyValue doesn't fire and InitObservers must be called directly to rebuild
            // AllowedVideoEncoders.
            Profile.Videos = profile.Videos;
            InitObservers();
        }

        /// <summary>
        /// The Allowed* setters assigned here carry no [Reactive] attribute; RaiseEncoderProperty
        /// raises the encoder ones by name.
        /// </summary>
        private void InitObservers()
        {
            var name = Profile?.Name?.ToLowerInvariant();
            // Each profile video entry maps to the codec of the same name, ignoring case and,
            // unlike the constructor, codec type; an unmatched name leaves a null slot. With no
            // entries every known video codec is allowed.
            var videos = Profile?.Videos?.IsNullOrEmpty() == false
                    ? Profile.Videos.Select(video =>
                            XmlProfiles.Instance.VideoCodecs.FirstOrDefault(info =>
                                string.Equals(info.Name, video.Codec, StringComparison.OrdinalIgnoreCase)))
                        .ToArray()
                    : XmlProfiles.Instance.VideoCodecs;
            AllowedVideoEncoders = videos;
            if (Profile != null)
            {
                Type = Profile.Type;
                // Exact, case-sensitive match on "GIF"; nothing here sets IsOnlyVideo back to
                // false.
                if (Profile.Name == "GIF")
                {
                    IsOnlyVideo = true;
                }
                IsOnlyAudio = this.Type == FormatType.Audio;
                Extension = Profile.Extension?.ToLowerInvariant();
                // A profile named "MP4" gives pack URIs ending format-mp4.svg and
                // format-mp4-hover.svg; a null Name gives empty strings.
                Thumbnail = name == null ? String.Empty : "pack://application:,,,/Resources/Format/format-" + name + ".svg";
                ThumbnailHover = name == null ? String.Empty : "pack://application:,,,/Resources/Format/format-" + name + "-hover.svg";
            }

            // Frame rates and bit rates refer to the shared static arrays themselves; frame sizes
            // get a copy, which the subscription below replaces with a filtered array.
            AllowedVideoFrameRates = DefaultVideoFrameRate;
            AllowedVideoFrameSizes = DefaultVideoResolution.ToArray();
            AllowedVideoBitRates = DefaultVideoBitRate;

            var audios = Profile?.Audios?.IsNullOrEmpty() == false
                    ? Profile.Audios.Select(audio =>
                        XmlProfiles.Instance.AudioCodecs.FirstOrDefault(info =>
                            string.Equals(info.Name, audio.Codec, StringComparison.OrdinalIgnoreCase))).ToArray()
                    : XmlProfiles.Instance.AudioCodecs;
            AllowedAudioEncoders = audios;

            // Sample rates, channels and bit rates ignore the profile; only the audio encoder list
            // depends on its entries.
            AllowedAudioSampleRates = DefaultAudioSampleRate;
            AllowedAudioChannels = XmlProfiles.Instance.Channels;
            AllowedAudioBitRates = DefaultAudioBitRate;

            //  keep width, height aspect ratio
            OutputMedia.Current.Subscribe(p =>
            {
                // This keeps sizes whose width/height ratio is within 0.06 of the rendering size.
                // For 1920x1080 (1.778), 1366x768 (1.779) and 852x480 (1.775) stay, while
                // 2560x1080 (2.37) is dropped. It runs on every non-null OutputMedia.Current emission and
                // overwrites VideoFrameSize.
                if (p == null)
                    return;
                AllowedVideoFrameSizes = DefaultVideoResolution.Where(size => Math.Abs(size.Width / size.Height - p.RenderingSize.Width / p.RenderingSize.Height) < 0.06).ToArray();
                // The earliest surviving entry in list order wins, e.g. 1280x720 for a 16:9
                // rendering size.
                VideoFrameSize = AllowedVideoFrameSizes.FirstOrDefault();
            });

            // Attached again on every InitObservers call; each attachment runs the handler once
            // per change.
            PropertyChanged += OutputFormatInfo_PropertyChanged;
        }

        private void OutputFormatInfo_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Nothing is recorded while IsChange is false, its default.
            if (IsChange)
            {
                //  record custom profile info
                switch (e.PropertyName)
                {
                    // A new Quality restarts the frame-size counter and loads that quality's
                    // settings; GetInfo's own writes come back through this handler, but
                    // IsValueChange is false during them, so they aren't written to the template.
                    case "Quality":
                        frameSizeSetCount = 0;
                        GetInfo((sender as OutputFormatInfo).Quality);
                        break;
                    case "VideoFrameSize":
                    case "VideoFrameRate":
                    case "VideoBitRate":
                    case "AudioBitRate":
                    case "AudioEncoder":
                    case "VideoEncoder":
                    case "AudioChannel":
                    case "AudioSampleRate":
                        // Writes the whole current value set into the template entry with the same
                        // Quality, so the next GetInfo for that quality restores the edit; GetInfo
                        // and SetValueFromQuality add such an entry for each quality they load.
                        if (ExportSettings.Instance.FormatsTemple != null && IsValueChange)
                        {
                            var item =
                                ExportSettings.Instance.FormatsTemple.FirstOrDefault(
                                    o =>
                                        o.Quality == Quality);
                            item.AudioBitRate = AudioBitRate;
                            item.VideoFrameSize = VideoFrameSize;
                            item.VideoFrameRate = VideoFrameRate;
                            item.VideoBitRate = VideoBitRate;
                            item.AudioEncoder = AudioEncoder;
                            item.VideoEncoder = VideoEncoder;
                            item.AudioSampleRate = AudioSampleRate;
                            item.AudioChannel = AudioChannel;
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        public void RaiseEncoderProperty()
        {
            // After 700 ms, on the UI dispatcher, raises change events for both encoder lists and
            // selections so bindings re-read them.
            Observable.Timer(TimeSpan.FromMilliseconds(700)).ObserveOnUIDispatcher().Subscribe(
                p =>
                {
                    this.RaisePropertyChanged("AllowedVideoEncoders");
                    this.RaisePropertyChanged("VideoEncoder");
                    this.RaisePropertyChanged("AllowedAudioEncoders");
                    this.RaisePropertyChanged("AudioEncoder");
                });
        }

        #region video members

        /// <summary>
        /// Changing it re-runs InitObservers through the constructor's WhenAnyValue subscription.
        /// </summary>
        [Reactive]
        public Profile Profile { get; private set; }

        public bool IsOnlyAudio { get; private set; }

        public bool IsOnlyVideo { get; private set; }

        /// <summary>
        /// Copied from Profile.Type in InitObservers; stays at its default when Profile is null.
        /// </summary>
        public FormatType Type { get; private set; }

        public string Extension { get; private set; }

        public string Thumbnail { get; private set; }

        public string ThumbnailHover { get; private set; }

        /// <summary>
        /// Not serialized; rebuilt by InitObservers after construction, deserialization or
        /// ResetProfile.
        /// </summary>
        [IgnoreDataMember]
        public CodecInfo[] AllowedVideoEncoders { get; private set; }

        [IgnoreDataMember]
        public decimal[] AllowedVideoFrameRates { get; private set; }

        [IgnoreDataMember]
        public Size[] AllowedVideoFrameSizes { get; private set; }

        [IgnoreDataMember]
        public int[] AllowedVideoBitRates { get; private set; }

        [IgnoreDataMember]
        public CodecInfo[] AllowedAudioEncoders { get; private set; }

        [IgnoreDataMember]
        public int[] AllowedAudioSampleRates { get; private set; }

        [IgnoreDataMember]
        public ChannelInfo[] AllowedAudioChannels { get; private set; }

        [IgnoreDataMember]
        public int[] AllowedAudioBitRates { get; private set; }

        /// <summary>
        /// Only 1 is handled differently by the switches below: it gets the widest frame size and
        /// 320 kbps audio, while 0, -1 and any other value share the rest.
        /// </summary>
        [Reactive]
        public int Quality { get; set; }

        [Reactive]
        public string VideoEncoder { get; set; }

        [Reactive]
        public decimal VideoFrameRate { get; set; }

        [Reactive]
        public Size VideoFrameSize { get; set; }

        [Reactive]
        public int VideoBitRate { get; set; }
        #endregion

        #region audio members

        [Reactive]
        public string AudioEncoder { get; set; }

        [Reactive]
        public int AudioSampleRate { get; set; }

        [Reactive]
        public string AudioChannel { get; set; }

        [Reactive]
        public int AudioBitRate { get; set; }
        #endregion

        public bool IsSelect { get; set; }

        /// <summary>
        /// Counts GetInfo calls since the last Quality change; from the third call on, GetInfo
        /// recomputes the frame size even when the current one is allowed.
        /// </summary>
        private int frameSizeSetCount;
        [IgnoreDataMember]
        public bool IsChange { get; set; } = false;
        /// <summary>
        /// Cleared while GetInfo and SetValueFromQuality write several values at once, so the
        /// handler doesn't copy a half-loaded set into the template.
        /// </summary>
        [IgnoreDataMember]
        public bool IsValueChange { get; set; } = true;

        public void GetInfo(int quality)
        {
            frameSizeSetCount++;
            // The shared template list is built once, by the first instance to get here, from JSON
            // round-trip copies of each FormatsAll entry with that instance's profile name; the
            // copies are separate objects, so later edits don't reach FormatsAll.
            if (ExportSettings.Instance.FormatsTemple == null)
			{
				ExportSettings.Instance.FormatsTemple =
					new ReactiveList<OutputFormatInfo>().ListDisposeWith(Disposer);
				ExportSettings.Instance.FormatsAll.Where(o => o.Profile.Name == Profile.Name).ForEach(
					o =>
					{
						ExportSettings.Instance.FormatsTemple.Add(o.ToJson().FromJson<OutputFormatInfo>());
					});
            }
            if (ExportSettings.Instance.FormatsTemple.Any(o => o.Quality == quality))
            {
                IsValueChange = false;
                var item = ExportSettings.Instance.FormatsTemple.FirstOrDefault(o => o.Quality == quality);
                AudioBitRate = item.AudioBitRate;
                VideoFrameSize = item.VideoFrameSize;
                VideoFrameRate = item.VideoFrameRate;

                // Frame size, frame rate, encoders, sample rate and channel are copied unchecked;
                // only the video bit rate is validated, falling back to the highest allowed, 5451.
                if (AllowedVideoBitRates.Contains(item.VideoBitRate))
                {
                    VideoBitRate = item.VideoBitRate;
                }
                else
                {
                    VideoBitRate = AllowedVideoBitRates[0];
                }
                AudioEncoder = item.AudioEncoder;
                VideoEncoder = item.VideoEncoder;
                AudioSampleRate = item.AudioSampleRate;
                AudioChannel = item.AudioChannel;
                IsValueChange = true;
            }
            else
            {
                // With no stored entry, the built-in defaults apply, and SetValueFromQuality
                // stores a copy as this quality's entry.
                SetValueFromQuality(quality);
            }

            // The frameSizeSetCount < 3 test sits inside the predicate, so from the third call
            // after a Quality change Any is false and the size is recomputed. E.g. Quality changes
            // (count 1) keeps an allowed size; two more direct calls (count 3) reset it. An empty
            // allowed list also forces it.
            if (!AllowedVideoFrameSizes.Any(o=>o.Width==VideoFrameSize.Width&&o.Height==VideoFrameSize.Height&&frameSizeSetCount<3))
            {
                IsValueChange = false;
                SetVideoFrameSize(quality);
                IsValueChange = true;
            }
        }

        public void SetValueFromQuality(int quality)
        {
            // Every branch uses 25 fps and 5451 kbps. Expects FormatsTemple to exist, as GetInfo
            // ensures.
            IsValueChange = false;
            SetVideoFrameSize(quality);
            switch (quality)
            {
                case 1:
                    VideoFrameRate = 25;
                    VideoBitRate = 5451;
                    AudioBitRate = 320;
                    break;
                case 0:
                    VideoFrameRate = 25;
                    VideoBitRate = 5451;
                    AudioBitRate = 256;
                    break;
                case -1:
                    VideoFrameRate = 25;
                    VideoBitRate = 5451;
                    AudioBitRate = 256;
                    break;
                default:
                    VideoFrameRate = 25;
                    VideoBitRate = 5451;
                    AudioBitRate = 256;
                    break;
            }
            IsValueChange = true;
            // The stored copy carries this object's Quality, not the argument, so later lookups
            // for quality find it only when the two agree, as they do from the Quality handler. A
            // second call for the same quality adds another entry; lookups take the first.
            ExportSettings.Instance.FormatsTemple.Add(this.ToJson().FromJson<OutputFormatInfo>());
        }

        public void SetVideoFrameSize(int quality)
        {
            // The widest size is taken only among sizes under 2560×1440 pixels, so 2560x1440 and
            // 1440x2560 never count. For a 16:9 project the allowed list is 1280x720, 1920x1080,
            // 1366x768, 960x540, 852x480, 640x360 and 432x240. Quality 1 then gets 1920x1080 and
            // every other quality gets 1366x768. If no allowed size is under that area, the size becomes 0x0.
            var maxWidth = AllowedVideoFrameSizes.Where(o => o.Width *o.Height < 2560d * 1440d).Select(o => o.Width).DefaultIfEmpty().Max();
            switch (quality)
            {
                case 1:
                    // The sort is stable, so among equal widths the entry earliest in the
                    // resolution list is kept.
                    VideoFrameSize = AllowedVideoFrameSizes.Where(o => o.Width == maxWidth).OrderByDescending(o => o.Width).FirstOrDefault();
                    break;
                case 0:
                    VideoFrameSize = AllowedVideoFrameSizes.Where(o => o.Width < maxWidth).OrderByDescending(o => o.Width).FirstOrDefault();
                    break;
                case -1:
                    VideoFrameSize = AllowedVideoFrameSizes.Where(o => o.Width < maxWidth).OrderByDescending(o => o.Width).FirstOrDefault();
                    break;
                default:
                    VideoFrameSize = AllowedVideoFrameSizes.Where(o => o.Width < maxWidth).OrderByDescending(o => o.Width).FirstOrDefault();
                    break;
            }
        }
    }
}
