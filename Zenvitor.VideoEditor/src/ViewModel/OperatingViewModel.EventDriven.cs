/*
 * Drives the main window's player in response to editing events. It rebuilds the whole-output
 * preview task and places the playhead, handles a pending click on a timeline item, and chooses
 * between a single-clip tool preview and a whole-output preview for the item being edited. It also
 * plays voice listening samples. The methods share PointPosition (the playhead in frames),
 * TotalWidth (the timeline width), the PlayerService entry keyed by the main window id, and the
 * subtitle state and preview type held in AssCommon. Whole-output playback goes through
 * PlayOutputVideo, which takes an InitSourceParam carrying the start position and play state.
 */
using Zenvitor.Infrastructure.Extension;
using Zenvitor.Media.FFMpeg;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.Services;
using Zenvitor.VideoEditor.SubtitleEdit;
using Zenvitor.VideoEditor.View;
using log4net;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SubtitleState = Zenvitor.VideoEditor.SubtitleEdit.SubtitleState;
using PreviewType = Zenvitor.VideoEditor.SubtitleEdit.PreviewType;


namespace Zenvitor.VideoEditor.ViewModel
{
    internal partial class OperatingViewModel : ReactiveObjectEx, IViewFor<PlayerService.PlayerServer>
    {
        private static readonly ILog AnotarLogger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Rebuilds the player task for the given output and restores the playhead; when the output
        /// is empty or yields no task, the player is cleared instead. When param is given it
        /// supplies the start position and play state; otherwise the current pointer and the
        /// player's own state are kept.
        /// </summary>
        private async Task EventDrivenAsync(OutputMedia outputMedia, InitSourceParam param = null)
        {

            // 预览时重置新创建的轨道的尺寸参数
            TrackItem.ItemRenderingSize.Value = TrackBasedObject.FrameSize.Value;
            // Refresh and validate the items first, since the emptiness test and Preview below
            // read them afterwards.
            outputMedia.UpdateMediaList();

            await outputMedia.CheckItemsValid().ConfigureAwait(false);

            if (outputMedia.IsEmpty?.Value != true)
            {
                AnotarLogger.Info("Preview Begin...");
                // A null task falls through to the same player reset as an empty output.
                ConvertTask task = outputMedia.Preview();
                if (task is not null)
                {
                    // TotalWidth is four thirds of the longest item, but never less than 480
                    // seconds' worth of frames. At 30 fps a 3000-frame output gives 4000 < 14400,
                    // so 14400; a 30000-frame output gives 40000.
                    double maxduration = outputMedia.Items.Max(o => o.TotalDuration);
                    var frameRate = Convert.ToDouble(TrackBasedObject.FrameRate.Value);
                    if (maxduration * 4 / 3 > 480 * frameRate)
                    {
                        TotalWidth = Convert.ToDouble(maxduration * 4 / 3);
                    }
                    else
                    {
                        TotalWidth = 480d * frameRate;
                    }
                    double position = 0;
                    bool playing;
                    // A param position of zero or less falls back to the current pointer.
                    if (param != null)
                    {
                        //  参数中拿到position，即 TrackItem.AbsoluteLeft；play状态
                        position = param.Position > 0 ? param.Position : this.PointPosition;
                        playing = param.Playing;
                    }
                    else
                    {
                        position = PointPosition;
                        // A null playing state, meaning no player state for this window, counts as
                        // paused.
                        playing = PlayerService.GetPlaying(ViewModelLocator.Instance.WindowMain.windowId) ?? false;
                    }
                    var editingItem = TrackItem.EditingItem.Value as TrackItem;
                    // If MathExt.IsClampNeqR passes for the playhead's offset from the edited
                    // item's left edge against that item's width, preview starts from the item's
                    // left edge. A TrackLeft of -1 skips this.
                    if (editingItem is not null && editingItem.TrackLeft.Value != -1 && MathExt.IsClampNeqR(Convert.ToInt64(position - editingItem.TrackLeft.Value), 0, Convert.ToInt64(editingItem.TrackWidth.Value)))
                    {
                        position = editingItem.TrackLeft.Value;
                    }
                    // Positions past the longest item are clamped to its end, and the visible
                    // pointer moves with them.
                    if (position > maxduration)
                    {
                        position = maxduration;
                        PointPosition = position;
                    }
                    try
                    {

                        // Convert.ToDecimal throws on NaN, so a NaN position is logged and
                        // replaced by 0.5 frames.
                        if (double.IsNaN(position))
                        {
                            AnotarLogger.Error($"ERROR : position NaN! position value = {position}, FrameRate value = {TrackBasedObject.FrameRate.Value}, maxduration={maxduration}");
                            position = 0.5;
                        }
                        // Positions are in frames: 90 frames at 30 fps is 3 s, sent as 3,000,000
                        // microseconds. A failure here is only logged, and the method still
                        // returns without resetting the player.
                        var positionMicroseconds = Convert.ToDecimal(position) / TrackBasedObject.FrameRate.Value * 1000000;
                        PlayerService.SetTask(ViewModelLocator.Instance.WindowMain.windowId, task, playing, true, Convert.ToInt64(positionMicroseconds));
                    }
                    catch (Exception e)
                    {
                        AnotarLogger.Error($"ERROR :position value = {position}, FrameRate value = {TrackBasedObject.FrameRate.Value},maxduration={maxduration} \n {e.ToString()} ");
                    }
                    return;
                }
            }

            // The player is cleared only if it exists for this window, shown by a non-null playing
            // state.
            if (PlayerService.GetPlaying(ViewModelLocator.Instance.WindowMain.windowId).HasValue)
            {
                outputMedia.MakeTimeLineEmpty();
                PlayerService.Reset(ViewModelLocator.Instance.WindowMain.windowId);
                PlayerService.SetImage(ViewModelLocator.Instance.WindowMain.windowId, null, null, false);

            }
            // Reads TotalWidth through the application dispatcher; the value read is discarded.
            await Application.Current.SafeInvokeAsync(() =>
            {
                return Dispatcher.CurrentDispatcher.Invoke(() => TotalWidth);
            });
        }

        #region async subject
        /// <summary>
        /// Handles a pending click recorded in _clickedItem and _deselectedItem. It widens the
        /// timeline to fit the output and then selects the clicked item.
        /// </summary>
        private async Task DesignableItemClickAsync()
        {


            TrackItem clickedTrackItem = null;

            if (_clickedItem != null)
            {
                clickedTrackItem = _clickedItem.Item2;
            }
            var deselectedItem = _deselectedItem;
            // Both fields are cleared right after being read, so each recorded click is handled
            // once.
            _clickedItem = null;
            _deselectedItem = null;

            var frameRate = TrackBasedObject.FrameRate.Value;

            try
            {
                // Widens only, never shrinks. A TotalWidth below 8 is left alone; one smaller than
                // four thirds of the output duration times the frame rate is raised to it, e.g. 60
                // at 25 fps gives 2000. A null Duration throws here and is only logged.
                if(TotalWidth >= 8 && TotalWidth < Convert.ToDouble(OutputMedia.Current.Value.Duration!.Value * frameRate * 4 / 3))
                {
                    TotalWidth = Convert.ToDouble(OutputMedia.Current.Value.Duration.Value * frameRate * 4 / 3);
                }

            }
            catch (Exception e) { AnotarLogger.Error($"MediaTotalWidth={TotalWidth}, ex = {e}");  }


            // Clicking the item that was just deselected does not reselect it.
            if (clickedTrackItem is not null && clickedTrackItem != deselectedItem)
            {
                await TrackItem.SelectThisCommand.Execute(clickedTrackItem);
            }
        }
        #endregion

        /// <summary>
        /// Sets up the preview for an item whose edit state changed; items outside the current
        /// output are ignored.
        /// </summary>
        private async Task SetOperationValueAsync(TrackItem trackItem)
        {
            if (OutputMedia.Current?.Value?.Contains(trackItem) != true)
            {
                return;
            }
            // An item that is not being edited (state None) previews the whole output, paused,
            // at the pointer, unless editing is disabled. The tool states below (crop, mosaic,
            // green screen, colour) preview the clip on its own.
            if (trackItem.State.Value == EditState.None)
            {
                if (!IsDisabledEditing)
                {
                    #region 轨道选中时，预览
                    var editingMedia = OutputMedia.Current.Value;
                    await PlayOutputVideo(editingMedia, new InitSourceParam("SetEditingTask", this.PointPosition, false));
                    #endregion
                }
                return;
            }
            // Every state other than None selects the item before the bounds conversion below can
            // bail out.
            await TrackItem.SelectThisCommand.Execute(trackItem);

            long trackleft;
            long trackRight;
            long ptrPosition;
            try
            {
                // The item bounds and pointer are converted to whole frames. A failed conversion,
                // such as an overflowing or NaN value, is logged and the preview is left
                // unchanged.
                trackleft = Convert.ToInt64(trackItem.AbsoluteLeft);
                trackRight = Convert.ToInt64(trackItem.AbsoluteLeft + trackItem.TrackWidth.Value);
                ptrPosition = Convert.ToInt64(this.PointPosition);
            }
            catch (Exception)
            {
                AnotarLogger.Warn($"SetEditingTask: {trackItem}{Environment.NewLine}{trackItem.AbsoluteLeft}, {trackItem.TrackWidth.Value}, {this.PointPosition}");
                return;
            }
            var outputMedia = OutputMedia.Current.Value;
            // InitSourceCRC stores a checksum of the serialized item list, type names included, as
            // it stands when the tool preview starts.
            InitSourceCRC = outputMedia.Items.JsonToString(true, true, Formatting.None, DefaultValueHandling.Ignore, TypeNameHandling.All).GetCRC();
            // When MathExt.IsClampNeqR fails for the pointer against the item's start and end, the
            // pointer moves to the item's start and the designer is shown at that frame.
            if (!MathExt.IsClampNeqR(ptrPosition, trackleft, trackRight))
            {
                this.PointPosition = trackleft;
                ViewModelLocator.Instance.WindowMain.SetDesignerSource(this.PointPosition);
            }
            // Video items in any state other than Normal, and every audio or zoom item, get a
            // single-clip preview.
            if ((trackItem is VideoTrackBaseItem && trackItem.State.Value != EditState.Normal) || ((trackItem is AudioItem || trackItem is ZoomTrackItem)))
            {
                if (trackItem is VideoTrackBaseItem)
                {
                    // The item's colour adjustment is handed to the media library before Preview
                    // below renders the clip.
                    var videoTrackItem = trackItem as VideoTrackBaseItem;

                    //显示调色效果
                    MediaLib.SetColorAdjustParamenter(new ColorAdjustContext()
                    {
                        sat = videoTrackItem.ConvertSat,
                        hue = videoTrackItem.ConvertHue,
                        bright = videoTrackItem.ConvertBright,
                        cont = videoTrackItem.ConvertCont,
                        highlights = videoTrackItem.ConvertHighlights,
                        shadows = videoTrackItem.ConvertShadows,
                    });




                }


                //显示绿幕
                if (trackItem.State.Value == EditState.GreenCurtain)
                {
                    var greenCurtainItem = (trackItem as VideoTrackBaseItem).GreenCurtainItem;
                    // When Color is -1 the default curtain colour is applied first; then the
                    // effect is enabled and its chroma key context is sent to the media library.
                    if (greenCurtainItem.Color == -1)
                    {
                        greenCurtainItem.CurtainColor = greenCurtainItem.DefultCurtainColor;
                    }

                    greenCurtainItem.UseEffect = true;
                    MediaLib.SetChromaParamenter(greenCurtainItem.GetChromeKeyContext());
                }

                // Single-clip previews clear the subtitle overlay, except for VideoTextItem, whose
                // overlay is not cleared.
                AssCommon.LastPreviewType = PreviewType.Single;
                if (!(trackItem is VideoTextItem))
                {
                    MediaLib.SetPreviewAss("");
                }
                trackItem.Preview();
                return;
            }

            // The designable-item branches repeat the single-clip setup for green screen, colour
            // adjustment, mosaic and crop, without pushing colour parameters.
            if (trackItem is DesignableMediaItem && trackItem.State.Value == EditState.GreenCurtain)
            {
                var greenCurtainItem = (trackItem as DesignableMediaItem).GreenCurtainItem;
                if (greenCurtainItem.Color == -1)
                {
                    greenCurtainItem.CurtainColor = greenCurtainItem.DefultCurtainColor;
                }

                greenCurtainItem.UseEffect = true;
                MediaLib.SetChromaParamenter(greenCurtainItem.GetChromeKeyContext());
                AssCommon.LastPreviewType = PreviewType.Single;
                MediaLib.SetPreviewAss("");
                trackItem.Preview();
                return;
            }

            if (trackItem is DesignableMediaItem && trackItem.State.Value == EditState.AdjustColor)
            {
                AssCommon.LastPreviewType = PreviewType.Single;
                MediaLib.SetPreviewAss("");
                trackItem.Preview();
                return;
            }
            if (trackItem is DesignableMediaItem)
            {
                if (trackItem.State.Value == EditState.Mosaic || trackItem.State.Value == EditState.Crop)
                {
                    AssCommon.LastPreviewType = PreviewType.Single;
                    MediaLib.SetPreviewAss("");
                    trackItem.Preview();
                    return;
                }
            }

            // With no tool preview, a pending subtitle action is consumed here. Its state is reset
            // to None first so it is handled once, then the player is paused and moved to the
            // pointer in seconds (frames divided by frame rate).
            if (AssCommon.SubtitleState == SubtitleState.Switch)
            {

                AssCommon.SubtitleState = SubtitleState.None;

                PlayerService.SetPlaying(ViewModelLocator.Instance.WindowMain.windowId, false);
                PlayerService.SetProgress(ViewModelLocator.Instance.WindowMain.windowId, Convert.ToDouble(Convert.ToDecimal(this.PointPosition) / TrackBasedObject.FrameRate.Value));
                return;
            }
            else if (AssCommon.SubtitleState == SubtitleState.Add)
            {
                AssCommon.SubtitleState = SubtitleState.None;

                PlayerService.SetPlaying(ViewModelLocator.Instance.WindowMain.windowId, false);
                PlayerService.SetProgress(ViewModelLocator.Instance.WindowMain.windowId, Convert.ToDouble(Convert.ToDecimal(this.PointPosition) / TrackBasedObject.FrameRate.Value));
                // Add also shows the item's subtitle overlay; a non-text item is passed as null.
                AssCommon.SetPreviewAss(trackItem as TextItem);
                return;
            }
            else if (AssCommon.SubtitleState == SubtitleState.ToText)
            {
                AnotarLogger.Info("SubtitleState.ToText start");
                AssCommon.SubtitleState = SubtitleState.None;

                // ToText refreshes the overlay and applies each converted subtitle to the editor.
                // It then reloads the output's convert task paused at the pointer, given in
                // microseconds as in EventDrivenAsync.
                AssCommon.SetPreviewAss(trackItem as TextItem, true);
                MediaItem.ToTextItems.ForEach(o =>
                {
                    AssCommon.SetSelfEditorValue(o as SubtitleItem);
                });

                var positionMicroseconds = Convert.ToDecimal(this.pointPosition) / TrackBasedObject.FrameRate.Value * 1000000;
                PlayerService.SetTask(ViewModelLocator.Instance.WindowMain.windowId, OutputMedia.Current.Value.MediaEditor.Out_Convert_task, false, true, Convert.ToInt64(positionMicroseconds));
                AnotarLogger.Info("SubtitleState.ToText end");
                return;
            }

            // Any other case plays the whole output from the pointer, paused.
            bool playing = false;
            await PlayOutputVideo(outputMedia, new InitSourceParam("SetEditingTask", this.PointPosition, playing));

        }

        /// <summary>
        /// Plays a cached listening sample named from the UI language (en when none is set) and the
        /// voice type, e.g. en10ListenTest.mp3 for language en and type 10.
        /// </summary>
        internal async Task TextToAudioByListenTest(int voiceType)
        {
            var path = Path.Combine(App.ListeningTestDir, (LanguageManager.Instance?.Current?.ShortName


                ?? "en") + voiceType + "ListenTest.mp3");
            if (File.Exists(path))
            {
                DescriptionFile listenTestFile = new(path);
                await PlayerService.PreviewAndPlayCommand.Execute(listenTestFile);
            }
            else
            {
                // Without the file, the sample sentence and voice name are picked by type; unknown
                // types keep the English sentence with voice Aixia.
                string data = "Welcome to Text to Speech";
                CancellationTokenSource source = new();
                var textToAudioPara = new Dictionary<string, string>();
                switch (voiceType)
                {
                    case 0:
                        data = "欢迎使用文字转语音";
                        textToAudioPara.Add("voice", "Aixia");
                        break;
                    case 1:
                        data = "欢迎使用文字转语音";
                        textToAudioPara.Add("voice", "Sicheng");
                        break;
                    case 2:
                        data = "欢迎使用文字转语音";
                        textToAudioPara.Add("voice", "Sitong");
                        break;
                    case 10:
                        data = "Welcome to Text to Speech";
                        textToAudioPara.Add("voice", "Luna");
                        break;
                    case 20:
                        data = "Welcome to Text to Speech";
                        textToAudioPara.Add("voice", "Luca");
                        break;
                    case 5:
                        data = "文字音声相互変換機能へようこそ";
                        textToAudioPara.Add("voice", "Tomoka");
                        break;
                    case 6:
                        data = "文字音声相互変換機能へようこそ";
                        textToAudioPara.Add("voice", "Tomoya");
                        break;
                    case 7:
                        data = "欢迎使用文字转语音";
                        textToAudioPara.Add("voice", "Shanshan");
                        break;
                    default:
                        textToAudioPara.Add("voice", "Aixia");
                        break;
                }

                // The duration parameter is the estimated speaking time for the sentence length,
                // rounded up to a whole number.
                var duration = Math.Ceiling(GlobalVariable.TextDurationCalculat(data.Length));
                if (textToAudioPara.ContainsKey("duration"))
                    textToAudioPara["duration"] = duration.ToString();
                else
                    textToAudioPara.Add("duration", duration.ToString());
                await Task.Run(async () =>
                {
                });
                // The file is checked again; if it still does not exist, an OK-only error dialog
                // is shown instead of playing.
                if (File.Exists(path))
                {
                    var descriptionfile = new DescriptionFile(path);
                    await PlayerService.PreviewAndPlayCommand.Execute(descriptionfile);
                }
                else
                {
                    DialogContainer dialog = new(new TextBlock
                    {
                        Width = 560,
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = TextAlignment.Center,
                        Text = LanguageManager.Instance["listening_test_Error"],
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    }, "", "Pop/pop-attribute", "");
                    dialog.DialogButton = DialogButton.OK;
                    dialog.Width = 682;
                    dialog.Height = 268;
                    await DialogHostHelper.Show(dialog);
                }
            }
        }
    }
}
