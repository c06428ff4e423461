/*
 * Handles the timeline behaviour shared by file-backed clips: speed and trim bookkeeping,
 * right-click commands, audio-to-subtitle recognition, accompaniment extraction, and background
 * generation of thumbnails and waveform bytes. Speed, TrackWidth and innerClipTime are tied
 * together by subscriptions set up in InitObservers, so changing one recalculates the others. Both
 * cloud features first render the clip's audio to a temporary MP3 through ffmpeg (OutputAudio
 * building its arguments with CreateOutputTask). They then drive one static progress model inside
 * a cancellable dialog. Thumbnail and wave requests cancel the item's previous request, and two
 * static gates let only one capture or sample build run at a time across all items.
 */
using ReactiveUI;
namespace Zenvitor.VideoEditor.Model.Track
{
    using static Zenvitor.CommUtilities.EasyHttp;
    using Zenvitor.CommUtilities.Services.Base;
    using Zenvitor.CommUtilities.Services.Media;
    using Zenvitor.Infrastructure;
    using Zenvitor.Infrastructure.Extension;
    using Zenvitor.VideoEditor.Globals;
    using Zenvitor.VideoEditor.Helper;
    using Zenvitor.VideoEditor.Infrastructure;
    using Zenvitor.VideoEditor.Infrastructure.Extension;
    using Zenvitor.VideoEditor.Localization;
    using Zenvitor.VideoEditor.Localization.Helper;
    using Zenvitor.VideoEditor.Model.Export;
    using Zenvitor.VideoEditor.Model.WebServiceModel;
    using Zenvitor.VideoEditor.Services;
    using Zenvitor.VideoEditor.SubtitleEdit;
    using Zenvitor.VideoEditor.View;
    using Zenvitor.VideoEditor.ViewModel;
    using MaterialDesignThemes.Wpf;
    using Microsoft.VisualBasic;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using Reactive.Bindings;
    using Reactive.Bindings.Extensions;
    using ReactiveUI.Fody.Helpers;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reactive.Disposables;
    using System.Reactive.Linq;
    using System.Runtime.InteropServices.ComTypes;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using HorizontalAlignment = System.Windows.HorizontalAlignment;

    /// <summary>
    /// Abstract base for clips whose DescriptionBase value is a file description. Several members
    /// branch on the concrete subtype. AudioItem, VideoItem and FrameImageItem get widths driven by
    /// the source duration, VideoTextItem joins them for the maximum width, and FrameImageItem also
    /// gets capped against its right-hand neighbour when its speed changes.
    /// </summary>
    internal abstract class MediaItem : TrackItem, IMediaItem
    {
        /// <summary>
        /// Static, so every MediaItem shares it and only one thumbnail capture runs at a time in
        /// the process. It starts signalled (see the static constructor), and each worker sets it
        /// again in a finally block, so a capture that throws or returns early does not block the
        /// captures queued behind it.
        /// </summary>
        [JsonIgnore]
        private static readonly AutoResetEvent EventGenThumbnails;

        /// <summary>
        /// Same gate for building the PCM sample file used for waveforms. Only the sample creation
        /// waits on it; reading wave bytes from an existing sample runs outside the gate and can
        /// overlap between items.
        /// </summary>
        [JsonIgnore]
        private static readonly AutoResetEvent EventGenWaves;

        /// <summary>
        /// Source of this item's current thumbnail request. RequestGenThumbnails cancels it and
        /// replaces it under lock(ElementThumbnails) on every call, and CancelRequestGenThumbnails
        /// cancels whatever is current under the same lock. Volatile because workers on other
        /// threads observe it through their linked tokens.
        /// </summary>
        [JsonIgnore]
        private volatile CancellationTokenSource _cancelerGenElementThumbnails;

        /// <summary>
        /// Source of this item's current wave request, handled exactly like the thumbnail source
        /// but guarded by lock(ElementWaves) in RequestGenAudioWaves and CancelRequestGenWaves.
        /// </summary>
        [JsonIgnore]
        private volatile CancellationTokenSource _cancelerGenElementWaves;

        private readonly bool initialized;

        /// <summary>
        /// Speed breakpoints read by SpeedLadder, treated as ascending: ladder step i corresponds
        /// to speedParts[i], with linear interpolation to speedParts[i + 1]. The setter looks at
        /// steps 4 down to 0 and reads one entry past the chosen step.
        /// </summary>
        [JsonIgnore]
        private decimal[] speedParts;

        /// <summary>
        /// Start and length of the used part of the source. Start_time is written by the
        /// ClipTimeOffset setter and Clip_duration by the TrackWidth and Speed subscriptions, both
        /// as timeline value × Speed × FrameDuration × 1000, so they describe source time rather
        /// than timeline time. CreateOutputTask reads Start_time back when rendering audio.
        /// </summary>
        public Zenvitor.Media.Common.ClipTime innerClipTime;

        /// <summary>
        /// Backing field for ClipTimeOffset, a trim offset on the timeline scale. The property
        /// setter keeps innerClipTime.Start_time in step with it.
        /// </summary>
        private double clipTimeOffset = 0;

        /// <summary>
        /// Static progress and status model shown by both the audio-to-text dialog and the
        /// accompaniment dialog. Because every run shares it, each run resets FileName, IsCancel
        /// and IsShowPersent before showing it. The cancel handlers set IsCancel so that callbacks
        /// arriving late from a cancelled run can stop early.
        /// </summary>
        [JsonIgnore]
        private static FileConverter soundToTextConvert = new FileConverter { Total = 1, IsCancel = false };

        private static object convertLock = new object();

        /// <summary>
        /// Wires the reactions before any later state change. A description whose Task is set feeds
        /// Content_Changed. The state, mute, volume and effect-type subscriptions skip their first
        /// value, so only later edits trigger preview refreshes. After that the commands and the
        /// context-menu entries are created; each TextKey is a localization key.
        /// </summary>
        protected MediaItem(DescriptionFileBase descriptionFile) : base(descriptionFile)
        {
            // An empty string marks a clip that is not a replacement produced by accompaniment
            // extraction. CopyAudioInfo and ExtractAccompaniment2 compare this value against ""
            // rather than null, so it has to start as an empty string.
            FrontFilePath = "";
            MediaItemBehavior = new BehaviorHelper();
            CurrentAudioEffectType = new ReactiveProperty<int>().DisposeWith(Disposer);
            // Whenever a file description with a ConvertTask arrives, Content_Changed recomputes
            // OriginalDuration. That value in turn drives TrackWidth (set up in ManualInit) and
            // MaxTrackWidth (set up in InitObservers).
            DescriptionBase.Where(p => (p as DescriptionFileBase)?.Task != null).Subscribe(Content_Changed);
            State.Skip(1).Subscribe(Content_Changeds);
            this.WhenAnyValue(item => item.AudioInfo.IsMuted).Skip(1).Subscribe(OnNext);
            // Volume and audio effect type share one handler. OnTaskChanged refreshes the preview
            // only when this item is the one being edited, so changes to other items cost nothing.
            this.WhenAnyValue(item => item.AudioInfo.Volume.Value).Skip(1).Merge(CurrentAudioEffectType.Skip(1)).Subscribe(OnTaskChanged);

            MenuToTextCommand = new Reactive.Bindings.ReactiveCommand().DisposeWith(Disposer);
            // The Where filters each execution rather than disabling the command. When CanToText
            // is false at the moment of execution, the command still fires but nothing happens.
            MenuToTextCommand.Where(_ => CanToText()).Subscribe(MenuToText);
            MenuExtractAccompanimentCommand = new Reactive.Bindings.ReactiveCommand().DisposeWith(Disposer);
            // CanExtractAccompaniment checks only HasAudio, so unlike audio-to-text, extraction is
            // still offered on a muted track.
            MenuExtractAccompanimentCommand.Where(CanExtractAccompaniment).Subscribe(MenuExtractAccompaniment);
            // Voice enhance is a VIP feature: without activation the VIP prompt shows instead.
            VoiceHeightenCommand = ReactiveUI.ReactiveCommand.Create<object>(_ =>
            {
                if (!CanVoiceHeighten()) return;
                if (ViewModelLocator.Instance.Passport.IsActivated) VoiceHeighten();
                else VoiceHeightenVipLimit();
            });

            // Each command is built in place. Toggling IsMuted through MuteCommandImpl reaches the
            // preview through the WhenAnyValue subscription above, not through the command itself.
            MuteMenuItem = new MenuItemModel { TextKey = "mute", Command = ReactiveUI.ReactiveCommand.Create(MuteCommandImpl) };
            ToTextMenuItem = new MenuItemModel { TextKey = "audio_to_text", Command = MenuToTextCommand };
            VoiceHeightenItem = new MenuItemModel { TextKey = "voice_heighten", Command = VoiceHeightenCommand };
            RemoveMotionMenuItem = new MenuItemModel { TextKey = "remove_motion", Command = ReactiveUI.ReactiveCommand.Create(RemoveMotionCommandImpl) };
            // The green screen and fade entries delegate to the operating area's shared commands
            // and pass this item as the parameter, so this class does not handle those actions
            // itself.
            GreenCurtainMenuItem = new MenuItemModel { TextKey = "green_curtain", Command = ViewModelLocator.Instance.AreaOperating.GreenCurtainCommand, CommandParameter = this };
            FadeInoutMenuItem = new MenuItemModel { TextKey = "fade_inout", Command = ViewModelLocator.Instance.AreaOperating.EditCommand, CommandParameter = this };
            ExtracAccompanimentMenuItem = new MenuItemModel { TextKey = "extract_accompaniment", Command = MenuExtractAccompanimentCommand };
        }

        /// <summary>
        /// Both gates start signalled, so the first WaitOne on each passes at once. Each later
        /// waiter passes only after the previous worker calls Set, which gives one worker per gate
        /// at a time across all instances.
        /// </summary>
        static MediaItem()
        {
            EventGenThumbnails = new AutoResetEvent(true);
            EventGenWaves = new AutoResetEvent(true);
        }
        #region

        /// <summary>
        /// Thumbnail images keyed by the time value parsed from each captured file name.
        /// RequestGenThumbnails fills it from a worker thread, which is why a concurrent observable
        /// dictionary is used.
        /// </summary>
        [JsonIgnore] public ObservableConcurrentDictionary<long, ImageSource> ElementThumbnails { get; } = new ObservableConcurrentDictionary<long, ImageSource>();

        /// <summary>
        /// Peak amplitude for each requested position, written by RequestGenAudioWaves. Values
        /// range from 0 to 127, and 127 is also stored when nothing usable was read.
        /// </summary>
        [JsonIgnore] public ObservableConcurrentDictionary<long, byte> ElementWaves { get; } = new ObservableConcurrentDictionary<long, byte>();

        /// <summary>
        /// Gate for the to-text, extraction and voice-enhance commands and for wave generation.
        /// RequestGenAudioWaves skips all of its work unless this is true.
        /// </summary>
        [JsonIgnore]
        public ReadOnlyReactiveProperty<bool> HasAudio { get; set; }

        [Reactive]
        public AudioInfo AudioInfo { get; set; }

        /// <summary>
        /// Toggled by VoiceHeighten and carried over by CopyAudioInfo. Assigning it does not
        /// refresh the preview by itself; VoiceHeighten sends the refresh message explicitly after
        /// toggling.
        /// </summary>
        [Reactive]
        public bool IsVoiceHeighten { get; set; }

        [Reactive]
        public virtual GreenCurtainItem GreenCurtainItem { get; set; } = new GreenCurtainItem();

        [JsonIgnore] public BehaviorHelper MediaItemBehavior { get; set; }

        public ReactiveUI.ReactiveCommand<object, System.Reactive.Unit> VoiceHeightenCommand { get; }
        #endregion

        /// <summary>
        /// Empty hooks for subclasses to override. The base clip has no green screen state to set,
        /// so calling these on it does nothing.
        /// </summary>
        public virtual void SetGreenCurtainDefultValue()
        {

        }

        public virtual void SetGreenCurtainValue()
        {

        }

        public virtual void SetGreenCurtainItemColor(int colorValue)
        {
        }

        /// <summary>
        /// Builds the ffmpeg argument string that OutputAudio runs. It contains the input file, a
        /// start offset, the length to render, an atempo chain matching Speed, and then -vn to drop
        /// video, MP3 encoding and -y to overwrite the target. The duration argument goes straight
        /// to -t without any speed scaling.
        /// </summary>
        public virtual string CreateOutputTask(string outputPath, double duration)
        {
            string source = FileName;
            // Start_time is divided by one million and cast to long before dividing by Speed, so
            // any fraction is dropped first. Example: Start_time 12,500,000 at speed 2 gives 12,
            // then 6. Because -ss follows -i, ffmpeg seeks in the output by decoding and
            // discarding up to that point.
            decimal startTime = (decimal)(long)(innerClipTime.Start_time / 1000000f) / Speed.Value;
            string filter;
            // Speeds from 0.5 to 2 fit into one atempo filter. The value is formatted with one
            // decimal in the invariant culture, so 1.5 becomes atempo=1.5 and a decimal comma
            // never appears in the filter.
            if ((double)Speed.Value >= 0.5 && Speed.Value <= 2)
            {
                filter = "\"atempo=" + Speed.Value.ToString("0.0", CultureInfo.InvariantCulture) + "\"";
            }
            else if ((double)Speed.Value < 0.5)
            {
                // Speeds below 0.5 are clamped to a single atempo=0.5, so the rendered audio is
                // never slowed more than that, whatever Speed holds.
                filter = "\"atempo=0.5\"";
            }
            else if ((double)Speed.Value > 2 && (double)Speed.Value <= 50)
            {
                // Beyond 2x, each atempo instance is limited to a factor between 0.5 and 2.0, so
                // several are chained. Example: speed 3 gives floor(log2 3) = 1 copy of atempo=2.0,
                // then half = 1.5, producing "atempo=2.0,atempo=1.5".
                int doubleCount = (int)Math.Floor(Math.Log((double)Speed.Value, 2)) - (Speed.Value > 4 ? 1 : 0);
                string tempo = "";
                for (int i = 0; i < doubleCount; i++)
                {
                    if (!string.IsNullOrEmpty(tempo))
                    {
                        tempo += ",";
                    }
                    tempo += "atempo=2.0";
                }

                if (Speed.Value > 2)
                {
                    var half = Speed.Value > 4 ? 2 : Speed.Value / (decimal)Math.Pow(2, doubleCount);
                    tempo = tempo + ",atempo=" + half.ToString("0.0", CultureInfo.InvariantCulture);
                }

                if (Speed.Value > 4)
                {
                    var quarter = Speed.Value / (decimal)Math.Pow(2, doubleCount + 1);
                    tempo = tempo + ",atempo=" + quarter.ToString("0.0", CultureInfo.InvariantCulture);
                }

                // The chained filters are wrapped in quotes as one argument, so the
                // comma-separated chain reaches ffmpeg intact.
                filter = "\"" + tempo + "\"";
            }
            else
            {
                // Speeds above 50 fall through to an unquoted atempo=1.0, so the audio is rendered
                // at normal tempo.
                filter = "atempo=1.0";
            }

            return "-i \"" + source + "\" -ss " + startTime.ToString(CultureInfo.InvariantCulture) +
                   " -t " + duration.ToString(CultureInfo.InvariantCulture) + " -filter:a " + filter +
                   " -vn -acodec mp3 \"" + outputPath + "\" -y";
        }

        /// <summary>
        /// For audio, video and frame image clips, TrackWidth follows OriginalDuration as duration
        /// × FrameRate ÷ Speed. Example: duration 10 at frame rate 25 and speed 2 gives width 125.
        /// Which subscription is used depends on Speed at the moment ManualInit runs. The dividing
        /// form then reads Speed.Value again on every later duration change. The base
        /// initialization runs last.
        /// </summary>
        public override void ManualInit()
        {
            if (this is AudioItem || this is VideoItem || this is FrameImageItem)
            {
                if (Speed.Value != 0)
                {
                    OriginalDuration.Subscribe(duration =>
                                               {
                                                   TrackWidth.Value = Convert.ToDouble(duration * TrackBasedObject.FrameRate.Value / Speed.Value);
                                               });
                }
                else
                {
                    OriginalDuration.Subscribe(duration =>
                                               {
                                                   TrackWidth.Value = Convert.ToDouble(duration * TrackBasedObject.FrameRate.Value);
                                               });
                }
            }

            base.ManualInit();
        }

        [JsonIgnore] protected Zenvitor.VideoEditor.Infrastructure.MenuItemModel MuteMenuItem { get; set; }

        [JsonIgnore] protected Zenvitor.VideoEditor.Infrastructure.MenuItemModel ToTextMenuItem { get; set; }

        [JsonIgnore]
        protected Zenvitor.VideoEditor.Infrastructure.MenuItemModel VoiceHeightenItem { get; set; }

        [JsonIgnore]
        public Zenvitor.VideoEditor.Infrastructure.MenuItemModel RemoveMotionMenuItem { get; set; }

        [JsonIgnore] public Zenvitor.VideoEditor.Infrastructure.MenuItemModel GreenCurtainMenuItem { get; set; }

        [JsonIgnore]
        public Zenvitor.VideoEditor.Infrastructure.MenuItemModel FadeInoutMenuItem { get; set; }

        [JsonIgnore] public Zenvitor.VideoEditor.Infrastructure.MenuItemModel ExtracAccompanimentMenuItem { get; set; }

        /// <summary>
        /// Null when there is no description or it is not a file description. HasFile then returns
        /// false, because File.Exists treats a null path as not existing.
        /// </summary>
        [JsonIgnore] public string FileName => (DescriptionBase?.Value as DescriptionFileBase)?.Path;

        [JsonIgnore]
        public bool HasFile => File.Exists((DescriptionBase?.Value as DescriptionFileBase)?.Path);

        /// <summary>
        /// Path of the PCM sample built by RequestGenAudioWaves. It is stored on the file
        /// description, so it is kept with the description itself. The setter does nothing when
        /// there is no file description.
        /// </summary>
        [JsonIgnore]
        public string AudioSample
        {
            get => (DescriptionBase?.Value as DescriptionFileBase)?.AudioSample;
            private set
            {
                if (DescriptionBase?.Value is DescriptionFileBase fileBase)
                    fileBase.AudioSample = value;
            }
        }

        /// <summary>
        /// Source pixel size taken from the file description, or 0×0 when there is none.
        /// Content_Changeds uses it to size the player in the crop, zoom and mosaic states.
        /// </summary>
        [JsonIgnore]
        public Size PixelSize
        {
            get
            {
                if (DescriptionBase?.Value is DescriptionFileBase des)
                    return new Size(des.Width, des.Height);

                return new Size(0, 0);
            }
        }

        [JsonIgnore]
        public bool IsMediaTrackItem { get; set; }
        [JsonConverter(typeof(ReactivePropertyConverter))]
        public ReactiveProperty<decimal> Speed { get; } = new ReactiveProperty<decimal>(1m).AddUndoRedo();

        /// <summary>
        /// Last non-zero Speed value, copied by the Speed subscription. When Speed is set to 0 this
        /// keeps the previous usable value.
        /// </summary>
        [JsonIgnore]
        public decimal SpeedProperty { get; set; }

        /// <summary>
        /// Maps Speed onto a 0–5 slider scale. It finds the highest breakpoint not above Speed and
        /// adds the fraction of the way to the next one, truncated to one decimal. Example with
        /// speedParts[1] = 1 and speedParts[2] = 2: speed 1.57 gives 1 + 0.57, truncated to 1.5.
        /// Speeds above the last breakpoint give 5, and speeds below the first give 0.
        /// </summary>
        [JsonIgnore]
        public decimal SpeedLadder
        {
            get
            {
                if (Speed.Value > speedParts[speedParts.Length - 1])
                    return 5;

                for (int i = speedParts.Length - 2; i >= 0; i--)
                {
                    if (Speed.Value >= speedParts[i])
                    {
                        var total = speedParts[i + 1] - speedParts[i];
                        var fraction = (Speed.Value - speedParts[i]) / total;
                        return Math.Truncate(((decimal)i + fraction) * 10) / 10;
                    }
                }
                return 0;
            }
            // Inverse mapping. It picks the highest whole step i (4 down to 0) that lies below the
            // value, scales the remainder by that step's width, truncates to one decimal and adds
            // speedParts[i]. With the same breakpoints, 1.5 gives 0.5 × 1 + 1 = 1.5. A value of 0
            // or less selects speedParts[0]. Because both directions truncate, reading the ladder
            // back may not return exactly what was set.
            set
            {
                var v = 0.0m;
                int i = 4;
                for (; i >= 0; i--)
                {
                    if (value > i && i < speedParts.Length)
                    {
                        v = (value - i) * (speedParts[i + 1] - speedParts[i]);
                        v = Math.Truncate(v * 10) / 10;
                        break;
                    }
                }

                if (value <= 0)
                {
                    v = new decimal();
                    v += speedParts[0];
                }
                else
                {
                    v += speedParts[i];
                }

                Speed.Value = v;
                // Raised by hand because SpeedLadder has no backing field. The Speed subscription
                // raises it too, so bindings refresh whichever side changed.
                this.RaisePropertyChanged("SpeedLadder");
            }
        }

        /// <summary>
        /// The Front* members describe the clip that this one replaced through accompaniment
        /// extraction: its file, its trim offset and its speed. CopyAudioInfo sets them, and
        /// ExtractAccompaniment2 uses them to swap the original clip back.
        /// </summary>
        public double FrontClipTimeOffset { get; set; }

        [Reactive]
        public string FrontFilePath { get; set; }

        public decimal FrontSpeed { get; set; }

        /// <summary>
        /// Trim offset on the timeline. Setting it rewrites innerClipTime.Start_time as offset ×
        /// Speed × FrameDuration × 1000; for example, offset 50, speed 2 and FrameDuration 40 give
        /// 4,000,000. The conversion uses the current Speed. When Speed later changes, its
        /// subscription derives this offset back from Start_time, so it is Start_time that stays
        /// fixed.
        /// </summary>
        public virtual double ClipTimeOffset
        {
            get => clipTimeOffset;
            set
            {
                clipTimeOffset = value;
                innerClipTime.Start_time = Convert.ToInt64((decimal)clipTimeOffset * Speed.Value * TrackBasedObject.FrameDuration.Value * 1000);
                this.RaisePropertyChanged("ClipTimeOffset");
            }
        }

        [JsonIgnore]
        public Zenvitor.Media.FFMpeg.ConvertTask ConvertTask { get; set; }

        /// <summary>
        /// Source duration derived from the ConvertTask in Content_Changed. It drives TrackWidth
        /// (through ManualInit) and MaxTrackWidth (through InitObservers).
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<decimal> OriginalDuration { get; } = new ReactiveProperty<decimal>();

        /// <summary>
        /// MaxTrackWidth divided by FrameRate, converting the width back into the duration scale.
        /// Example: width 250 at frame rate 25 gives 10.
        /// </summary>
        [JsonIgnore]
        public decimal MaxDuration => Convert.ToDecimal(MaxTrackWidth.Value) / TrackBasedObject.FrameRate.Value;
        /// <summary>
        /// Adds the subscriptions that keep width, speed and clip times consistent. It also caps
        /// the maximum width by the source duration for the duration-driven subtypes, and copies
        /// the track's mute state into each newly assigned AudioInfo.
        /// </summary>
        protected override void InitObservers()
        {
            base.InitObservers();
            // Every width change rewrites Clip_duration as Speed × width × 1000 × FrameDuration,
            // so trimming on the timeline changes the source span. Example: width 50, speed 2 and
            // FrameDuration 40 give 4,000,000.
            TrackWidth.Subscribe(width =>
                                 {
                                     innerClipTime.Clip_duration = Convert.ToInt64(
                                         Speed.Value * (decimal)width * 1000 * TrackBasedObject.FrameDuration.Value);
                                 }
                                );

            // On a non-zero speed change the source span in Clip_duration is kept and the width is
            // recomputed from it. A speed of 0 is ignored entirely, so nothing below divides by
            // zero.
            Speed.Subscribe(speed =>
                            {
                                if (speed != 0)
                                {
                                    SpeedProperty = speed;
                                    this.RaisePropertyChanged("SpeedLadder");
                                    // The new width is Clip_duration ÷ (1000 × FrameDuration ×
                                    // speed), computed and applied inside RunWithOutUndo. Example:
                                    // Clip_duration 4,000,000 with FrameDuration 40 at speed 4
                                    // gives width 25, half of the 50 it had at speed 2.
                                    App.ActionManager.RunWithOutUndo(() =>
                                                                     {
                                                                         var adjustTrackWidth =
                                                                             Convert.ToDouble((decimal)
                                                                                                 this.innerClipTime
                                                                                                     .Clip_duration /
                                                                                              (1000 *
                                                                                               TrackBasedObject
                                                                                                   .FrameDuration
                                                                                                   .Value *
                                                                                               speed));
                                                                         // A frame image clip in Normal state is capped so it
                                                                         // ends at its right-hand neighbour. On each image
                                                                         // track that has a selected item, the first item to
                                                                         // the right of this one is found. If the gap is
                                                                         // smaller than the new width, the width becomes the
                                                                         // gap and Speed is rewritten so Clip_duration
                                                                         // exactly fills it. Example: 4,000,000 with
                                                                         // FrameDuration 40 and a gap of 20 gives speed 5.
                                                                         // The return leaves only that track's lambda.
                                                                         if (this is FrameImageItem &&
                                                                             this.State.Value == EditState.Normal)
                                                                         {
                                                                             Model.Export.OutputMedia.Current.Value.Items.OfType<ImageTrack>()
                                                                                                      .ForEach(track =>
                                                                                                               {
                                                                                                                   if (track.Items.Any(item => item.IsSelected.Value))
                                                                                                                   {
                                                                                                                       TrackItem itemLocation =
                                                                                                                           track.Items.OrderBy(o => o.TrackLeft.Value)
                                                                                                                                .FirstOrDefault(o =>
                                                                                                                               {
                                                                                                                               return o.TrackLeft.Value > this.TrackLeft.Value;
                                                                                                                           });
                                                                                                                       if (itemLocation != null)
                                                                                                                       {
                                                                                                                           var difference =
                                                                                                                               itemLocation.TrackLeft.Value -
                                                                                                                               this.TrackLeft.Value;

                                                                                                                           if (difference <
                                                                                                                               adjustTrackWidth)
                                                                                                                           {
                                                                                                                               var getOrStartDuration =
                                                                                                                                   this.innerClipTime
                                                                                                                                       .Clip_duration;
                                                                                                                               adjustTrackWidth = difference;
                                                                                                                               // Assigning a different Speed.Value here pushes the
                                                                                                                               // new value through this same subscription
                                                                                                                               // synchronously. The calculation therefore runs
                                                                                                                               // again with the capped speed before this pass
                                                                                                                               // continues.
                                                                                                                               this.Speed.Value = speed =
                                                                                                                                   Convert.ToDecimal(getOrStartDuration /
                                                                                                                                                     adjustTrackWidth) /
                                                                                                                                   (1000 *
                                                                                                                                    TrackBasedObject
                                                                                                                                        .FrameDuration
                                                                                                                                        .Value);
                                                                                                                               return;
                                                                                                                           }
                                                                                                                       }
                                                                                                                   }
                                                                                                               });
                                                                         }
                                                                         this.TrackWidth.Value = adjustTrackWidth;
                                                                     });
                                    // Recomputed after the width update from whatever Speed and
                                    // TrackWidth now hold, including a speed that was just capped.
                                    innerClipTime.Clip_duration = Convert.ToInt64(
                                        this.Speed.Value * (decimal)this.TrackWidth.Value * 1000 *
                                        TrackBasedObject.FrameDuration.Value);
                                    // Converts Start_time back into a timeline offset at the new
                                    // speed. The ClipTimeOffset setter then writes Start_time
                                    // again, so the source start point stays put while the
                                    // timeline offset changes. Example: Start_time 4,000,000 with
                                    // FrameDuration 40 gives 50 at speed 2 and 25 at speed 4.
                                    this.ClipTimeOffset = Convert.ToDouble(this.innerClipTime.Start_time /
                                                                           (1000 * TrackBasedObject.FrameDuration.Value * speed));
                                }
                            });

            // Limits how wide the clip can be dragged: MaxTrackWidth = OriginalDuration ×
            // FrameRate ÷ Speed, refreshed whenever either the duration or the speed emits.
            // Example: duration 8, frame rate 25 and speed 2 give 100.
            if (this is AudioItem || this is VideoItem || this is FrameImageItem || this is VideoTextItem)
            {
                OriginalDuration
                    .CombineLatest(Speed, (duration, speed) => new { duration, speed })
                    .Subscribe(p =>
                               {
                                   // For VideoTextItem the cap applies only when its original
                                   // description file is a video. The other subtypes update it
                                   // only when the duration is positive and the speed non-zero.
                                   if (this is VideoTextItem)
                                   {
                                       if (((this as VideoTextItem).OriginalDescriptionFile as DescriptionFile).MediaType ==
                                           MediaType.Video)
                                       {
                                           this.MaxTrackWidth.Value = Convert.ToDouble(
                                               OriginalDuration.Value * TrackBasedObject.FrameRate.Value / Speed.Value);
                                       }
                                   }
                                   else
                                   {
                                       if (p.duration > 0 && Speed.Value != 0)
                                           this.MaxTrackWidth.Value = Convert.ToDouble(OriginalDuration.Value * TrackBasedObject.FrameRate.Value / Speed.Value);
                                   }
                               });
            }

            // Each time a new non-null AudioInfo is assigned, it takes the mute state of the track
            // holding this item, when there is one. A disposable that disposes that AudioInfo
            // together with a new CancellationTokenSource is then passed to DisposeWhenChanged
            // with the item's Canceller token.
            this.WhenAnyValue(item => item.AudioInfo)
                .Where(info => info != null)
                .Select(info => new { info, cts = new CancellationTokenSource() })
                .Do(args =>
                    {
                        var track = this.GetTrack();
                        if (track != null)
                        {
                            args.info.IsMuted = track.IsMuted;
                        }
                    })
                .Select(args => Disposable.Create(() =>
                {
                    args.info.Dispose();
                    args.cts.Dispose();
                }))
                .DisposeWhenChanged(Canceller.Token);
        }

        /// <summary>
        /// Subtitle track and first subtitle item produced by the latest to-text run. Both are
        /// cleared at the start of each run, then used after the dialog to select, locate and open
        /// the first new subtitle.
        /// </summary>
        [JsonIgnore]
        public ITrack LocateTextTrack { get; set; }

        [JsonIgnore]
        public TrackItem LocateTextTrackItem { get; set; }

        /// <summary>
        /// Static, so it holds the subtitle items of the most recent successful recognition from
        /// any clip. It is replaced with a new list each time recognition results arrive.
        /// </summary>
        [JsonIgnore]
        public static List<TrackItem> ToTextItems { get; set; }

        [JsonIgnore]
        public ReactiveList<int> AudioEffectTypes { get; set; }

        /// <summary>
        /// Changes after the first value reach OnTaskChanged through the merged subscription in the
        /// constructor. CopyAudioInfo copies its value to a replacement clip.
        /// </summary>
        [Reactive]
        public ReactiveProperty<int> CurrentAudioEffectType { get; set; }

        [JsonIgnore]
        public string ConvertPath { get; set; }

        private static log4net.ILog AnotarLogger = log4net.LogManager.GetLogger("Zenvitor.VideoEditor.Model.Track.MediaItem");

        // Prefix of this clip's log lines: the clip type and its file.
        private string LogDataCommon => $"{GetType().Name} {FileName}: ";


        /// <summary>
        /// Restores the audio settings and sets Speed back to 1. The Speed subscription then
        /// recomputes width and offset for normal speed.
        /// </summary>
        protected override void Reset()
        {
            base.Reset();
            this.AudioInfo?.Reset();
            this.Speed.Value = 1;
        }

        [ObservableAsProperty]
        public bool HasMotion { get; }

        [JsonIgnore]
        public Reactive.Bindings.ReactiveCommand MenuToTextCommand { get; private set; }

        [JsonIgnore]
        public Reactive.Bindings.ReactiveCommand MenuExtractAccompanimentCommand { get; private set; }

        /// <summary>
        /// Applies only to IMotion clips. The motion becomes the first entry of ImageItem.Motions,
        /// which is null when that list is empty, and the preview is rebuilt through an InitSource
        /// message with no parameter.
        /// </summary>
        private void RemoveMotionCommandImpl()
        {
            if (this is IMotion)
            {
                (this as  IMotion).Motion.Value = ImageItem.Motions.FirstOrDefault();
                MessageBus.Current.SendMessage((InitSourceParam)null, "InitSource");
            }
        }

        /// <summary>
        /// Toggling IsMuted fires the constructor's WhenAnyValue subscription, and OnNext then
        /// sends the preview refresh.
        /// </summary>
        private void MuteCommandImpl()
        {
            AudioInfo.IsMuted = !AudioInfo.IsMuted;
        }

        /// <summary>
        /// Fire-and-forget wrapper for callers that cannot await. Being async void, any exception
        /// from ToTextAsync is raised on the synchronization context instead of being returned to
        /// the caller.
        /// </summary>
        public async void ToText()
        {
            await ToTextAsync();
        }

        /// <summary>
        /// Copies audio and timing settings from source onto this item; it is used when a
        /// replacement AudioItem takes the source's place. AudioInfo is rebuilt from source's
        /// serialized JSON and cast back, rather than assigned by reference.
        /// </summary>
        public void CopyAudioInfo(MediaItem source)
        {
            this.AudioInfo = (AudioInfo)JsonExtension.JsonFromString<object>(source.AudioInfo.JsonToString());

            // When neither item is a replacement yet, the source's file, offset and speed are
            // remembered as the front clip. This is what lets ExtractAccompaniment2 restore the
            // source later.
            if (this.FrontFilePath == "" && source.FrontFilePath == "")
            {
                this.FrontFilePath = (source.DescriptionBase.Value as DescriptionFileBase).FileInfo.FullName;
                this.FrontClipTimeOffset = source.ClipTimeOffset;
                this.FrontSpeed = source.Speed.Value;
            }

            // When source is itself a replacement, its own offset and speed are combined with
            // those stored for its front clip. Example: source speed 1.5 with front speed 2 gives
            // speed 3, and offsets 10 and 40 give 50.
            if (source.FrontFilePath != "")
            {
                this.ClipTimeOffset = source.ClipTimeOffset + source.FrontClipTimeOffset;
                this.Speed.Value = source.Speed.Value * source.FrontSpeed;
            }
            this.CurrentAudioEffectType.Value = source.CurrentAudioEffectType.Value;
            // Width and position are copied after Speed because the Speed subscription recomputes
            // the width. Copying them last leaves this item at the source's size and place.
            this.TrackWidth.Value = source.TrackWidth.Value;
            this.TrackLeft.Value = source.TrackLeft.Value;

            this.IsVoiceHeighten = source.IsVoiceHeighten;
        }

        /// <summary>
        /// Shown instead of voice enhance when the passport is not activated. Only an OK result
        /// opens the VIP page, passing a key that names this entry point.
        /// </summary>
        public async void VoiceHeightenVipLimit()
        {
            var container = new DialogContainer(
                                                new TextBlock
                                                {
                                                    Width = 560,
                                                    TextWrapping = TextWrapping.Wrap,
                                                    TextAlignment = TextAlignment.Center,
                                                    Text = LanguageManager.Instance["voice_heighten_note"],
                                                    HorizontalAlignment = HorizontalAlignment.Center,
                                                    VerticalAlignment = VerticalAlignment.Center
                                                },
                                                LanguageManager.Instance["popupTips"],
                                                "Pop/pop-attribute",
                                                LanguageManager.Instance["buy_1"]
                                               ) { DialogButton = DialogButton.OKCancel, Width = 682, Height = 268 };
            var result = await DialogHostHelper.Show(container);
            if (result.ToString() == "OK")
            {
                ViewModelLocator.Instance.Passport.OpenVip("voiceGetVip");
            }
        }

        /// <summary>
        /// Toggles the flag and records a usage event naming where it came from (audio or video
        /// right-click; other subtypes record nothing). It then asks the preview to rebuild:
        /// EditOnTrack while the clip is being edited, InitSource otherwise.
        /// </summary>
        public void VoiceHeighten()
        {
            IsVoiceHeighten = !IsVoiceHeighten;
            if (this is AudioItem)
            {
                BehaviorHelper.FunctionUsing.SetData("voice_heighten", "musicRightClick");
            }
            else if (this is VideoItem)
            {
                BehaviorHelper.FunctionUsing.SetData("voice_heighten", "videoRightClick");
            }
            if (State.Value != EditState.Normal)
            {
                MessageBus.Current.SendMessage(new InitSourceParam($"{GetType().Name} VoiceHeighten"), "EditOnTrack");
            }
            else
            {
                MessageBus.Current.SendMessage(new InitSourceParam($"{GetType().Name} VoiceHeighten"), "InitSource");
            }
        }

        /// <summary>
        /// Sends only the refresh message that VoiceHeighten ends with, without toggling the flag
        /// or recording usage.
        /// </summary>
        public void VoiceHeighten1()
        {
            if (State.Value != EditState.Normal)
            {
                MessageBus.Current.SendMessage(new InitSourceParam($"{GetType().Name} VoiceHeighten1"), "EditOnTrack");
            }
            else
            {
                MessageBus.Current.SendMessage(new InitSourceParam($"{GetType().Name} VoiceHeighten1"), "InitSource");
            }
        }


        /// <summary>
        /// Toggles accompaniment extraction. If this item already replaced another (FrontFilePath
        /// set), the front file is reloaded as a new AudioItem and swapped in, undoing the
        /// extraction. Otherwise the clip's audio is rendered and sent to the separation service.
        /// The result is downloaded to a cached MP3, and SetConvertAccompaniment swaps that file
        /// in.
        /// </summary>
        public async Task<bool> ExtractAccompaniment2()
        {
            bool convertResult = false;
            if (FrontFilePath != "")
            {
                // A missing front file leaves the track unchanged and returns false.
                if (!File.Exists(FrontFilePath))
                {
                    return convertResult;
                }

                var des = new DescriptionFile(new Zenvitor.Media.FFMpeg.ConvertTask(FrontFilePath));
                var getTheLatestAudio =
                    TrackItem.CreateTrackItem(TrackType.Audio, des as DescriptionBase) as AudioItem;
                // With this item as the source, CopyAudioInfo combines offsets and speeds with the
                // stored front values. The restored clip gets the front clip's offset and speed
                // plus any changes made since, and it keeps an empty FrontFilePath.
                getTheLatestAudio.CopyAudioInfo(this);
                var audioTrack =
                    Model.Export.OutputMedia.Current.Value.Items.OfType<AudioTrack>()
                         .FirstOrDefault(track => track.Items.Any(item => (TrackItem)item == this));
                // The swap happens on the audio track that contains this item: this item is
                // deleted first, then the new one is added.
                audioTrack.Delete(new List<TrackItem> { this });
                audioTrack.AddRange(new List<TrackItem> { getTheLatestAudio });

                return true;
            }

            // The menu entry is unchecked and the click recorded before any limit checks run.
            ExtracAccompanimentMenuItem.IsChecked = false;
            BehaviorHelper.FunctionUsing.SetData("extract_accompaniment_click", "1");

            // Clips wider than 600 × FrameRate frames are rejected with a message whose {0}
            // placeholder is filled with 10, the same limit expressed in minutes.
            if (TrackWidth.Value > 600 * (double)TrackBasedObject.FrameRate.Value)
            {
                var container = new DialogContainer(
                                                    new TextBlock
                                                    {
                                                        Width = 560,
                                                        TextWrapping = TextWrapping.Wrap,
                                                        TextAlignment = TextAlignment.Center,
                                                        Text = LanguageManager.Instance["duration_out2"].Replace("{0}", "10"),
                                                        HorizontalAlignment = HorizontalAlignment.Center,
                                                        VerticalAlignment = VerticalAlignment.Center
                                                    },
                                            LanguageManager.Instance["extract_accompaniment"],
                                            "Pop/pop-attribute"
                                           ) { DialogButton = DialogButton.OK, Width = 682, Height = 268 };
                await DialogHostHelper.Show(container);
                return convertResult;
            }

            // A duration of zero or less aborts before any file or network work.
            var allowedSeconds = Convert.ToDouble(Duration.Value);
            if (allowedSeconds <= 0)
            {
                return convertResult;
            }
            var src = (DescriptionBase.Value as DescriptionFileBase).FileInfo.FullName;
            // The cache name combines the source file name, the trim offset and the width, so the
            // same cut reuses an earlier result. Example: clip.mp4 with offset 12 and width 250
            // becomes clip_12_250.mp3 in App.ExtractAudioPath.
            var fileName = $"{Path.GetFileNameWithoutExtension(src)}_{ClipTimeOffset}_{TrackWidth.Value}";
            var dest = Path.Combine(App.ExtractAudioPath, fileName + ".mp3");

            // A cached result skips the service entirely and is swapped in right away.
            if (File.Exists(dest))
            {
                SetConvertAccompaniment(dest);
                return true;
            }
            var extractAccompaniment = SpeechTextService.CreateExtractAccompanimentService();
            // This token is cancelled only by the dialog's cancel handler, and it ends the wait on
            // the result download.
            var tokenSource = new CancellationTokenSource();
            soundToTextConvert.FileName = LanguageManager.Instance["is-converting"];
            soundToTextConvert.IsCancel = false;
            soundToTextConvert.IsShowPersent = true;
            // The dialog's opened handler does all the work and its closing handler acts as
            // cancel. Once this await returns, SetConvertAccompaniment swaps in dest, but only if
            // the download created the file.
            await DialogHostHelper.Show(new DialogContainer
            (
                soundToTextConvert,
                LanguageManager.Instance["extract_accompaniment"],
                "Pop/converting"
            ) { DialogButton = DialogButton.Cancel },
                                        async (sender, args) =>
                                        {
                                            soundToTextConvert.Progress = 0;
                                            PlayerService.SetPlaying(PlayerService.MainPlayer);
                                            // ffmpeg runs on a worker thread because OutputAudio
                                            // blocks until the process exits. Its path is checked
                                            // for existence because OutputAudio returns it even
                                            // when rendering failed.
                                            var extractAudioPath =
                                                await Task.Factory.StartNew(() => OutputAudio(allowedSeconds));
                                            soundToTextConvert.Progress = 0.1;
                                            if (!string.IsNullOrEmpty(extractAudioPath) &&
                                                File.Exists(extractAudioPath))
                                            {

                                                // Completion can arrive after a cancel, so IsCancel
                                                // is checked first. The rest runs on the UI thread
                                                // through SafeInvoke because it updates the shared
                                                // progress model and closes the dialog.
                                                extractAccompaniment.CompletedCallback = async (extractAccompanimentSender, extractAccompanimentArgs) =>
                                                {
                                                    if (soundToTextConvert.IsCancel)
                                                    {
                                                        return;
                                                    }
                                              
                                                    var msg = extractAccompanimentArgs.Message;
                                                    ResultStatue statue = extractAccompanimentArgs.ResultStatue;
                                                    List<Zenvitor.CommUtilities.Services.Media.AudioInfo> result = extractAccompanimentArgs.ResultDetiels;
                                                    AnotarLogger.Info($"{LogDataCommon}{msg}");
                                                    await Application.Current.SafeInvoke(my_extracaudio);
                                                    async Task my_extracaudio()
                                                    {
                                                        // A network error gets its own message. Any other
                                                        // status, or a success with no results, falls to the
                                                        // generic conversion failure.
                                                        if (statue == ResultStatue.InternetError)
                                                        {
                                                            MediaItem.soundToTextConvert.ConvertFailed = true;
                                                            MediaItem.soundToTextConvert.FiledReason = LanguageManager.Instance["network_error"];
                                                            return;
                                                        }
                                                        if (statue == ResultStatue.Success && result.Count > 0)
                                                        {
                                                            // Prefers the result whose file name contains
                                                            // "accompaniment", and falls back to the last
                                                            // result.
                                                            var item = result.FirstOrDefault(o => o.filename.Contains("accompaniment"));
                                                            if (item == null)
                                                            {
                                                                item = result.LastOrDefault();
                                                            }
                                                            var urlPath = item.file;
                                                            // The HTTP download signals completion through a
                                                            // callback, so this event turns it into something
                                                            // that can be waited on. An exception while starting
                                                            // the download also sets it, so the wait cannot hang
                                                            // on a failed start.
                                                            ManualResetEventSlim eventFinish = new ManualResetEventSlim();
                                                            var time = DateTime.Now;
                                                            try
                                                            {
                                                                ProgressChangedDelegate progressChanged = (sender2, args2) =>
                                                                 {                                                                    
                                                                 };

                                                                CompletedDelegate completed = (sender2, args2) =>
                                                                 {
                                                                     eventFinish?.Set();
                                                                 };

                                                                new Zenvitor.CommUtilities.EasyHttp().DownloadFileAsync(urlPath, progressChanged, completed,
                                                                                                 cacheToDisk: true, destFilePath: dest);
                                                            }
                                                            catch
                                                            {
                                                                eventFinish?.Set();
                                                            }

                                                            // The wait runs on a pool thread so the UI thread
                                                            // stays free, and cancelling tokenSource ends it
                                                            // early.
                                                            await Task.Run(() => eventFinish.Wait(tokenSource.Token));
                                                            eventFinish.Dispose();
                                                            eventFinish = null;

                                                            if (soundToTextConvert.IsCancel)
                                                            {
                                                                return;
                                                            }
                                                            // The bar is filled and the session closed only when
                                                            // the run was not cancelled during the download.
                                                            soundToTextConvert.Progress = soundToTextConvert.Total;                                                          
                                                            if (!args.Session.IsEnded)
                                                                args.Session.Close(true);
                                                        }
                                                        else
                                                        {
                                                            soundToTextConvert.ConvertFailed = true;
                                                            soundToTextConvert.FiledReason = LanguageManager.Instance["convert_failed"];
                                                        }
                                                    }
                                                };
                                                // Service progress of 0–100 maps directly onto 0–1
                                                // of the bar, replacing the 0.1 set after rendering
                                                // instead of adding to it.
                                                extractAccompaniment.ProgressCallback = (service, progress) =>
                                                {
                                                    Application.Current.SafeInvoke(SetProgress);
                                                    void SetProgress()
                                                    {
                                                        var p = progress / (double)100;
                                                        soundToTextConvert.Progress = p;
                                                    }
                                                };

                                                try
                                                {
                                                    var extractAudioArgs = new ExtractAccompanimentRequestArgs(extractAudioPath);
                                                    await extractAccompaniment.DoConvertAsync(extractAudioArgs,
                                                                                              ViewModelLocator.Instance.Passport
                                                                                                 .ApiToken);
                                                }
                                                catch (Exception ex)
                                                {
                                                    var log = ex.ToString();
                                                    AnotarLogger.Error($"{LogDataCommon}{log}");
                                                    soundToTextConvert.ConvertFailed = true;
                                                    soundToTextConvert.FiledReason =
                                                        LanguageManager.Instance["convert_failed"];
                                                }

                                            }
                                            else
                                            {
                                                soundToTextConvert.ConvertFailed = true;
                                                soundToTextConvert.FiledReason = LanguageManager.Instance["convert_failed"];
                                            }
                                        },
                                        (sender, args) =>
                                        {
                                            // Cancel handler: flags the shared model, detaches
                                            // both callbacks so late service events are ignored,
                                            // and cancels the download wait.
                                            soundToTextConvert.IsCancel = true;
                                            extractAccompaniment.CompletedCallback = null;
                                            extractAccompaniment.ProgressCallback = null;
                                            tokenSource.Cancel();
                                        });
            SetConvertAccompaniment(dest);

            return convertResult;
        }

        /// <summary>
        /// Swaps in the file at dest as a new AudioItem on the audio track that holds this item.
        /// CopyAudioInfo records this item as the front clip, which is how a later
        /// ExtractAccompaniment2 knows to restore it. Nothing happens when dest does not exist.
        /// </summary>
        public void SetConvertAccompaniment(string dest)
        {
            if (File.Exists(dest))
            {
                var des = new DescriptionFile(new Zenvitor.Media.FFMpeg.ConvertTask(dest));
                var getTheLatestAudio =
                    TrackItem.CreateTrackItem(TrackType.Audio, des as DescriptionBase) as AudioItem;
                getTheLatestAudio.CopyAudioInfo(this);
                var audioTrack =
                    Model.Export.OutputMedia.Current.Value.Items.OfType<AudioTrack>()
                         .FirstOrDefault(track => track.Items.Any(item => (TrackItem)item == this));
                audioTrack.Delete(new List<TrackItem> { this });
                audioTrack.AddRange(new List<TrackItem> { getTheLatestAudio });
            }
        }

        /// <summary>
        /// Speech-to-subtitle flow. It checks limits and language, renders the clip's audio with
        /// OutputAudio and sends it to the recognition service. The returned sentences are split
        /// into subtitle-sized pieces, and one subtitle item per piece is added at the matching
        /// timeline position. Finally the first new subtitle is selected and opened for editing.
        /// </summary>
        public virtual async Task<bool> ToTextAsync()
        {
            bool convertResult = false;
            var tokenSource = new CancellationTokenSource();
            // Nothing happens for clips without audio or with the volume at zero.
            if (HasAudio.Value && AudioInfo.Volume.Value > 0)
            {
                // Widths above 3600 × FrameRate frames show the duration message and stop.
                if (TrackWidth.Value > 3600 * (double)TrackBasedObject.FrameRate.Value)
                {
                    var container = new DialogContainer(
                                                        new TextBlock
                                                        {
                                                            Width = 560,
                                                            TextWrapping = TextWrapping.Wrap,
                                                            TextAlignment = TextAlignment.Center,
                                                            Text = LanguageManager.Instance["duration_out"],
                                                            HorizontalAlignment = HorizontalAlignment.Center,
                                                            VerticalAlignment = VerticalAlignment.Center
                                                        },
                                            LanguageManager.Instance["audio_to_text"],
                                            "Pop/pop-attribute"
                                           ) { DialogButton = DialogButton.OK, Width = 682, Height = 268 };
                    await DialogHostHelper.Show(container);
                    return convertResult;
                }

                // When App.IsDrateVan is set, DrateVanConvertlimit must pass and the whole
                // Duration is used. Otherwise AudioTextConvertlimit decides the allowed seconds,
                // and 0 or less aborts.
                if (App.IsDrateVan)
                {
                    var drateVanConvertlimit = await GlobalVariable.DrateVanConvertlimit();
                    if (!drateVanConvertlimit)
                    {
                        return convertResult;
                    }
                }

                var allowedSeconds = 0d;
                if (App.IsDrateVan)
                {
                    allowedSeconds =Convert.ToDouble(Duration.Value);
                }
                else
                {
                    allowedSeconds = await GlobalVariable.AudioTextConvertlimit(Convert.ToDouble(Duration.Value));
                }
               
                if (allowedSeconds <= 0)
                {
                    return convertResult;
                }
                // The target language comes from settings. On first use a language dialog is
                // shown, preselected from the UI language. Only an OK result continues, and it
                // saves both the choice and the first-use flag, so the dialog is not shown again.
                var language = ConfigFiles.AudioConvertToLanguage;
                if (ConfigFiles.IsFirstConvertAudioToText)
                {
                    var selectedLanguage =
                        LanguageToLangcodeHelper.LanguageToLancodeForAudioTextConvert(
                                                                                      LanguageManager.Instance?.Current
                                                                                                     ?.LongName);
                    var audioConvertToLanguage = new AudioLanguage(selectedLanguage);
                    audioConvertToLanguage.Select(language);
                    var container = new DialogContainer(
                                                        audioConvertToLanguage,
                                                        LanguageManager.Instance["audio_to_text"],
                                                        "Pop/pop-attribute"
                                                       ) { DialogButton = DialogButton.OK, Width = 683, Height = 268 };
                    var rsesult = await DialogHostHelper.Show(container);
                    language = audioConvertToLanguage.AudioConvertToLanguage.LanguageName;
                    if (rsesult.ToString() != "OK")
                        return convertResult;
                    ConfigFiles.AudioConvertToLanguage = language;
                    Setting.Instance.Save();
                    ConfigFiles.IsFirstConvertAudioToText = false;
                    ConfigFiles.Save();
                }

                // Resets the shared progress model and the locate targets left over from any
                // earlier run.
                soundToTextConvert.FileName = LanguageManager.Instance["is-converting"];
                soundToTextConvert.IsCancel = false;
                soundToTextConvert.IsShowPersent = true;
                LocateTextTrack = null;
                LocateTextTrackItem = null;

                var recognitionConvert = SpeechTextService.CreateSpeechRecognitionService();
                List<SentenfceInfo> sentenfceInfos = null;
                // Set once the service's completion callback runs or the request throws. The
                // cancel handler reports a cancellation as a usage event only while this is still
                // false.
                var isCompleted = false;
                await DialogHostHelper.Show(new DialogContainer(
                                                                soundToTextConvert,
                                                                LanguageManager.Instance["audio_to_text"],
                                                                "Pop/converting"
                                                               ) { DialogButton = DialogButton.Cancel },
                                            async (sender, args) =>
                                            {
                                                soundToTextConvert.ConvertFailed = false;
                                                soundToTextConvert.Progress = 0;
                                                PlayerService.SetPlaying(PlayerService.MainPlayer);
                                                // Rendering happens on a worker thread. A cancel
                                                // during rendering is honoured by the IsCancel test
                                                // just below, which skips the service call.
                                                var extractAudioPath =
                                                    await Task.Factory.StartNew(() => OutputAudio(allowedSeconds));
                                                soundToTextConvert.Progress = 0.1;
                                                if (!string.IsNullOrEmpty(extractAudioPath) &&
                                                    File.Exists(extractAudioPath) && !soundToTextConvert.IsCancel)
                                                {
                                                    // Completion handler: logs the raw result and
                                                    // message, then turns the result into subtitle items
                                                    // on the UI thread.
                                                    recognitionConvert.CompletedCallback = async (speechResult, speechRecognitionArgs) =>
                                                    {
                                                        isCompleted = true;
                                                        var log = speechRecognitionArgs.Message;
                                                        var resultStatue = speechRecognitionArgs.ResultStatue;
                                                        var recognitionResult = speechRecognitionArgs.ResultDetiels;
                                                        string resutlInfos = recognitionResult.JsonToString();
                                                        AnotarLogger.Info($"{LogDataCommon}{resutlInfos}");
                                                        AnotarLogger.Info($"{LogDataCommon}{log}");

                                                        await Application.Current.SafeInvoke(Detailprocessing);
                                                        async Task Detailprocessing()
                                                        {
                                                            // Progress jumps to 0.8 here, and the remaining 0.2
                                                            // is spread over the sentences below.
                                                            soundToTextConvert.Progress = 0.8;
                                                            if (resultStatue == ResultStatue.InternetError)
                                                            {
                                                                soundToTextConvert.ConvertFailed = true;
                                                                soundToTextConvert.FiledReason = LanguageManager.Instance["network_error"];
                                                                return;
                                                            }
                                                            if (resultStatue == ResultStatue.Success)
                                                            {
                                                                BehaviorHelper.TextAudioConvert.SetData("TimeSpeechText", allowedSeconds.ToString());
                                                                var taskInfo = recognitionResult;
                                                                // AddConverterTextItem splits the details into
                                                                // sentences. When it returns null (no details), no
                                                                // items are created and the dialog stays open at
                                                                // 0.8.
                                                                sentenfceInfos = AddConverterTextItem(taskInfo, language);

                                                                ToTextItems = new List<TrackItem>();
                                                                if (sentenfceInfos != null)
                                                                {
                                                                    var subtitleSource =
                                                                        SubtitleSource.Instance.GetCurrentDescriptionStyle() as DescriptionText;
                                                                    var subtitleTrack =
                                                                        Model.Export.OutputMedia.Current.Value?.Items.OfType<SubtitleTrack>().FirstOrDefault();
                                                                    AnotarLogger.Info($"{LogDataCommon}Begin DescriptionText Convert");
                                                                    // Each sentence adds 0.2 ÷ count, capped at 0.99, so
                                                                    // the bar reaches full only after the loop. Example:
                                                                    // 40 sentences give steps of 0.005.
                                                                    var progressStep = 0.2 / sentenfceInfos.Count;
                                                                    foreach (var sentenfaceInfo in sentenfceInfos)
                                                                    {
                                                                        if (soundToTextConvert.IsCancel)
                                                                        {
                                                                            break;
                                                                        }

                                                                        if (string.IsNullOrWhiteSpace(sentenfaceInfo.Text))
                                                                        {
                                                                            continue;
                                                                        }
                                                                        // A fresh text model in the current subtitle style
                                                                        // is built on a worker thread for every sentence, so
                                                                        // each subtitle gets its own segments.
                                                                        var descriptionTextModel =
                                                                            await Task.Factory.StartNew(() =>
                                                                            {
                                                                                return subtitleSource.GetDescriptionTextModel();
                                                                            });
                                                                        var textItemType =
                                                                            new DescriptionText(descriptionTextModel);
                                                                        // Sentence times are in milliseconds, so dividing by
                                                                        // 1000 gives the description's duration in seconds.
                                                                        // Example: 2,000 to 3,500 gives 1.5.
                                                                        textItemType.Duration =
                                                                            (sentenfaceInfo.EndTime -
                                                                             sentenfaceInfo.BeginTime) / 1000;
                                                                        SegmentImage segmentImage = null;
                                                                        int textIndex = 0;
                                                                        // Each text segment takes the sentence text, centred
                                                                        // alignment, and the alignment point of the style
                                                                        // source's text segment at the same text-only index.
                                                                        // An image segment seen earlier in the list is
                                                                        // repositioned around the text's rendered size.
                                                                        for (int i = 0; i < textItemType.Items.Count; i++)
                                                                        {
                                                                            if (textItemType.Items[i] is SegmentText)
                                                                            {
                                                                                var pointPosition =
                                                                                    subtitleSource.Items
                                                                                                  .OfType<SegmentText>()
                                                                                                  .ToList()[textIndex++]
                                                                                                  .AlignmentPoint;
                                                                                var segmentText =
                                                                                    (textItemType.Items[i] as SegmentText);
                                                                                segmentText.TrackType = TrackType.Subtitle;
                                                                                segmentText.Text.Value =
                                                                                    sentenfaceInfo.Text;
                                                                                segmentText.Alignment.Value =
                                                                                    HorizontalAlignment.Center;
                                                                                if (segmentImage != null)
                                                                                {
                                                                                    segmentImage.AdjustLocation(
                                                                                                                segmentText
                                                                                                                    .RenderSize());
                                                                                }

                                                                                segmentText.CopyMoving(pointPosition);
                                                                            }
                                                                            else if (textItemType.Items[i] is SegmentImage)
                                                                            {
                                                                                segmentImage =
                                                                                    (textItemType.Items[i] as SegmentImage);
                                                                            }
                                                                        }

                                                                        SubtitleItem textItem = null;
                                                                        // Width and left are frame counts, truncated. Width
                                                                        // is (End - Begin) × FrameRate ÷ 1000, and left is
                                                                        // this clip's left plus Begin × FrameRate ÷ 1000.
                                                                        // Example: Begin 2,000, End 3,500, frame rate 25 and
                                                                        // clip left 100 give width 37 and left 150.
                                                                        App.ActionManager.RunWithOutUndo(() =>
                                                                        {
                                                                            textItem = TrackItem.CreateTrackItem(TrackType.Subtitle, textItemType as DescriptionBase) as SubtitleItem;

                                                                            textItem.TrackWidth.Value =
                                                                                Math.Truncate((sentenfaceInfo.EndTime -
                                                                                               sentenfaceInfo.BeginTime) *
                                                                                              (double)TrackBasedObject.FrameRate
                                                                                                                      .Value /
                                                                                              1000);
                                                                            textItem.TrackLeft.Value =
                                                                                Math.Truncate(this.TrackLeft.Value +
                                                                                              sentenfaceInfo.BeginTime *
                                                                                              (double)TrackBasedObject.FrameRate
                                                                                                                      .Value /
                                                                                              1000);
                                                                            textItem.Render();
                                                                            // The first created item becomes the locate target,
                                                                            // and InitSource notifications are switched off
                                                                            // while the rest are added. The step after the
                                                                            // dialog switches them back on.
                                                                            if (this.LocateTextTrackItem == null)
                                                                            {
                                                                                this.LocateTextTrackItem = textItem;
                                                                                ViewModelLocator.Instance.AreaOperating.IsNotifyInitSource = false;
                                                                            }

                                                                            ToTextItems.Add(textItem);
                                                                        });

                                                                        // Added at the same truncated left position that was
                                                                        // computed for the item above.
                                                                        subtitleTrack.AddItemToTrack(textItem, false,
                                                                                                     Math.Truncate(this
                                                                                                                       .TrackLeft
                                                                                                                       .Value +
                                                                                                                   sentenfaceInfo
                                                                                                                       .BeginTime *
                                                                                                                   (double)TrackBasedObject
                                                                                                                       .FrameRate
                                                                                                                       .Value /
                                                                                                                   1000),
                                                                                                     0, false);

                                                                        // Awaiting a 100 ms pause on a worker thread hands
                                                                        // control back to the UI between items while many
                                                                        // subtitles are added.
                                                                        await Task.Factory.StartNew(() =>
                                                                        {
                                                                            Thread.Sleep(100);
                                                                        });
                                                                        soundToTextConvert.Progress = soundToTextConvert.Progress < 0.99 ? (soundToTextConvert.Progress + progressStep) : 0.99;
                                                                    }
                                                                    AnotarLogger.Info($"{LogDataCommon}End DescriptionText Convert");
                                                                    // Marks the subtitle state as produced by to-text,
                                                                    // fills the bar and closes the session if it is
                                                                    // still open.
                                                                    AssCommon.SubtitleState = SubtitleEdit.SubtitleState.ToText;
                                                                    soundToTextConvert.Progress = soundToTextConvert.Total;
                                                                    if (!args.Session.IsEnded)
                                                                        args.Session.Close(true);
                                                                }
                                                                else
                                                                {
                                                                    soundToTextConvert.ConvertFailed = true;
                                                                    soundToTextConvert.FiledReason = LanguageManager.Instance["convert_failed"];
                                                                }
                                                            }
                                                            else
                                                            {
                                                                soundToTextConvert.ConvertFailed = true;
                                                                soundToTextConvert.FiledReason = LanguageManager.Instance["convert_failed"];
                                                            }
                                                        }

                                                    };
                                                    // Unlike the extraction dialog, each report adds
                                                    // progress × 0.7 to the current value, capped at
                                                    // 0.8. Example: from 0.1, a report of 50 gives 0.45;
                                                    // a following report of 60 would give 0.87 and is
                                                    // capped to 0.8.
                                                    recognitionConvert.ProgressCallback = (service, progress) =>
                                                    {
                                                        Application.Current.SafeInvoke(SetProgress);
                                                        void SetProgress()
                                                        {
                                                            var p = progress / (double)100 * 0.7;
                                                            var tempP = soundToTextConvert.Progress + p;
                                                            tempP = tempP > 0.8 ? 0.8 : tempP;
                                                            soundToTextConvert.Progress = tempP;
                                                        }
                                                    };

                                                    try
                                                    {
                                                        // The language "ca" is sent as "tw". "cn" and "en"
                                                        // use the fast subtitle mode; every other language
                                                        // uses the multi-language mode.
                                                        var type = language == "ca" ? "tw" : language;
                                                        var typeQuery = SpeechRecognitionRequestArgs.TypeEnum.SubtitleMoreLanguage;
                                                        if (type == "cn" || type == "en")
                                                        {
                                                            typeQuery = SpeechRecognitionRequestArgs.TypeEnum
                                                                                                    .SubtitleFast;
                                                        }

                                                        SpeechRecognitionRequestArgs speechRecognitionArgs = new
                                                            SpeechRecognitionRequestArgs(extractAudioPath, type)
                                                        { Type = typeQuery };
                                                        await recognitionConvert.DoConvertAsync(speechRecognitionArgs,
                                                                                                ViewModelLocator.Instance.Passport
                                                                                                   .ApiToken);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        isCompleted = true;
                                                        var log = ex.ToString();
                                                        AnotarLogger.Error($"{LogDataCommon}{log}");
                                                        soundToTextConvert.ConvertFailed = true;
                                                        soundToTextConvert.FiledReason =
                                                            LanguageManager.Instance["convert_failed"];
                                                    }
                                                }
                                                else
                                                {
                                                    soundToTextConvert.ConvertFailed = true;
                                                    soundToTextConvert.FiledReason = LanguageManager.Instance["convert_failed"];
                                                }
                                            },
                                            (sender, args) =>
                                            {
                                                // A cancel before completion is reported together
                                                // with the progress reached. Then the shared model
                                                // is flagged, the service request cancelled and the
                                                // token cancelled.
                                                if (!isCompleted)
                                                {
                                                    BehaviorHelper.UploadBehavior(new Dictionary<object, object>
                                                    {
                                                        {"CancelType", "AudioToText"},
                                                        {"CancelProgress", soundToTextConvert.Progress}
                                                    });
                                                }
                                                soundToTextConvert.IsCancel = true;
                                                recognitionConvert.Cancel();
                                                tokenSource.Cancel();
                                            });
                // After the dialog, on the UI thread: if subtitles were created, the first one is
                // selected, the preview refreshed at the current position, its track located and
                // the edit panel opened. Its text box is focused 700 ms later. Otherwise only the
                // preview is refreshed.
                Application.Current.SafeInvoke(my_extracaudio);
                void my_extracaudio()
                {
                    if (LocateTextTrackItem != null)
                    {
                        TrackItem.SelectThisCommand.Execute(LocateTextTrackItem).Subscribe();
                        MessageBus.Current.SendMessage(new InitSourceParam("MediaItem convert end", ViewModelLocator.Instance.AreaOperating.PointPosition), "InitSource");
                        MessageBus.Current.SendMessage(new LocateTrackPara(LocateTextTrack, LocateTextTrackItem), "LocateTrack");
                        SubtitleSource.IsRefresh = true;
                        ViewModelLocator.Instance.AreaOperating.EditCommand.Execute(LocateTextTrackItem).Subscribe();

                        Observable.Timer(TimeSpan.FromMilliseconds(700))
                                  .ObserveOnUIDispatcher().Subscribe(p =>
                                                                     {
                                                                         if ((this.LocateTextTrackItem as SubtitleItem).SubtitleTextBox != null)
                                                                         {
                                                                             (this.LocateTextTrackItem as SubtitleItem).SubtitleTextBox.Focus();
                                                                         }
                                                                     });
                        // Re-enables the InitSource notifications that were switched off when the
                        // first subtitle was created.
                        ViewModelLocator.Instance.AreaOperating.IsNotifyInitSource = true;
                    }
                    else
                    {
                        MessageBus.Current.SendMessage(new InitSourceParam("MediaItem convert end", ViewModelLocator.Instance.AreaOperating.PointPosition), "InitSource");
                    }
                }
            }

            return convertResult;
        }

        private async Task<TokenInfo> GetToken()
        {
            return await WebServer.GetTokenServer();
        }

        /// <summary>
        /// Posts an extraction job, then polls its result once a second while the status is 1 and
        /// the dialog is not cancelled. A null poll counts as 1 and keeps polling. Status 2 sets
        /// progress to 0.95 and returns the info; any other final status flags a failure, logs it
        /// and returns null.
        /// </summary>
        private async Task<ExtractAudioTaskInfo> GetExtractAudio(string resourceId, string token, string tokenBucket)
        {
            var postResult = await WebServer.ExtractAudioFormDataServer(resourceId, token, tokenBucket);
            ExtractAudioTaskInfo extractAudioTaskInfo = null;
            if (!string.IsNullOrEmpty(postResult))
            {
                var response = JsonExtension.JsonFromString<Response>(postResult);
                var audioTask = JsonExtension.JsonFromString<TextToAudioTask>(response.Data.ToString());
                if (audioTask == null)
                {
                    return null;
                }

                var convertStatue = 1;
                extractAudioTaskInfo = new ExtractAudioTaskInfo();
                var random = new Random();
                while (convertStatue == 1 && !String.IsNullOrEmpty(audioTask.task_id) && !soundToTextConvert.IsCancel)
                {
                    extractAudioTaskInfo = await WebServer.ExtractAudioGetTaskResultServer(audioTask.task_id);
                    convertStatue = extractAudioTaskInfo == null ? 1 : extractAudioTaskInfo.status;
                    if (soundToTextConvert.Progress < 0.95)
                    {
                        // Random.Next(1, 3) yields 1 or 2, so the bar creeps forward by 1 or 2
                        // percent per poll until it reaches 0.95.
                        var percentStep = random.Next(1, 3);
                        soundToTextConvert.Progress = soundToTextConvert.Progress + percentStep / 100d;
                    }

                    await Task.Factory.StartNew(() => { Thread.Sleep(1000); });
                }

                if (convertStatue == 2)
                {
                    soundToTextConvert.Progress = 0.95;
                    return extractAudioTaskInfo;
                }
                else
                {
                    Console.WriteLine("fail!");
                    soundToTextConvert.ConvertFailed = true;
                    soundToTextConvert.FiledReason = LanguageManager.Instance["convert_failed"];
                    var logInfo = $"ConvertStatue = {convertStatue}";
                    AnotarLogger.Error($"{LogDataCommon}{logInfo}");
                }
            }

            return null;
        }

        /// <summary>
        /// Same polling pattern for speech-to-text. Here a null poll counts as -1 and ends the loop
        /// as a failure, and the simulated progress stops at 0.8.
        /// </summary>
        private async Task<TextToAudioTaskInfo> GetAudioText(string resourceId, string language, long duration,
                                                             bool befree = false)
        {
            var postResult = await WebServer.AudioToTextFormDataServer(resourceId, language, duration, befree);
            if (!string.IsNullOrEmpty(postResult))
            {
                var response = JsonExtension.JsonFromString<Response>(postResult);
                var audioTask = JsonExtension.JsonFromString<TextToAudioTask>(response.Data.ToString());
                if (audioTask == null)
                {
                    return null;
                }

                var convertStatue = 1;
                TextToAudioTaskInfo textToAudioTaskInfo = new TextToAudioTaskInfo();

                var random = new Random();
                while (convertStatue == 1 && !String.IsNullOrEmpty(audioTask.task_id) && !soundToTextConvert.IsCancel)
                {
                    textToAudioTaskInfo = await WebServer.AudioToTextGetTaskResultServer(audioTask.task_id, befree);
                    convertStatue = textToAudioTaskInfo == null ? -1 : textToAudioTaskInfo.status;
                    if (soundToTextConvert.Progress < 0.8)
                    {
                        var percentStep = random.Next(1, 3);
                        soundToTextConvert.Progress = soundToTextConvert.Progress + percentStep / 100d;
                    }

                    await Task.Factory.StartNew(() => { Thread.Sleep(1000); });
                }

                if (convertStatue == 2)
                {
                    soundToTextConvert.Progress = 0.8;
                    return textToAudioTaskInfo;
                }
                else
                {
                    Console.WriteLine("fail!");
                    soundToTextConvert.ConvertFailed = true;
                    soundToTextConvert.FiledReason = LanguageManager.Instance["convert_failed"];
                    var logInfo = $"ConvertStatue = {convertStatue}";
                    AnotarLogger.Error($"{LogDataCommon}{logInfo}");
                }
            }

            return null;
        }

        /// <summary>
        /// Renders this clip's audio to a new MP3 under App.TempDir\Audio by running the bundled
        /// ffmpeg with the arguments from CreateOutputTask, and waits for it to exit. Errors are
        /// logged rather than thrown, and the path is returned either way, so callers must check
        /// that the file exists.
        /// </summary>
        public virtual string OutputAudio(double duration)
        {
            string dest = Path.Combine(App.TempDir, "Audio", FileNameHelper.GenerateFileName("Output") + ".mp3");
            // A failure to create the folder is only logged, and the method goes on to run ffmpeg
            // anyway.
            if (!Directory.Exists(Path.Combine(App.TempDir, "Audio")))
            {
                try
                {
                    Directory.CreateDirectory(Path.Combine(App.TempDir, "Audio"));

                }
                catch (System.Exception e)
                {


                    var log = "CreateDirectory audio error! Tamp dir = " + App.TempDir;
                    AnotarLogger.Error($"{LogDataCommon}{log}");

                }
            }

            string ffMpPath = "";
            try
            {
                var platform = Environment.Is64BitProcess ? "x64" : "x86";
                // ffmpeg.exe is taken from an x64 or x86 folder beside the executable, chosen by
                // the bitness of the current process.
                ffMpPath = Path.Combine(System.Windows.Forms.Application.StartupPath, platform + "\\ffmpeg.exe");
                var arguments = CreateOutputTask(dest, duration).ToUTF8Defult();

                ProcessStartInfo psi = new ProcessStartInfo(ffMpPath, arguments);

                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;

                var p = new Process
                {
                    StartInfo = psi
                };
                p.Start();
                // Blocks until ffmpeg exits, which is why both callers run this on a worker
                // thread.
                p.WaitForExit();
            }
            catch (Exception e)
            {
                var log = $"ffmPath:{ffMpPath}, exception:{e}";
                AnotarLogger.Info($"{LogDataCommon}{log}");
            }
            return dest;
        }

        /// <summary>
        /// Converts each sentence's text in place to Traditional Chinese with StrConv and returns
        /// the same list.
        /// </summary>
        private List<SentenfceInfo> ConvertTextItemToTraditional(List<SentenfceInfo> sentenfceInfos)
        {
            sentenfceInfos.ForEach(sentenfceInfo => sentenfceInfo.Text = Strings.StrConv(sentenfceInfo.Text, VbStrConv.TraditionalChinese));

            return sentenfceInfos;
        }

        /// <summary>
        /// Flattens recognition details into subtitle-sized sentences through SubtitleManage and
        /// points LocateTextTrack at the first subtitle track. Returns null for a null or empty
        /// result.
        /// </summary>
        private List<SentenfceInfo> AddConverterTextItem(List<ResultDetail> taskInfo, string language)
        {
            SubtitleSource.Instance.GetCurrentDescriptionStyle();
            if (taskInfo != null && taskInfo.Count > 0)
            {
                LocateTextTrack = Model.Export.OutputMedia.Current.Value?.Items.OfType<SubtitleTrack>()
                                       .FirstOrDefault();

                var sentenfceInfos = new List<SentenfceInfo>();
                foreach (var detiel in taskInfo)
                {
                    var sentenfceInfo = SubtitleManage(detiel, language);
                    sentenfceInfos.AddRange(sentenfceInfo);
                }

                return sentenfceInfos;
            }

            return null;
        }


        /// <summary>
        /// Same as the overload above for a task-based result, but it also requires the current
        /// subtitle style to be a DescriptionText, returning null otherwise.
        /// </summary>
        private List<SentenfceInfo> AddConverterTextItem(TextToAudioTaskInfo taskInfo, string language)
        {
            DescriptionText textItemType = null;
            textItemType = SubtitleSource.Instance.GetCurrentDescriptionStyle() as DescriptionText;

            if (taskInfo != null && taskInfo.sentences != null && taskInfo.sentences.Count > 0 && textItemType != null)
            {
                LocateTextTrack = Model.Export.OutputMedia.Current.Value?.Items.OfType<SubtitleTrack>()
                                       .FirstOrDefault();

                var sentenfceInfos = new List<SentenfceInfo>();
                foreach (var detiel in taskInfo.sentences)
                {
                    var sentenfceInfo = SubtitleManage(detiel, language);
                    sentenfceInfos.AddRange(sentenfceInfo);
                }

                return sentenfceInfos;
            }

            return null;
        }

        /// <summary>
        /// Splits one sentence into pieces short enough for a subtitle and gives each piece a share
        /// of the sentence's time. For the codes cn, ca, ja and ko the limit is 30 characters; for
        /// everything else it is 60.
        /// </summary>
        public List<SentenfceInfo> SubtitleManage(SentenfceInfo sentenfceInfo, string language)
        {
            List<string> strings = new List<string>();
            int wordAccount = new[] { "cn", "ca", "ja", "ko" }.Contains(language) ? 30 : 60;
            if (new[] { "cn", "ca", "ja", "ko" }.Contains(language))
            {
                // For those codes, RemoveSymbol(" ") is applied, the text is split at spaces and
                // blank pieces are dropped. Pieces over 30 characters are cut into 30-character
                // slices. Example: a 70-character piece gives slices of 30, 30 and 10.
                var strs = sentenfceInfo.Text.RemoveSymbol(" ").Split(' ').ToList();
                strs.RemoveAll(o => string.IsNullOrWhiteSpace(o));
                for (int i = 0; i <= strs.Count() - 1; i++)
                {
                    var tempStr = strs[i];
                    if (tempStr.Length > wordAccount)
                    {
                        while (tempStr.Length > wordAccount)
                        {
                            strings.Add(tempStr.Substring(0, wordAccount));
                            tempStr = tempStr.Substring(wordAccount, tempStr.Length - wordAccount);
                        }

                        strings.Add(tempStr);
                    }
                    else
                    {
                        strings.Add(strs[i]);
                    }
                }
            }
            else
            {
                // Other languages break at commas and turn periods into spaces. A piece over 60
                // characters is rebuilt word by word: words are appended while the running text is
                // shorter than 60, and the next word after that starts a new piece, so a piece can
                // run somewhat past 60.
                var originalStr = sentenfceInfo.Text.Replace(",", "|").Replace(".", " ").Split('|').ToList();
                for (int i = 0; i < originalStr.Count(); i++)
                {
                    var tempStr = originalStr[i];
                    if (tempStr.Length > wordAccount)
                    {
                        var tempStrs = tempStr.Split(' ');
                        string tempStrCombine = "";
                        for (int j = 0; j < tempStrs.Length; j++)
                        {
                            if (tempStrCombine.Length < wordAccount)
                            {
                                // ConbineTwoString puts a space before every word, including the
                                // first; the Trim when the pieces are stored removes it.
                                tempStrCombine = ConbineTwoString(tempStrCombine, tempStrs[j]);
                            }
                            else
                            {
                                strings.Add(tempStrCombine);
                                tempStrCombine = tempStrs[j];
                            }
                        }

                        if (!string.IsNullOrEmpty(tempStrCombine))
                        {
                            strings.Add(tempStrCombine);
                        }
                    }
                    else
                    {
                        strings.Add(originalStr[i]);
                    }
                }
            }

            var sentenceList = new List<SentenfceInfo>();
            // In this overload, sentenceDuration holds the sentence's length in milliseconds,
            // not an absolute end.
            long beginTime = sentenfceInfo.BeginTime;
            long sentenceDuration = sentenfceInfo.EndTime - beginTime;
            var charCount = sentenfceInfo.Text.Length;
            // Each piece advances the clock by (length + 1) × msPerChar, and the ends are not
            // clamped. Example: a 19-character sentence over 2,000 ms gives about 105.26 ms per
            // character, so a 9-character piece spans 1,052 ms.
            var msPerChar = sentenceDuration * 1.0 / charCount;
            SentenfceInfo info = null;
            foreach (var str in strings)
            {
                info = new SentenfceInfo();
                info.Text = str.Trim();
                info.BeginTime = beginTime;
                beginTime = beginTime + (long)((str.Length + 1) * msPerChar);
                info.EndTime = beginTime;
                sentenceList.Add(info);
            }

            return sentenceList;
        }

        /// <summary>
        /// Same splitting for recognition details, with tw added to the 30-character languages.
        /// Timing differs from the other overload: each piece advances by its own length ×
        /// msPerChar, and ends are clamped to the detail's end. Example: 20 characters from 1,000
        /// to 3,000 ms give 100 ms per character, so a 12-character piece runs from 1,000 to 2,200.
        /// </summary>
        public List<SentenfceInfo> SubtitleManage(ResultDetail detiel, string language)
        {
            List<string> strings = new List<string>();
            int wordAccount = new[] { "cn", "tw", "ca", "ja", "ko" }.Contains(language) ? 30 : 60;
            if (new[] { "cn", "tw", "ca", "ja", "ko" }.Contains(language))
            {
                var strs = detiel.text.RemoveSymbol(" ").Split(' ').ToList();
                strs.RemoveAll(o => string.IsNullOrWhiteSpace(o));
                for (int i = 0; i <= strs.Count() - 1; i++)
                {
                    var tempStr = strs[i];
                    if (tempStr.Length > wordAccount)
                    {
                        while (tempStr.Length > wordAccount)
                        {
                            strings.Add(tempStr.Substring(0, wordAccount));
                            tempStr = tempStr.Substring(wordAccount, tempStr.Length - wordAccount);
                        }

                        strings.Add(tempStr);
                    }
                    else
                    {
                        strings.Add(strs[i]);
                    }
                }
            }
            else
            {
                var originalStr = detiel.text.Replace(",", "|").Replace(".", " ").Split('|').ToList();
                for (int i = 0; i < originalStr.Count(); i++)
                {
                    var tempStr = originalStr[i];
                    if (tempStr.Length > wordAccount)
                    {
                        var tempStrs = tempStr.Split(' ');
                        string tempStrCombine = "";
                        for (int j = 0; j < tempStrs.Length; j++)
                        {
                            if (tempStrCombine.Length < wordAccount)
                            {
                                tempStrCombine = ConbineTwoString(tempStrCombine, tempStrs[j]);
                            }
                            else
                            {
                                strings.Add(tempStrCombine);
                                tempStrCombine = tempStrs[j];
                            }
                        }

                        if (!string.IsNullOrEmpty(tempStrCombine))
                        {
                            strings.Add(tempStrCombine);
                        }
                    }
                    else
                    {
                        strings.Add(originalStr[i]);
                    }
                }
            }

            var sentenceList = new List<SentenfceInfo>();
            long beginTime = detiel.start;
            long endTime = detiel.end;
            long originalDuration = endTime - beginTime;
            var charCount = detiel.text.Length;
            var msPerChar = originalDuration * 1.0 / charCount;
            SentenfceInfo info = null;
            foreach (var str in strings)
            {
                info = new SentenfceInfo();
                info.Text = str.Trim();
                info.BeginTime = beginTime;
                beginTime = beginTime + (long)((str.Length) * msPerChar);
                info.EndTime = beginTime > endTime ? endTime : beginTime;
                sentenceList.Add(info);
            }

            return sentenceList;
        }

        /// <summary>
        /// Joins the two strings with a single space. With an empty first string the result starts
        /// with a space, which is why callers trim the stored text.
        /// </summary>
        public string ConbineTwoString(string str1, string str2)
        {
            return str1 + " " + str2;
        }

        /// <summary>
        /// Copies the keys first so that entries can be removed while iterating. Each removal goes
        /// through the observable dictionary so bound views are notified.
        /// </summary>
        public void ClearThumbnails()
        {
            this.ElementThumbnails.Keys.ToArray().ToList().ForEach(key => this.ElementThumbnails.Remove(key));
        }

        /// <summary>
        /// Takes the same lock as RequestGenThumbnails, so a cancellation cannot interleave with a
        /// new request replacing the source.
        /// </summary>
        public void CancelRequestGenThumbnails()
        {
            lock (this.ElementThumbnails)
                _cancelerGenElementThumbnails?.Cancel();
        }

        public void ClearWaves()
        {
            this.ElementWaves.Keys.ToArray().ToList().ForEach(key => this.ElementWaves.Remove(key));
        }

        public void CancelRequestGenWaves()
        {
            lock (this.ElementWaves)
                _cancelerGenElementWaves?.Cancel();
        }

        /// <summary>
        /// Captures frames at the requested times into a cache folder and loads them into
        /// ElementThumbnails. A new request cancels this item's previous one, and the caller's
        /// token is linked in as well. All errors are swallowed, so a failed capture simply leaves
        /// entries missing.
        /// </summary>
        public async Task RequestGenThumbnails(long[] list, CancellationToken token)
        {
            try
            {
                CancellationTokenSource cts = null;
                lock (this.ElementThumbnails)
                {
                    if (_cancelerGenElementThumbnails?.IsCancellationRequested == false)
                        _cancelerGenElementThumbnails.Cancel();
                    this._cancelerGenElementThumbnails = new CancellationTokenSource();
                    cts = CancellationTokenSource.CreateLinkedTokenSource(_cancelerGenElementThumbnails.Token, token);
                }

                // A null or empty list only cancels the earlier request and loads nothing.
                if (list?.Any() == true)
                {
                    await Task.Run(() =>
                                   {
                                       // Blocks this worker until no other item is capturing. The
                                       // Set in finally releases the next worker even after an
                                       // exception or an early return.
                                       EventGenThumbnails.WaitOne();
                                       string[] paths = null;
                                       try
                                       {
                                           if (cts?.IsCancellationRequested == true)
                                               return;

                                           if (File.Exists(this.FileName))
                                           {
                                               FileInfo fileInfo = new FileInfo(this.FileName);
                                               // The cache folder is named by the MD5 of the full
                                               // path plus the last write time down to
                                               // milliseconds, so an edited file at the same path
                                               // gets a new folder.
                                               var md5 = $"{Path.GetFullPath(this.FileName)}{fileInfo.LastWriteTime:yyMMddHHmmssfff}"
                                                            .GetMD5HashString();
                                               var destDir = Path.Combine(App.TempDir, md5);
                                               paths = MediaLib.CaptureImages(this.FileName, list, destDir);
                                           }
                                       }
                                       catch
                                       {
                                       }
                                       finally
                                       {
                                           EventGenThumbnails.Set();
                                       }

                                       if (paths != null)
                                       {
                                           foreach (var items in paths.Select(path =>
                                                                              {
                                                                                  // The time key is the file name without its
                                                                                  // extension and its first two characters, parsed as
                                                                                  // a long. Results are ordered by time, and files
                                                                                  // that do not exist are skipped.
                                                                                  var timeString = Path.GetFileNameWithoutExtension(path)?.Substring(2);
                                                                                  return new
                                                                                  {
                                                                                      path,
                                                                                      time = Convert.ToInt64(timeString)
                                                                                  };
                                                                              })
                                                                      .Where(items => File.Exists(items.path))
                                                                      .OrderBy(items => items.time))
                                           {
                                               if (cts?.IsCancellationRequested == true)
                                                   return;
                                               try
                                               {
                                                   // OnLoad reads the whole image into memory, so the
                                                   // cache file is not held open. The bitmap goes
                                                   // through TryFreeze before being stored because it
                                                   // is created on a worker thread.
                                                   ElementThumbnails[items.time] = BitmapFrame
                                                                                  .Create(new Uri(items.path),
                                                                                          BitmapCreateOptions.None,
                                                                                          BitmapCacheOption.OnLoad)
                                                                                  .TryFreeze();
                                               }
                                               catch
                                               {
                                               }
                                           }
                                       }

                                   }, CancellationToken.None);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fills ElementWaves with a peak value for each requested key, read from a PCM sample of
        /// the file. It uses the same cancellation scheme as thumbnails. Only the sample creation
        /// is serialized across items, and exceptions are swallowed.
        /// </summary>
        public async Task RequestGenAudioWaves(long[] list, CancellationToken token)
        {
            try
            {
                CancellationTokenSource cts = null;
                lock (this.ElementWaves)
                {
                    if (_cancelerGenElementWaves?.IsCancellationRequested == false)
                        _cancelerGenElementWaves.Cancel();
                    this._cancelerGenElementWaves = new CancellationTokenSource();
                    cts = CancellationTokenSource.CreateLinkedTokenSource(_cancelerGenElementWaves.Token, token);
                }

                if (HasAudio?.Value == true)
                {
                    await Task.Run(() =>
                                   {
                                       // The sample is built only when AudioSample does not
                                       // already point to an existing file. Its path is the MD5 of
                                       // the full file path inside App.TempDir, and a file already
                                       // there is reused without calling MakeSplitAudio.
                                       if (!File.Exists(AudioSample))
                                       {
                                           EventGenWaves.WaitOne();
                                           try
                                           {
                                               if (cts?.IsCancellationRequested == true)
                                                   return;
                                               string pcmPath = Path.Combine(App.TempDir,
                                                   Path.GetFullPath(this.FileName).GetMD5HashString() + ".pcm");
                                               if (File.Exists(pcmPath) == false)
                                               {
                                                   MediaLib.MakeSplitAudio(this.FileName, pcmPath);
                                               }

                                               if (File.Exists(pcmPath))
                                               {
                                                   this.AudioSample = pcmPath;
                                               }
                                           }
                                           catch
                                           {
                                           }
                                           finally
                                           {
                                               EventGenWaves.Set();
                                           }
                                       }

                                       // Keys are used as byte offsets into the sample file.
                                       // Sorted keys are paired with their successors; each key's
                                       // window spans the gap to the next key and starts half that
                                       // gap earlier, clamped at 0. Example: keys 100, 300 and 500
                                       // give windows 0–200 and 200–400 for 100 and 300. The last
                                       // key pairs with the -1 sentinel, which makes its count
                                       // negative, so the filter drops it, along with any key of 0
                                       // or less.
                                       var offsets =
                                           list.OrderBy(l => l)
                                               .StartWith(-1)
                                               .Zip(list.OrderBy(l => l).Concat(new[] { -1L }),
                                                    (pre, cur) =>
                                                    {
                                                        var total = cur - pre;
                                                        var offset = pre - total / 2;
                                                        if (offset < 0)
                                                        {
                                                            total += offset;
                                                            offset = 0;
                                                        }
                                                        return new
                                                        {
                                                            key = pre,
                                                            offset = offset,
                                                            count = Convert.ToInt32(total)
                                                        };
                                                    })
                                               .Where(items => items.key > 0 && items.count > 0)
                                               .ToArray();
                                       if (offsets.Any())
                                       {
                                           string file = this.AudioSample;
                                           if (File.Exists(file))
                                           {
                                               // One buffer, sized for the largest window, is
                                               // reused for every read.
                                               byte[] buffer = new byte[offsets.Max(items => items.count)];
                                               using (var stream = new FileStream(file, FileMode.Open,
                                                                                  FileAccess.Read))
                                               {
                                                   foreach (var items in offsets)
                                                   {
                                                       if (cts?.IsCancellationRequested == true)
                                                           return;
                                                       stream.Seek(items.offset, SeekOrigin.Begin);
                                                       try
                                                       {
                                                           var read = stream.Read(buffer, 0, items.count);
                                                           // Stores the largest |b - 128| among the non-zero
                                                           // bytes, treating the data as unsigned 8-bit samples
                                                           // centred on 128. If nothing was read or the buffer
                                                           // is all zeros, 127 is stored instead. Example:
                                                           // bytes 128, 140 and 100 give 28.
                                                           this.ElementWaves[items.key] = Convert.ToByte((read > 0 &&
                                                                                                          buffer
                                                                                                             .All(b => b
                                                                                                                    == 0)
                                                                                                                    == false
                                                                                                              ? buffer
                                                                                                                 .Where(b => b
                                                                                                                        > 0)
                                                                                                                 .Max(b
                                                                                                                          => Math
                                                                                                                              .Abs(b
                                                                                                                                 - 128))
                                                                                                              : 127));
                                                       }
                                                       catch
                                                       {
                                                       }
                                                   }
                                               }
                                           }
                                       }

                                   }, CancellationToken.None);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Refreshes the edit preview only when this item is the one currently being edited; the
        /// int argument is ignored.
        /// </summary>
        private void OnTaskChanged(int o)
        {

            if (TrackItem.EditingItem.Value != null && TrackItem.EditingItem.Value == this)
            {
                MessageBus.Current.SendMessage<InitSourceParam>(null, "EditOnTrack");
            }
        }

        /// <summary>
        /// Takes the description's ConvertTask and sets OriginalDuration to its duration × 10 ÷
        /// 10,000,000, a division by one million done in decimal. Example: 25,000,000 gives 25.
        /// </summary>
        private void Content_Changed(DescriptionBase p)
        {
            ConvertTask = (p as DescriptionFileBase).Task;

            OriginalDuration.Value = (decimal)(ConvertTask.duration * 10) / 10000000;
        }

        /// <summary>
        /// Records whether an audio clip or another clip type was converted, then runs the whole
        /// to-text flow.
        /// </summary>
        private async void MenuToText(object b)
        {
            if (this is AudioItem)
            {
                BehaviorHelper.TextAudioConvert.SetData("Audio2Text", "1");
            }
            else
            {
                BehaviorHelper.TextAudioConvert.SetData("Video2Text", "1");
            }

            await ToTextAsync();
        }

        private async void MenuExtractAccompaniment(object b)
        {
            await ExtractAccompaniment2();
        }

        /// <summary>
        /// Requires audio on a track that is not muted. An item that has no track counts as not
        /// muted.
        /// </summary>
        private bool CanToText()
        {
            return HasAudio?.Value == true && GetTrack()?.IsMuted != true;
        }

        /// <summary>
        /// Needs audio and a volume above zero, the same condition ToTextAsync checks first.
        /// </summary>
        private bool CanVoiceHeighten()
        {
            return HasAudio.Value && AudioInfo.Volume.Value > 0;
        }
        private bool CanExtractAccompaniment(object o)
        {
            return HasAudio.Value;
        }

        private bool CanToText1()
        {
            return HasAudio.Value;
        }

        private bool CanVoiceHeighten1()
        {
            return HasAudio.Value;
        }

        /// <summary>
        /// Runs after each mute change (the initial value is skipped). It logs, then sends
        /// EditOnTrack while editing or InitSource otherwise; the bool is not used.
        /// </summary>
        private void OnNext(bool value)
        {
            string Logdata = "Operating WhenAnyValue AudioInfo sendMessage play.";
            AnotarLogger.Debug($"{LogDataCommon}{Logdata}");
            if (State.Value != EditState.Normal)
            {
                MessageBus.Current.SendMessage<InitSourceParam>(null, "EditOnTrack");
            }
            else
            {
                MessageBus.Current.SendMessage<InitSourceParam>(null, "InitSource");
            }
        }

        /// <summary>
        /// In the crop, zoom and mosaic states the player is sized to the clip's own pixel size,
        /// limited to the screen. Every other state returns the player to the project's frame size.
        /// </summary>
        private void Content_Changeds(EditState m)
        {
            if (m == EditState.Crop || m == EditState.Zoom || m == EditState.Mosaic)
            {
                ViewModelLocator.Instance.AreaPlayer.PlayWidth = this.PixelSize.LimitToScreenSize().Width;
                ViewModelLocator.Instance.AreaPlayer.PlayHeight = this.PixelSize.LimitToScreenSize().Height;
            }
            else
            {
                ViewModelLocator.Instance.AreaPlayer.PlayWidth = TrackBasedObject.FrameSize.Value.Width;
                ViewModelLocator.Instance.AreaPlayer.PlayHeight = TrackBasedObject.FrameSize.Value.Height;
            }
        }

        private bool CanRemoveMotion()
        {
            return this.HasMotion;
        }

        /// <summary>
        /// Cancels both background requests, then clears their results and forces a garbage
        /// collection.
        /// </summary>
        private void DoResetCommand()
        {
            this.CancelRequestGenThumbnails();
            this.CancelRequestGenWaves();
            this.ClearThumbnails();
            this.ClearWaves();

            GC.Collect();
        }
        /// <summary>
        /// True for items whose left edge lies to the right of this item's, the same test the
        /// frame-image speed cap uses to find the next item.
        /// </summary>
        private bool Clearto_text(TrackItem o)
        {
            return o.TrackLeft.Value > this.TrackLeft.Value;
        }
    }
}
