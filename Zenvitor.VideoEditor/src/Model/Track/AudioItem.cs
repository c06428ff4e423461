/*
 * Models an audio clip on the timeline. It builds the clip's context menu and keeps its maximum
 * width tied to source duration and speed. Resizing is clamped against that maximum and against
 * the clip offset. Split lets the base class create the new piece, then gives it a copy of this
 * clip's audio settings, its own clip offset and the width recalculation. GenerateTimeLine turns
 * the clip range, volume, fades, speed and effects into an AudioContext kept on the AudioContext
 * field; only the single-clip preview also places it into the timeline's tracks.
 */
namespace Zenvitor.VideoEditor.Model.Track
{
    using Reactive.Bindings;
    using Zenvitor.VideoEditor.Globals;
    using Zenvitor.VideoEditor.Helper;
    using Zenvitor.VideoEditor.Infrastructure;
    using Zenvitor.VideoEditor.Model.Export;
    using Zenvitor.VideoEditor.ViewModel;
    using Zenvitor.Media.MediaInfoLib;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reactive;
    using System.Reactive.Linq;
    using System.Windows;

    class AudioItem : MediaItem, IAudioHost
    {
        /// <summary>
        /// Rebuilt on every GenerateTimeLine call and not serialized.
        /// </summary>
        [JsonIgnore] public AudioContext AudioContext;
        /// <summary>
        /// Passes no description file, so HasAudio starts out false until DescriptionBase is set.
        /// </summary>
        public AudioItem() : this(null)
        {
        }

        public bool IsDetached { get; set; }

        public ReactiveProperty<double> MinSpeed { get; set; } = new ReactiveProperty<double>(0.2, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);

        [JsonIgnore]
        public ReactiveCommand SpeedChangedCommand { get; set; } = new ReactiveCommand();


        public ReactiveCommand AudioToTextCommand { get; private set; } = new ReactiveCommand();

        protected internal AudioItem([NotNull] DescriptionFileBase descriptionFile) : base(descriptionFile)
        {
            // Each clip gets its own AudioInfo; Split replaces the new piece's instance with a
            // copy of this one.
            this.AudioInfo = new AudioInfo();
            // As for a video clip: the audio track's output and speech-to-text take only clips with audio.
            this.HasAudio = this.DescriptionBase.Select(des => des != null && (des as DescriptionFileBase).HasAudio)
                .ToReadOnlyReactiveProperty(false, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);
        }



        public override IEnumerable<MenuItemModel> CreateContextMenu()
        {
            // The inserts below locate SplitMenuItem and EditMenuItem in the base list; if either
            // is missing, IndexOf gives -1 and InsertRange throws. Because each insert goes before
            // Split, the order ends as ToText (when enabled), ExtracAccompaniment, Split, then
            // VoiceHeighten, separator, FadeInout before Edit.
            List<MenuItemModel> menuItems = base.CreateContextMenu().ToList();
            if (ViewModelLocator.Instance.AreaOperating.IsShowAudioTextConvert)
            {
                menuItems.InsertRange(menuItems.IndexOf(SplitMenuItem), new[] { ToTextMenuItem });
            }
            menuItems.InsertRange(menuItems.IndexOf(SplitMenuItem), new[] { ExtracAccompanimentMenuItem });
            menuItems.InsertRange(menuItems.IndexOf(EditMenuItem), new[] {
                VoiceHeightenItem,
                MenuItemModel.Separator,
                FadeInoutMenuItem});
            return menuItems;
        }


        protected override void Reset()
        {
            base.Reset();
            // Only an AudioTrack that is currently being edited is told the speed changed; any
            // other editing track is left alone.
            var audioTrack = OutputMedia.Current.Value.EditingTrack as AudioTrack;
            if(audioTrack != null)
            {
                (OutputMedia.Current.Value.EditingTrack as AudioTrack).SpeedChangedCommand.Execute();
            }
        }

        /// <summary>
        /// Recomputes MaxTrackWidth as duration × frame rate ÷ speed each time the duration or
        /// speed changes. Example: duration 10, frame rate 30, speed 2 gives 150. Nothing is
        /// computed for a zero duration or zero speed, which avoids dividing by zero.
        /// </summary>
        private void SplitInit()
        {
            Observable.CombineLatest(OriginalDuration, Speed, (duration, speed) => new { duration, speed })
               .Subscribe(p =>
               {
                   if (p.duration > 0 && Speed.Value != 0)
                   {
                       MaxTrackWidth.Value = Convert.ToDouble((OriginalDuration.Value * TrackBasedObject.FrameRate.Value) / Speed.Value);
                   }

               });
        }

        public override TrackItem Split(double progress, TrackItem preitem = null)
        {
            AudioItem trackitem = (AudioItem)base.Split(progress, preitem);
            //自动分割的时候，trackitem 在base.Split 中被自动加到tracks 中，并且这个时候, trackitem.ClipTimeContext有值，
            //所以，这里要放在base.Split 之后执行
            App.ActionManager.RunWithOutUndo(() =>
            {
                // The copy goes through a JSON round-trip, so the new piece has its own AudioInfo
                // holding the same values and does not share this one's reactive properties.
                trackitem.AudioInfo = this.AudioInfo.JsonToString(true, true).JsonFromString<AudioInfo>();
                // The new piece starts where the split point falls inside the source. Example:
                // TrackLeft 100, ClipTimeOffset 20, progress 160 gives 80.
                trackitem.ClipTimeOffset = progress - TrackLeft.Value + ClipTimeOffset;
                trackitem.SplitInit();
            });

            return trackitem;
        }

        /// <summary>
        /// With flag set, the left edge moves and the right edge stays fixed. Otherwise the right
        /// edge moves and the width is limited to MaxTrackWidth − ClipTimeOffset.
        /// </summary>
        public override void SetDuration(double trackwidth, double trackleft = -1, bool flag = false)
        {
            trackwidth = Math.Min(trackwidth, MaxTrackWidth.Value);
            if (flag == true)
            {
                // The left edge cannot move past the start of the source. Example: TrackLeft 100,
                // TrackWidth 50, ClipTimeOffset 10 and a requested width of 70 → 60, then
                // trackleft 90 and ClipTimeOffset 0. A change under 1 is truncated to 0 by the
                // cast and is ignored.
                trackwidth = Math.Min(trackwidth, ClipTimeOffset + TrackWidth.Value);
                if (((long)(TrackWidth.Value - trackwidth)) == 0)
                    return;

                trackleft = TrackLeft.Value + TrackWidth.Value - trackwidth;
                ClipTimeOffset = ClipTimeOffset + TrackWidth.Value - trackwidth;
            }
            else
            {
                var restwidth = MaxTrackWidth.Value - ClipTimeOffset;
                trackwidth = Math.Min(trackwidth, restwidth);
                if (trackwidth > restwidth)
                {
                    ClipTimeOffset = MaxTrackWidth.Value - trackwidth;
                }
            }
            // Widths between 0 and MinTrackWidth are raised to it; a width of zero or less passes
            // through unchanged.
            if (trackwidth > 0 && trackwidth < MinTrackWidth)
            {
                trackwidth = MinTrackWidth;
            }
            // The left-edge adjustment has already been applied here, so the base is called with
            // flag false.
            base.SetDuration(trackwidth, trackleft, false);
        }

        protected override Zenvitor.Media.MediaInfoLib.MediaType InitSourcePreviewTask(ref Zenvitor.Media.FFMpeg.ConvertTask task)
        {
            base.InitSourcePreviewTask(ref task);
            return Zenvitor.Media.MediaInfoLib.MediaType.Audio;
        }
        public override TimeLine SetPreview()
        {
            TimeLine timeLine = new TimeLine();
            Size size = TrackBasedObject.FrameSize.Value;

            return this.GenerateTimeLine(PreviewType.Single, size, timeLine);
        }

        public override TimeLine ToTimeLine(Size size, TimeLine timeLine, bool isTrackMuted = false, bool isOutput = false)
        {
            return this.GenerateTimeLine(PreviewType.Full, size, timeLine, isTrackMuted);
        }

        protected virtual TimeLine GenerateTimeLine(PreviewType previewType, Size size, TimeLine timeLine, bool isTrackMuted = false)
        {
            // start and end divide the clip's inner time by 1e6; a Start_time of 2,000,000 with a
            // Clip_duration of 3,000,000 gives 2 and 5. offset is the clip's start on the timeline
            // in seconds.
            this.AudioContext = new AudioContext
            {
                header = new MediaHeader
                {
                    path = this.FileName,
                    volume = this.AudioInfo.Volume.Value,
                    fadein = (float)this.AudioInfo.FadeIn.Value,
                    fadeout = (float)this.AudioInfo.FadeOut.Value,
                    start = innerClipTime.Start_time / 1e6f,
                    end = (innerClipTime.Start_time + innerClipTime.Clip_duration) / 1e6f,
                    speed = (float)Convert.ToDouble(Speed.Value),
                    audioenhance = IsVoiceHeighten,
                    audioEffect = (AudioEffectType)CurrentAudioEffectType.Value
                },
                offset = (float)TimeOfStartFrame.Value.TotalSeconds,
            };

            // For a Full preview, only the AudioContext field is set and the timeline is returned
            // unchanged.
            if (previewType == PreviewType.Single)
            {
                // The single-clip preview pairs the audio with a video context covering the same
                // clip range.
                VideoContext videoContext = new VideoContext(true)
                {
                    header = new MediaHeader(true)
                    {
                        path = "|000000",
                        start = innerClipTime.Start_time / 1e6f,
                        end = (innerClipTime.Start_time + innerClipTime.Clip_duration) / 1e6f,
                        volume = this.AudioInfo.Volume.Value
                    }
                };

                // The clip plays from its own start in this preview, not from its timeline
                // position.
                this.AudioContext.offset = 0;
                this.AudioContext.header.volume = 200;
                timeLine.VideoTrack = new VideoContext[] { videoContext };
                timeLine.AudioTrack = new AudioContext[] { this.AudioContext };
            }

            return timeLine;
        }

    }
}
