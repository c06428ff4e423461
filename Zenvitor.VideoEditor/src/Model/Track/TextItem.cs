/*
 * A timeline item whose description holds text, video, colour-video and watermark segments. It
 * renders those segments, builds its context menu and turns its text into a synthesized voice clip
 * on the recording track. GenerateTimeLine converts the description into native media contexts: a
 * main video context for single previews, plus one sub-video context for each non-text segment,
 * placed in normalized frame coordinates and optionally given a motion shader. When the item's
 * State is not the default, the sub-video contexts are cleared, segments are flagged as being
 * edited, and the timeline comes back without sub-video tracks.
 */
using Zenvitor.CommUtilities;
using Zenvitor.CommUtilities.Services.Media;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Services;
using Zenvitor.VideoEditor.View;
using Zenvitor.VideoEditor.ViewModel;
using GuiLabs.Undo;
using log4net;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Zenvitor.VideoEditor.Model.Track
{
    using Reactive.Bindings;
    /// <summary>
    /// Most members cast DescriptionBase.Value to DescriptionText without checking, so the
    /// description is expected to be that type whenever it is not null.
    /// </summary>
    internal class TextItem : TrackItem
    {
        [JsonIgnore]
        private static FileConverter textToSoundConvert = new FileConverter() { Total = 1 };

        public bool IsSubtitle { get; set; }  = true;

        /// <summary>
        /// True while this text is open in the editing panel.
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<bool> IsEditActivated { get; } = new ReactiveProperty<bool>();
        #region 将文字转语音
        [JsonIgnore]
        public MenuItemModel TextToAudioMenuItem { get; set; }
        [JsonIgnore]
        public ReactiveCommand MenuTextToAudioCommand { get; private set; } = new ReactiveCommand();
        /// <summary>
        /// Carries the text, the voice parameters and the result path across the Task.Run boundary.
        /// The caller reads path back afterwards.
        /// </summary>
        private class ConvertorParam
        {
            private static readonly ILog Logger = LogManager.GetLogger(typeof(TextItem));

            public string data;
            public Dictionary<string, string> textToAudioPara;
            public string path;
            /// <summary>
            /// Writes a generated mp3 name under AppdataDir\Audio. Voice and speech rate come from
            /// the "voice" and "speech_rate" keys. A missing key, a non-numeric rate or a service
            /// error is caught and logged, which leaves path as the caller set it. The 300 ms sleep
            /// blocks the running thread after both success and failure.
            /// </summary>
            public async Task TextToAudioSync()
            {
                try
                {
                    var request = new SpeechSynthesisRequestArgs(Path.Combine(App.AppdataDir, "Audio", FileNameHelper.GenerateFileName("Convert") + ".mp3"), data)
                    {
                        Voice = textToAudioPara["voice"],
                        SpeechRate = Convert.ToInt32(textToAudioPara["speech_rate"])
                    };
                    var result = await SpeechTextService.CreateSpeechSynthesisService().DoConvertAsync(request, ViewModelLocator.Instance.Passport.ApiToken);
                    // On success, path holds the value the service reports in ResultDetiels.
                    path = result.ResultDetiels;
                }
                catch (Exception e)
                {
                    var error = e.ToString();
                    Logger.Info("" + error);
                }
                Thread.Sleep(300);
            }
        }

        [JsonIgnore]
        public SubVideoContext[] TextContexts;

        /// <summary>
        /// Does nothing unless the description is a DescriptionText.
        /// </summary>
        public void UseOneStyleToAll(DescriptionText descriptionText)
        {
            if (DescriptionBase.Value is DescriptionText)
            {
                (DescriptionBase.Value as DescriptionText).UseOneToAll(descriptionText);
            }
        }
        /// <summary>
        /// Only clears the CopyStyleToAll flag on this item's description. The argument is not
        /// read.
        /// </summary>
        public void UseOneStyleToAllCancel(DescriptionText descriptionText)
        {
            if (DescriptionBase.Value is DescriptionText)
            {
                (DescriptionBase.Value as DescriptionText).CopyStyleToAll.Value = false;
            }
        }

        /// <summary>
        /// Returns the seconds charged on success. The failure codes, in check order, are: -1 for
        /// text that is empty or longer than 500 characters, -4 when canConvertTime is zero or
        /// less, -2 when the audio material limit is reached or any exception occurs, and -3 when
        /// synthesis yields no path or a file of 300 bytes or less.
        /// </summary>
        public async Task<int> TextToAudio(Dictionary<string, string> textToAudioPara, int canConvertTime)
        {
            int returnValue;
            try
            {
                var convertorParam = new ConvertorParam()
                {
                    textToAudioPara = textToAudioPara
                };
                var cancellationTokenSource = new CancellationTokenSource();
                convertorParam.path = "";
                // The synthesis request writes into this folder, so it must exist before the
                // background call.
                if (!Directory.Exists(Path.Combine(App.AppdataDir, "Audio")))
                {
                    Directory.CreateDirectory(Path.Combine(App.AppdataDir, "Audio"));
                }
                convertorParam.data = GetTextData();


                if (!await CheckLimited(convertorParam.data))
                {
                    return -1;
                }
                if (canConvertTime <= 0)
                {
                    return -4;
                }

                // The estimate from the character count is rounded up, then clamped to between 1
                // and canConvertTime. An estimate of 2.3 becomes 3, or 2 if canConvertTime is 2;
                // an estimate of 0.4 becomes 1.
                double MaxTranslateTime = Math.Ceiling(GlobalVariable.TextDurationCalculat(convertorParam.data.Length));

                MaxTranslateTime = MaxTranslateTime < 1 ? 1 : MaxTranslateTime;
                MaxTranslateTime = MaxTranslateTime > canConvertTime ? canConvertTime : MaxTranslateTime;

                // This writes into the caller's own dictionary, so the caller sees the computed
                // "duration" afterwards.
                if (convertorParam.textToAudioPara.ContainsKey("duration"))
                {
                    convertorParam.textToAudioPara["duration"] = MaxTranslateTime.ToString();
                }
                else
                {
                    convertorParam.textToAudioPara.Add("duration", MaxTranslateTime.ToString());
                }


                // If there is no current output or no RecordingTrack, recordingTrack is null. The
                // next line then throws, and the catch returns -2.
                var recordingTrack = OutputMedia.Current.Value?.Items.OfType<RecordingTrack>().FirstOrDefault();
                // Counts only items placed on the track, meaning those with TrackLeft of 0 or
                // more.
                var audioCount = recordingTrack.Items.Where(o => o.TrackLeft.Value >= 0).Count();

                // With MaterialNumber 10 and 10 placed clips, 10 - 10 = 0 < 1, so a tip is shown
                // and -2 is returned before any synthesis.
                if (App.MaterialNumber - audioCount < 1)
                {
                    GlobalVariable.IsStrikeTip = true;
                    GlobalVariable.StrikeTip("baseinfo_over_audio_alert");
                    return -2;
                }
                await Task.Run(() => convertorParam.TextToAudioSync());
                if (string.IsNullOrEmpty(convertorParam.path))
                {
                    return -3;
                }
                // A file of 300 bytes or less is treated as a failed synthesis.
                if (new FileInfo(convertorParam.path).Length <= 300)
                {
                    return -3;
                }
                DescriptionFile descriptionFile = new DescriptionFile(convertorParam.path);
                // The display name drops every comma, including the ", " separators GetTextData
                // inserted, so "Hi, there" becomes "Hi there".
                descriptionFile.DisplayName = convertorParam.data.Replace(",", "");
                AudioItem audioItem = null;
                // The audio item is created outside the undo history. It is then placed at this
                // text item's TrackLeft and added to the shared selection.
                App.ActionManager.RunWithOutUndo(() =>
                {
                    audioItem = (AudioItem)CreateTrackItem(TrackType.Audio, descriptionFile);
                    audioItem.Speed.Value = 1M;
                    audioItem.IsSelected.Value = true;
                });
                recordingTrack.AddItemToTrack(audioItem, TrackLeft.Value);
                TrackItem.SelectedItems.Add(audioItem);

                returnValue = (int)MaxTranslateTime;
            }
            catch (Exception e)
            {
                return -2;
            }
            return returnValue;
        }

        /// <summary>
        /// Joins the Value of every SegmentText whose Text property is set, separated by ", ". For
        /// "Hi" and "there" the result is "Hi, there". With no text segments it returns "". A
        /// description that is not a DescriptionText makes the cast null and throws.
        /// </summary>
        public string GetTextData()
        {
            List<SegmentBase> segmentTexts = (DescriptionBase.Value as DescriptionText).Items.Where(item => item is SegmentText && (((SegmentText)item)).Text != null).ToList();
            string content = "";

            foreach (var item in segmentTexts)
            {
                content += ((SegmentText)item).Text.Value + ", ";
            }
            // Any non-empty content ends with ", ", so this guard only stops Substring from
            // running on the empty string.
            if (content.Length >= 2)
            {
                content = content.Substring(0, content.Length - 2);
            }
            return content;
        }
        /// <summary>
        /// Accepts lengths from 1 to 500 characters. It completes synchronously despite returning a
        /// Task.
        /// </summary>
        public async Task<bool> CheckLimited(string text)
        {
            if (text.Length > 500 || text.Length == 0)
            {
                return false;
            }
            return true;
        }

        #endregion

        /// <summary>
        /// Chains with a null description, so the template adjustment in the other constructor is
        /// skipped.
        /// </summary>
        public TextItem() : this((DescriptionBase)null)
        {
        }

        /// <summary>
        /// The base receives the default duration as the whole seconds of Setting.TitleTime.
        /// </summary>
        protected internal TextItem([NotNull] DescriptionBase descriptionBase) : base(descriptionBase, (int)Setting.Instance.TitleTime.TotalSeconds)
        {
            // For the "5Opener4" template, each video segment is resized to the size GetFillSize
            // returns and centred in the rendering size. A 1920x1200 fill on a 1920x1080 render
            // gives Left 0 and Top (1080-1200)/2 = -60.
            if (this.DescriptionBase.Value != null && (DescriptionBase.Value as DescriptionText).ZipName == "5Opener4")
            {
                (DescriptionBase.Value as DescriptionText).Items.OfType<SegmentVideo>().ForEach(o =>
                {
                    Size size = GetFillSize(new System.Windows.Size(o.Width.Value, o.Height.Value));
                    Size rsize = OutputMedia.Current.Value.RenderingSize;
                    o.InitWidth = size.Width;
                    o.InitHeight = size.Height;
                    o.Width.Value = o.InitWidth;
                    o.Height.Value = o.InitHeight;
                    o.Left.Value = (rsize.Width - o.Width.Value) / 2;
                    o.Top.Value = (rsize.Height - o.Height.Value) / 2;
                });
            }
        }
        /// <summary>
        /// Returns the description's TrackName, not the joined segment text, and "" when there is
        /// no description.
        /// </summary>
        [JsonIgnore]
        public string Text => DescriptionBase.Value != null ? ((DescriptionBase.Value as DescriptionText).TrackName) : "";
        /// <summary>
        /// An explicit size applies to every segment. Without one, text segments use the output
        /// rendering size and other segments use ItemRenderingSize.
        /// </summary>
        public override void Render(Size? size = null)
        {
            var textSize = size ?? OutputMedia.Current.Value.RenderingSize;
            var notTextsize = size ?? ItemRenderingSize.Value;
            var data = DescriptionBase.Value as DescriptionText;
            if (data != null)
                data.Items.ForEach(item => VideoDeisgner.Render(item, item is SegmentText ? textSize : notTextsize));
        }
        /// <summary>
        /// Both added entries go just before EditMenuItem. IndexOf returns -1 if that item is
        /// absent, and InsertRange would then throw. The menu items are cached on first use.
        /// </summary>
        public override IEnumerable<MenuItemModel> CreateContextMenu()
        {
            var baseMenu = base.CreateContextMenu().ToList();

            if (!(this is SubtitleItem))
            {
                SetDurationFillTrackMenuItem = SetDurationFillTrackMenuItem ?? new MenuItemModel(false)
                {
                    TextKey = "set_duration_fill_track",
                    Command = ViewModelLocator.Instance.AreaOperating.SetDurationFillTrackCommand
                };
                baseMenu.InsertRange(baseMenu.IndexOf(EditMenuItem), new[] { SetDurationFillTrackMenuItem });
            }

            if (ViewModelLocator.Instance.AreaOperating.IsShowAudioTextConvert)
            {
                if (TextToAudioMenuItem == null)
                {
                    // The handler ignores the command parameter and delegates to
                    // AreaOperating.TextToAudio after recording the behavior data.
                    MenuTextToAudioCommand.Subscribe(async _ =>
                    {
                        BehaviorHelper.TextAudioConvert.SetData("Text2Audio", "1");
                        await ViewModelLocator.Instance.AreaOperating.TextToAudio();
                    });
                    TextToAudioMenuItem = new MenuItemModel(false)
                    {
                        TextKey = "text_to_audio",
                        Command = MenuTextToAudioCommand,
                        CommandParameter = this,
                        IsShowVIP = true
                    };
                }
                baseMenu.InsertRange(baseMenu.IndexOf(EditMenuItem), new[] { TextToAudioMenuItem });
            }

            return baseMenu;
        }

        /// <summary>
        /// Always builds a Full preview. The isOutput flag does not change the result.
        /// </summary>
        public override TimeLine ToTimeLine(Size size, TimeLine timeLine, bool isTrackMuted = false, bool isOutput = false)
        {
            return GenerateTimeLine(PreviewType.Full, size, timeLine, isTrackMuted);
        }

        /// <summary>
        /// Builds a single-frame preview into a fresh TimeLine at the shared FrameSize.
        /// </summary>
        public override TimeLine SetPreview()
        {
            var size = TrackBasedObject.FrameSize.Value;
            var timeLine = new TimeLine();
            return GenerateTimeLine(PreviewType.Single, size, timeLine);
        }
        protected TimeLine GenerateTimeLine(PreviewType previewType, Size size, TimeLine timeLine, bool isTrackMuted = false)
        {
            var descriptionText = DescriptionBase.Value as DescriptionText;
            // Caps every text segment at the rendering height minus 20, for example 1060 for 1080.
            // This runs for both preview types and before the early return.
            descriptionText.Items.OfType<SegmentText>().ForEach(o => o.MaxHeight.Value = OutputMedia.Current.Value.RenderingSize.Height - 20);
            if (previewType == PreviewType.Single)
            {
                // The main context for a single preview uses a full crop and 16 zoom and mosaic
                // slots.
                var videoContext = new VideoContext(true)
                {
                    header = new MediaHeader(true),
                    crop = new RECTF() { left = 0, right = 1, top = 0, bottom = 1 },
                    zooms = new ZoomContext[16],
                    mosaic = new RECTF[16],
                };
                var file = descriptionText.CaptionFile;
                if (file != null)
                {
                    // A caption file spans the item's whole duration, with its rect derived from
                    // the file's pixel size.
                    videoContext.header.path = file.Path; videoContext.header.start = 0; videoContext.header.end = (float)TimeOfDuration.TotalSeconds;
                    videoContext.rect = GetCommonRect(new Size(file.Width, file.Height));
                }
                else
                {
                    // Without a file, the header path is "|" followed by the caption colour, or a
                    // fixed default colour string when the caption is empty. The end time is the
                    // item duration only when UseSetDuration is 1; otherwise it is the whole
                    // seconds of TitleTime.
                    videoContext.header.path = (String.IsNullOrEmpty(descriptionText.Caption) ? "|000000" : ("|" + descriptionText.Caption));
                    videoContext.header.start = 0; videoContext.header.end = descriptionText.UseSetDuration == 1 ? (float)TimeOfDuration.TotalSeconds : (int)Setting.Instance.TitleTime.TotalSeconds;
                }
                timeLine.VideoTrack = new[] { videoContext };
            }

            // Builds one context per non-text segment. The segment's delay shifts its start on the
            // timeline and shortens its length: an item starting at 10 s with a 5 s duration and a
            // 1 s delay gives offset 11 and end 4.
            var textContexts = (DescriptionBase.Value as DescriptionText)?.Items.Where(item => !(item is SegmentText)).Select(item =>
            {
                var watermark = item.WaterMark;
                var rect = watermark.Rect.ToRectangle();
                var subVideoContext = new SubVideoContext()
                {
                    header = new MediaHeader(true),
                    crop = new RECTF() { left = 0, right = 1, top = 0, bottom = 1 }
                };
                subVideoContext.header.start = 0; subVideoContext.header.end = (float)TimeOfDuration.TotalSeconds - (float)item.Delay;
                subVideoContext.offset = (float)TimeOfStartFrame.Value.TotalSeconds + (float)item.Delay;
                // Converts pixels to 0–1 fractions of size. A 192-pixel-wide rect at left 96 in a
                // 1920-wide frame gives left 0.05 and right 0.15.
                subVideoContext.rect = new RECTF() { left = (float)(rect.Left / size.Width), top = (float)(rect.Top / size.Height), right = (float)((rect.Left + rect.Width) / size.Width), bottom = (float)((rect.Top + rect.Height) / size.Height) };
                if (item is SegmentVideo)
                {
                    // A blank ZipName resolves the video under ResourceDir; otherwise it resolves
                    // under Folder\ZipName. The mask path appends "mask.mp4" directly to this path
                    // with no separator.
                    var path = String.IsNullOrWhiteSpace((item as SegmentVideo).ZipName) ? Path.GetFullPath(Path.Combine(App.ResourceDir, (item as SegmentVideo).Video)) : Path.Combine(DescriptionText.Folder, (item as SegmentVideo).ZipName, (item as SegmentVideo).Video);
                    if (item is SegmentColorVideo)
                    {
                        // Colour videos draw the fill colour, with '#' replaced by '|', through
                        // the mask of the video path.
                        subVideoContext.header.path = (item as SegmentColorVideo).FillColor.Replace("#", "|");
                        subVideoContext.maskpath = TimelineBuilder.UTF8ByteValue(path + "mask.mp4");
                        subVideoContext.maskrect = subVideoContext.rect;
                    }
                    else
                    {
                        // A plain video with a fill colour is drawn as that colour; otherwise the
                        // video file itself is used. Either way the mask is applied.
                        if (!string.IsNullOrEmpty((item as SegmentVideo).FillColor))
                        {
                            subVideoContext.header.path = (item as SegmentVideo).FillColor.Replace("#", "|");
                        }
                        else {
                            subVideoContext.header.path = path;
                        }
                        subVideoContext.maskpath = TimelineBuilder.UTF8ByteValue(path + "mask.mp4");
                        subVideoContext.maskrect = subVideoContext.rect;
                    }

                }
                else
                {
                    // Any other segment uses its watermark file path.
                    subVideoContext.header.path = watermark.Path;
                }
                if (item.Motion.ToString() != "None")
                {
                    // The shader text is passed to native code as an unmanaged ANSI string. Roll
                    // motions last the whole item; other motions use MotionDuration capped at 4 s,
                    // so 6 becomes 4 and 2.5 stays 2.5.
                    var motion = MotionConvert.TextMotion(item.Motion, "Shader2");
                    bool isRoll = item.Motion.ToString().Contains("Roll");
                    subVideoContext.motion = new MotionContext()
                    {
                        content = Marshal.StringToHGlobalAnsi(motion),
                        start = 0,
                        end = isRoll ? (float)TimeOfDuration.TotalSeconds :
                        ((float)item.MotionDuration <= 4 ? (float)item.MotionDuration : 4)
                    };
                }
                return subVideoContext;
            }).ToArray();
            // In any non-default state, the timeline returns without sub-video tracks or
            // TimelineSet, though a single preview's VideoTrack is already set. Segments are
            // flagged as being edited only in the Normal state.
            if (State.Value != default(EditState))
            {
                TextContexts = new SubVideoContext[0];
                if (State.Value == EditState.Normal)
                {
                    (this.DescriptionBase.Value as DescriptionText).Items.ForEach(segment =>
                    {
                        segment.IsInEditing.Value = true;
                    });
                }
                return timeLine;
            }
            else
            {
                (this.DescriptionBase.Value as DescriptionText).Items.ForEach(segment =>
                {
                    segment.IsInEditing.Value = false;
                });
            }
            TextContexts = textContexts;
            if (previewType == PreviewType.Single)
            {
                // An empty caption maps to colour 0. The checked block makes an out-of-range frame
                // rate or size throw OverflowException instead of wrapping.
                int color = String.IsNullOrEmpty(descriptionText.Caption) ? 0 : Common.Color16ToInt(descriptionText.Caption);
                checked { MediaLib.TimelineSet((int)TrackBasedObject.FrameRate.Value, (int)size.Width, (int)size.Height, 0, 0, color, false, ""); }
                // Only single previews attach the sub-video track. A Full preview exposes the
                // contexts through TextContexts alone.
                timeLine.SubVideoTrack = textContexts;
            }
            return timeLine;
        }


    }
}
