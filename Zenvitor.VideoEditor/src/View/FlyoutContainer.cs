/*
 * Provides one shared side panel that edits whatever model is passed to Show, logs usage data, and
 * either keeps or rolls back the edits when it closes. Show closes any open session through
 * CloseDialogCommand and starts an undo group with BeginCancel. It then records starting values
 * (color adjustments, audio effect, voice setting, green screen copy, text style) and sets which
 * buttons are visible. The close handler branches on the command parameter: "OK" compares those
 * starting values with the edited model, uploads usage events and saves settings, while "Cancel"
 * rolls back through App.ActionManager.Cancel and restores them. Both branches end with EndCancel,
 * hiding the panel and clearing its DataContext.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.SubtitleEdit;
using Zenvitor.VideoEditor.ViewModel;
using MahApps.Metro.Controls;
using ServiceStack;
using Xceed.Wpf.Toolkit.Core.Utilities;
using MediaItem = Zenvitor.VideoEditor.Model.Track.MediaItem;

namespace Zenvitor.VideoEditor.View
{
    /// <summary>
    /// FlyoutContainer.xaml 的交互逻辑
    /// </summary>
    internal partial class FlyoutContainer : Flyout
    {
        /// <summary>
        /// Backing field for Instance; it is created on first access and then reused, so every Show
        /// and close goes through the same panel.
        /// </summary>
        private static FlyoutContainer instance;
        /// <summary>
        /// Contrast, Saturation, Brightness, Hue, Highlights and Shadows hold the item's converted
        /// color values as Show found them; the "OK" branch compares each one with the item's
        /// current value to tell which adjustments changed.
        /// </summary>
        public int Contrast { get; set; }

        public int Saturation { get; set; }

        public int Brightness { get; set; }

        public int Hue { get; set; }

        public int Highlights { get; set; }

        public int Shadows { get; set; }

        public int Light { get; set; }

        public int Sharpen { get; set; }

        /// <summary>
        /// Copy of the item's voice setting taken in Show for audio and video items; "OK" compares
        /// against it and "Cancel" writes it back.
        /// </summary>
        public bool IsVoiceHeighten { get; set; }

        /// <summary>
        /// The track item the panel was opened for, passed as trackItem to Show; the close handler
        /// uses it to rebuild the text preview and to restore the green screen on cancel.
        /// </summary>
        public object TrackItemDataContext {get;set;}

        /// <summary>
        /// Audio effect type of a MediaItem as it was when Show ran; "OK" logs a change against it
        /// and "Cancel" puts it back.
        /// </summary>
        public int AudioEffectType { get; set; }

        /// <summary>
        /// Detached copy of the text description made in Show by a JSON round trip, so later edits
        /// to the live object leave it unchanged; JudgeTextFrontChange compares against it, and
        /// both close branches reset it to null.
        /// </summary>
        public DescriptionBase FrontDescriptionBase { get; set; }
        #region Commands

        /// <summary>
        ///     Opens the Dialog
        /// </summary>
        public static RoutedCommand OpenDialogCommand = new RoutedCommand();

        /// <summary>
        ///     Closes the Dialog
        /// </summary>
        public static RoutedCommand CloseDialogCommand { get; } = new RoutedCommand();

        #endregion
        /// <summary>
        /// Starts closed and binds CloseDialogCommand to this panel, so Execute(null, Instance) in
        /// Show reaches CloseDialogHandler.
        /// </summary>
        public FlyoutContainer()
        {
            this.InitializeComponent();
            this.IsOpen = false;
            this.CommandBindings.Add(new CommandBinding(CloseDialogCommand,
                this.CloseDialogHandler));
            // Watches DataContext so that an outgoing Crop is committed whenever the panel is
            // given other data or cleared on close.
            DataContextChanged += FlyoutContainer_DataContextChanged;
        }

        private void FlyoutContainer_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only the previous value matters: when a Crop is replaced by anything, including the
            // null set at the end of CloseDialogHandler, its SubmitChange runs.
            if (e.OldValue is Crop)
            {
                (e.OldValue as Crop).SubmitChange();
            }
        }

        /// <summary>
        /// 单例
        /// </summary>
        public static FlyoutContainer Instance
        {
            // Created lazily on the first read of this property.
            get
            {
                if (instance == null)
                {
                    instance = new FlyoutContainer();
                }
                return instance;
            }
        }
        /// <summary>
        /// 判断是否是字幕属性
        /// </summary>
        public static bool IsSubitleItem { get; set; }
        /// <summary>
        /// Looks up the title thumb by name before base.OnApplyTemplate runs and hides it; Hidden
        /// keeps its layout space, unlike Collapsed.
        /// </summary>
        public override void OnApplyTemplate()
        {
            var titleThumb = VisualTreeHelperEx.FindDescendantByName(this, "PART_WindowTitleThumb") as UIElement;
            if (titleThumb != null)
            {
                titleThumb.Visibility = Visibility.Hidden;
            }
            base.OnApplyTemplate();
        }

        /// <summary>
        /// 绿幕备份（用于撤销操作）
        /// </summary>
        public static GreenCurtainItem BackupGreenCurtain { get; set; }

        /// <summary>
        /// Runs for the Cancel and OK buttons (Parameter "Cancel" or "OK") and for the internal
        /// close from Show (Parameter null). Steps before the Handled check happen on every close;
        /// the parameter branch only runs for an unhandled event.
        /// </summary>
        private async void CloseDialogHandler(object sender, ExecutedRoutedEventArgs executedRoutedEventArgs)
        {
            // Cleared at the start of every close; Show sets it again only when the new data is a
            // SubtitleItem.
            IsSubitleItem = false;
            if (this.DataContext is DescriptionText || this.DataContext is ImageItem || this.DataContext is FrameImageItem)
            {
                // Text and image items drive the designer surface, so it is emptied whenever their
                // panel closes.
                ViewModelLocator.Instance.WindowMain.DesignerSource.Value = null;
            }
            var mediaItem = this.DataContext as MediaItem;
            if (mediaItem != null)
            {
                // When saving, each MediaItem records its speed, and its subclasses add more
                // records in turn: color values for video track items, main picture motion for
                // video images, and mask, motion and speed for the narrower image types.
                if (executedRoutedEventArgs.Parameter?.ToString() == "OK")
                {
                    mediaItem.MediaItemBehavior.SoundVideo.SetData("Speed", (double)mediaItem.Speed.Value);//保存速度
                    VideoTrackBaseItem videoTrackBaseItem = this.DataContext as VideoTrackBaseItem;
                    if(videoTrackBaseItem != null)
                    {
                        videoTrackBaseItem.MediaItemBehavior.ColorMatching.SetData((double)videoTrackBaseItem.ConvertHue, //保存色彩调节
                            (double)videoTrackBaseItem.ConvertCont, (double)videoTrackBaseItem.ConvertBright, (double)videoTrackBaseItem.ConvertSat);
                        VideoImageItem videoImageItem = this.DataContext as VideoImageItem;
                        if (videoImageItem != null)
                        {
                            videoImageItem.MediaItemBehavior.MaskMotion.SetData("MainPictureMotion", videoImageItem.Motion.Value.Name);//保存主画面动画
                        }
                    }
                    ImageItem imageItem = this.DataContext as ImageItem;
                    if(imageItem != null)
                    {
                        imageItem.MediaItemBehavior.MaskMotion.SetData("PictureMask", imageItem.Mask.Value.Name);//保存副画面蒙版
                        imageItem.MediaItemBehavior.MaskMotion.SetData("VicePictureMotion", imageItem.Motion.Value.Name);//保存副画面动画
                    }
                    FrameImageItem frameImageItem = this.DataContext as FrameImageItem;
                    if(frameImageItem != null)
                    {
                        frameImageItem.MediaItemBehavior.MaskMotion.SetData("VideoMask", frameImageItem.Mask.Value.Name);//保存视频画外音蒙版
                        frameImageItem.MediaItemBehavior.SoundVideo.SetData("Speed", (double)frameImageItem.Speed.Value);//保存倍速
                    }
                }
            }
            // A recording session is stopped whenever its panel closes, whichever button was used.
            var recordContent = this.DataContext as RecordContent;
            if (recordContent != null)
            {
                recordContent.RecordCommand.Execute("Stop");
            }
            if (ViewModelLocator.Instance.AreaOperating.IsDraw)
            {
                ViewModelLocator.Instance.AreaOperating.ResetDrawType();
            }
            // An event that is already handled stops here, after the shared cleanup above but
            // before the OK/Cancel work and before the panel is hidden.
            if (executedRoutedEventArgs == null || executedRoutedEventArgs.Handled)
            {
                return;
            }
            // A null parameter, as sent by Show, matches neither case, so only the final steps
            // after the switch run.
            switch (executedRoutedEventArgs.Parameter?.ToString())
            {
                case "OK":
                    // Compares each starting value with the current converted value as an int and
                    // logs one "color_sureed" event per changed adjustment; text items inside
                    // video are left out, as Show does when it records these values.
                    if (this.DataContext is MediaExtensionItem && !(this.DataContext is Model.Track.VideoTextItem))
                    {
                        MediaExtensionItem item = this.DataContext as MediaExtensionItem;
                        if (Hue != (int) item.ConvertHue)
                        {
                            BehaviorHelper.FunctionUsing.SetData("color_sureed", "hue");
                        }
                        if (Contrast != (int) item.ConvertCont)
                        {
                            BehaviorHelper.FunctionUsing.SetData("color_sureed", "contracst");
                        }
                        if (Brightness != (int) item.ConvertBright)
                        {
                            BehaviorHelper.FunctionUsing.SetData("color_sureed", "brightness");
                        }
                        if (Saturation != (int) item.ConvertSat)
                        {
                            BehaviorHelper.FunctionUsing.SetData("color_sureed", "saturation");
                        }
                        if (Highlights != (int) item.ConvertHighlights)
                        {
                            BehaviorHelper.FunctionUsing.SetData("color_sureed", "highlight");
                        }
                        if (Shadows != (int) item.ConvertShadows)
                        {
                            BehaviorHelper.FunctionUsing.SetData("color_sureed", "shadow");
                        }
                    }
                    // ConfigFiles holds the last saved background and GlobalVariable the one being
                    // edited; a save logs the difference and then copies the edited values into
                    // ConfigFiles, which Cancel uses to restore them.
                    if (this.DataContext is VideoImageItem || this.DataContext is VideoItem)//判断当前为颜色设置操作
                    {
                        // A change of mode logs a code: mode 0 logs the color value, mode 1 logs
                        // -1 and mode 2 logs -2. For example, switching from color to transparent
                        // logs "-1".
                        if (Globals.ConfigFiles.BackgroundSelect != Globals.GlobalVariable.Instance.BackgroundSelect)
                        {
                            int backgroundType = 0;
                            switch (Globals.GlobalVariable.Instance.BackgroundSelect)
                            {
                                case 0: backgroundType = Globals.GlobalVariable.Instance.BackgroundColor; break;//选择的是背景颜色
                                case 1: backgroundType = -1; break;//选择的是背景透明
                                case 2: backgroundType = -2; break;//选择的是背景图片
                            }
                            BehaviorHelper.FunctionUsing.SetData("background_color", backgroundType.ToString());
                        }
                        else if (Globals.GlobalVariable.Instance.BackgroundSelect == 0 && Globals.ConfigFiles.BackgroundColor != Globals.GlobalVariable.Instance.BackgroundColor)
                        {
                            BehaviorHelper.FunctionUsing.SetData("background_color", Globals.GlobalVariable.Instance.BackgroundColor.ToString());
                        }
                        else if (Globals.GlobalVariable.Instance.BackgroundSelect == 2 && Globals.ConfigFiles.BackgroundPictureOriginal != Globals.GlobalVariable.Instance.BackgroundPictureOriginal)
                        {
                            BehaviorHelper.FunctionUsing.SetData("background_color", "-2");
                        }
                        Globals.ConfigFiles.BackgroundColor = Globals.GlobalVariable.Instance.BackgroundColor;
                        Globals.ConfigFiles.BackgroundSelect = Globals.GlobalVariable.Instance.BackgroundSelect;
                        Globals.ConfigFiles.BackgroundPictureOriginal = Globals.GlobalVariable.Instance.BackgroundPictureOriginal;
                        Globals.ConfigFiles.BackgroundPicturePath = Globals.GlobalVariable.Instance.BackgroundPicturePath;
                    }
                    if (this.DataContext is DescriptionText)
                    {
                        // Logs font, style and spacing differences against the copy taken in Show.
                        JudgeTextFrontChange(this.DataContext as DescriptionText, FrontDescriptionBase as DescriptionText);
                        //文字透明度修改操作
                        int opacityChangeCount
                            = (this.DataContext as DescriptionText).Items.OfType<SegmentText>().Where(o => !o.TextOpacityTemp.Equals(o.TextOpacity.Value)).Count();
                        if (opacityChangeCount > 0)
                        {
                            BehaviorHelper.FunctionUsing.SetData("text_opacity_sureed", opacityChangeCount.ToString());
                        }
                        if ((this.DataContext as DescriptionText).CopyStyleToAll.Value)
                        {
                            // When applying the style to all items fails, the event is marked
                            // handled and the method returns before the shared close steps, so the
                            // panel stays open with its data.
                            if (!await ViewModelLocator.Instance.AreaOperating.CopyOneStyleToAll(this.DataContext as DescriptionText))
                            {
                                executedRoutedEventArgs.Handled = true;
                                return;
                            }
                        }
                    }
                    if (this.DataContext is AudioItem || this.DataContext is VideoItem || this.DataContext is FrameImageItem)
                    {
                        var mediaitem = this.DataContext as MediaItem;
                        // Logs a voice setting change for audio and video items, naming which
                        // editor was used; other media types that reach this block log nothing.
                        if (this.IsVoiceHeighten != mediaitem.IsVoiceHeighten)
                        {
                            if (this.DataContext is AudioItem)
                            {
                                BehaviorHelper.FunctionUsing.SetData("voice_heighten", "musicEditor");
                            }
                            else if (this.DataContext is VideoItem)
                            {
                                BehaviorHelper.FunctionUsing.SetData("voice_heighten", "videoEditor");
                            }
                        }
                    }
                    if (this.DataContext is SubtitleItem)
                    {
                        var subsitleitem = this.DataContext as SubtitleItem;
                        var descriptionText = subsitleitem.DescriptionBase.Value as DescriptionText;
                        // Runs outside undo history: it rebuilds a DescriptionText from the
                        // subtitle's model, makes every text segment a subtitle segment with
                        // placeholder text "Subtitle", makes that the default subtitle style, and
                        // writes the model's JSON to SubtitlePath.
                        App.ActionManager.RunWithOutUndo(() =>
                        {
                            var descriptionTextModel = descriptionText.GetDescriptionTextModel();
                            var jsonString = descriptionTextModel.JsonToString();

                            var newDescriptionText = new DescriptionText(descriptionTextModel);
                            if (newDescriptionText != null)
                            {
                                newDescriptionText.Items.OfType<SegmentText>().ForEach(o =>
                                {
                                    o.TrackType = Model.Track.TrackType.Subtitle;
                                    o.Text.Value = "Subtitle";
                                });
                                SubtitleSource.Instance.DefultDescriptionTextStyle = newDescriptionText;
                                File.WriteAllText(SubtitleSource.Instance.SubtitlePath, jsonString);
                            }
                        });
                        ViewModelLocator.Instance.WindowMain.DesignerSource.Value = null;
                    }
                    if (this.DataContext is GreenCurtainItem)
                    {
                        //保存绿幕
                        BehaviorHelper.GreenCurtain.SetData("save_green_curtain_effect", 1);
                    }
                    //保存字体样式
                    if (this.DataContext is TextItem)
                    {
                        // The text item's DescriptionBase is compared against the same starting
                        // copy used for description text.
                        JudgeTextFrontChange((this.DataContext as TextItem)?.DescriptionBase.Value as DescriptionText,
                            FrontDescriptionBase as DescriptionText);
                    }

                    // Text and subtitle edits reset the cached ASS through MediaLib, then rebuild
                    // the preview from the text item of TrackItemDataContext, passing true; the
                    // Cancel branch passes false.
                    if (this.DataContext is DescriptionText || this.DataContext is SubtitleItem)
                    {
                        MediaLib.SetCacheAss("");
                        AssCommon.SetPreviewAss(AssCommon.GetTextItem(TrackItemDataContext as TrackItem), true);
                    }
                    if (this.DataContext is Mosaic)
                    {
                        Dictionary<object, object> data = new Dictionary<object, object>();
                        // Lists the Type of every mosaic region to count each type. For example,
                        // types [0, 0, 2] upload type_0 = 2, type_1 = 0, type_2 = 1 and sum = 3;
                        // nothing is uploaded when there are no regions.
                        List<int> count = (this.DataContext as Mosaic).Items.Select(o => o.Type.Value).ToList();
                        if (count.Count > 0)
                        {
                            data.Add("mosaic_type_0", count.Where(o => o == 0).Count());
                            data.Add("mosaic_type_1", count.Where(o => o == 1).Count());
                            data.Add("mosaic_type_2", count.Where(o => o == 2).Count());
                            data.Add("mosaic_type_sum", count.Count());
                            BehaviorHelper.UploadBehavior(data);
                        }
                    }
                    if (this.DataContext is MediaItem)
                    {
                        // Logs the new audio effect type only when it differs from the value
                        // recorded by Show.
                        int currentAudioEffectType = (this.DataContext as MediaItem).CurrentAudioEffectType.Value;
                        if (AudioEffectType != currentAudioEffectType)
                        {
                            BehaviorHelper.FunctionUsing.SetData("sound_effect_type", currentAudioEffectType.ToString());
                        }
                    }
                    // The starting copy is dropped so a later Show does not compare against stale
                    // text.
                    FrontDescriptionBase = null;
                    AssCommon.IsSubtitleRefresh = false;
                    break;
                case "Cancel":
                    // CanExcuteAss is false only while ActionManager.Cancel rolls back the edits
                    // made since BeginCancel in Show, and is set back to true right after.
                    AssCommon.CanExcuteAss = false;
                    App.ActionManager.Cancel();
                    AssCommon.CanExcuteAss = true;
                    // Puts the edited background back to the saved values, the reverse of the copy
                    // done on save.
                    if (this.DataContext is VideoImageItem || this.DataContext is VideoItem)
                    {
                        Globals.GlobalVariable.Instance.BackgroundColor = Globals.ConfigFiles.BackgroundColor;
                        Globals.GlobalVariable.Instance.BackgroundSelect = Globals.ConfigFiles.BackgroundSelect;
                        Globals.GlobalVariable.Instance.BackgroundPictureOriginal = Globals.ConfigFiles.BackgroundPictureOriginal;
                        Globals.GlobalVariable.Instance.BackgroundPicturePath = Globals.ConfigFiles.BackgroundPicturePath;
                    }
                    if (this.DataContext is AudioItem || this.DataContext is VideoItem)
                    {
                        (this.DataContext as MediaItem).IsVoiceHeighten = IsVoiceHeighten;
                    }
                    if (this.DataContext is GreenCurtainItem)
                    {
                        //取消绿幕
                        (Instance.TrackItemDataContext as MediaItem).GreenCurtainItem = BackupGreenCurtain.ToJson().FromJson<GreenCurtainItem>();
                    }
                    if (this.DataContext is DescriptionText)
                    {
                        // For text on a text track or inside video, the preview is rebuilt from
                        // the item being edited, passing false.
                        if (TrackItemDataContext is TextItem || TrackItemDataContext is VideoTextItem)
                        {
                            AssCommon.SetPreviewAss(AssCommon.GetTextItem(TrackItem.EditingItem.Value), false);
                        }
                    }
                    if (this.DataContext is MediaItem)
                    {
                        (this.DataContext as MediaItem).CurrentAudioEffectType.Value = AudioEffectType;
                    }
                    FrontDescriptionBase = null;
                    AssCommon.IsSubtitleRefresh = false;
                    break;
            }
            // Closes the undo group opened in Show; it runs after OK, Cancel and the internal null
            // close alike.
            App.ActionManager.EndCancel();
            Instance.IsOpen = false;
            // Clearing DataContext also fires FlyoutContainer_DataContextChanged, which commits a
            // Crop that was being edited.
            Instance.DataContext = null;
            SubtitleSource.Instance.CurrentSubtitleEditor = null;
            executedRoutedEventArgs.Handled = true;
        }
        /// <summary>
        /// 展示对应Flayout
        /// </summary>
        /// <param name="Data">控件对应的Model</param>
        /// <param name="canreset">是否可以重置</param>
        /// <param name="trackItem">轨道元素</param>
        /// <param name="cancancel">展示取消按钮</param>
        /// <param name="cansave">展示保存按钮</param>
        /// <param name="savebtnname">保存按钮名称</param>
        public static void Show(object Data, bool canreset = false, object trackItem = null, bool cancancel = true
            , bool cansave = false, string savebtnname = "")
        {
            // Opens the panel for Data. Moving between two subtitles keeps the current session;
            // any other call first closes the open session and starts a new undo group.
            Globals.GlobalVariable.Instance.AddMaterialTimes.Clear();
            ViewModelLocator.Instance.AreaOperating.ResetDrawType();
            // The close and new BeginCancel are skipped only when both the new and the current
            // data are SubtitleItem, so a subtitle editor can switch lines without ending its undo
            // group.
            if (!(Data is SubtitleItem) || !(Instance.DataContext is SubtitleItem))
            {
                // Parameter null takes neither the OK nor the Cancel branch, so the earlier
                // session is neither saved nor rolled back here, only ended and cleared.
                CloseDialogCommand.Execute(null, Instance);
                Thread.Sleep(100);//解决字幕界面保存无效的问题
                App.ActionManager.BeginCancel();
            }
            // DataContext is still set here only when the close above was skipped, that is, when
            // moving from one subtitle to another; the text differences of the outgoing subtitle
            // are logged before it is replaced.
            if (Instance.FrontDescriptionBase != null && Instance.DataContext != null)
            {
                if (Instance.DataContext is DescriptionText || Instance.DataContext is SubtitleItem)
                {
                    var descriptionCxt = (Instance.DataContext is DescriptionText) ? Instance.DataContext as DescriptionText :
                        (Instance.DataContext as SubtitleItem).DescriptionBase.Value as DescriptionText;
                    Instance.JudgeTextFrontChange(descriptionCxt, Instance.FrontDescriptionBase as DescriptionText);
                }
            }
            // An empty mosaic gets one region at once so the panel always has something to edit.
            if (Data is Mosaic && (Data as Mosaic).Items.Count == 0)//马赛克数量为空，添加一个新的
            {
                (Data as Mosaic).AddCommand.Execute();
            }
            if (Data is MediaItem)
            {
                Instance.AudioEffectType = (Data as MediaItem).CurrentAudioEffectType.Value;
            }
            // Cancel puts this copy back on the clip.
            if (Data is GreenCurtainItem)
            {
                // A JSON round trip gives a separate copy, so edits to the live item do not reach
                // the backup.
                BackupGreenCurtain = Data.ToJson().FromJson<GreenCurtainItem>();
            }
            if (Data is SubtitleItem)
            {
                (Data as SubtitleItem).IsQuickTipShow = false;
                SubtitleSource.Instance.CurrentSubtitleEditor = Data as SubtitleItem;
                IsSubitleItem = true;//字幕入口
                // Keeps a detached copy of the subtitle's description for later comparison, the
                // same way as for description text below.
                Instance.FrontDescriptionBase = (Data as SubtitleItem).DescriptionBase.Value.JsonToString().JsonFromString<DescriptionText>();
            }
            else
            {
                SubtitleSource.Instance.CurrentSubtitleEditor = null;
            }
            if (Data is DescriptionText)
            {
                Instance.FrontDescriptionBase = Data.JsonToString().JsonFromString<DescriptionText>();
            }
            // A custom save button label is applied only outside the subtitle entry, which uses
            // the separate savebt2 button.
            if (cansave && !String.IsNullOrEmpty(savebtnname) && !IsSubitleItem)
            {
                Instance.savebt.Content = savebtnname;
            }
            Instance.DataContext = Data;
            Instance.TrackItemDataContext = trackItem;
            Instance.IsOpen = true;
            Instance.resetbt.Visibility = canreset ? Visibility.Visible : Visibility.Collapsed;
            Instance.cancelbt.Visibility = cancancel ? Visibility.Visible : Visibility.Collapsed;
            // IsSubitleItem is true here only when Data is a SubtitleItem, because the close call
            // cleared it and only the subtitle branch sets it; it picks between savebt and savebt2
            // and controls the apply-to-all box and the subtitle button.
            Instance.savebt.Visibility = cansave && !IsSubitleItem ? Visibility.Visible : Visibility.Collapsed;
            Instance.savebt2.Visibility = cansave && IsSubitleItem ? Visibility.Visible : Visibility.Collapsed;
            instance.useToAllCb.Visibility = cansave && !IsSubitleItem ? Visibility.Visible : Visibility.Collapsed;
            Instance.subtitleButton.Visibility = IsSubitleItem ? Visibility.Visible : Visibility.Collapsed;
            // Records the converted color values as ints for the OK comparison; for example, a
            // ConvertHue of 12.7 is stored as 12.
            if (Data is MediaExtensionItem && !(Data is Zenvitor.VideoEditor.Model.Track.VideoTextItem))
            {
                var mediaextenitem = Data as MediaExtensionItem;
                Instance.Hue = (int)mediaextenitem.ConvertHue;
                Instance.Contrast = (int)mediaextenitem.ConvertCont;
                Instance.Brightness = (int)mediaextenitem.ConvertBright;
                Instance.Saturation = (int)mediaextenitem.ConvertSat;
                Instance.Highlights = (int)mediaextenitem.ConvertHighlights;
                Instance.Shadows = (int)mediaextenitem.ConvertShadows;
                Instance.Light = mediaextenitem.Light;
                Instance.Sharpen = mediaextenitem.Sharpen;
            }
            if (Data is AudioItem || Data is VideoItem)
            {
                // The voice setting is recorded only for audio and video items, matching the
                // restore done on Cancel.
                Instance.IsVoiceHeighten = (Data as MediaItem).IsVoiceHeighten;
            }
            OperatingViewModel.IsExecuteEdit = false;
        }
        /// <summary>
        /// 判断文字是否改变
        /// </summary>
        /// <param name="descriptionText"></param>
        /// <param name="frontDescriptionText"></param>
        public void JudgeTextFrontChange(DescriptionText descriptionText, DescriptionText frontDescriptionText)
        {
            // Compares each segment of the edited text with the segment at the same position in
            // the starting copy and uploads one event per changed property. Nothing is compared
            // when either side is null or when the segment counts differ.
            if (descriptionText != null && frontDescriptionText != null)
            {
                SegmentText[] segmentTexts = descriptionText.Items.OfType<SegmentText>().ToArray();
                SegmentText[] frontSegmentTexts = frontDescriptionText.Items.OfType<SegmentText>().ToArray();
                if (segmentTexts.Count() == frontSegmentTexts.Count())
                {
                    for (int i = 0; i < segmentTexts.Count(); i++)
                    {
                        if (frontSegmentTexts[i].FontFamily.Value != null)
                        {
                            // The last family name, or an empty string when there is none, is the
                            // value compared and uploaded; the check is skipped when the starting
                            // segment has no font.
                            string fontFamilyName = segmentTexts[i].FontFamily.Value.FamilyNames.Values.LastOrDefault() ?? "";
                            if ((frontSegmentTexts[i].FontFamily.Value.FamilyNames.Values.LastOrDefault() ?? "") != fontFamilyName)
                            {
                                BehaviorHelper.UploadBehavior("textFontFamilys", fontFamilyName);
                            }
                        }
                        if (segmentTexts[i].SelectedTextStyle.Value != null && (frontSegmentTexts[i].SelectedTextStyle.Value != null))
                        {
                            string textStyleName = segmentTexts[i].SelectedTextStyle.Value.Name;
                            if (frontSegmentTexts[i].SelectedTextStyle.Value.Name != textStyleName)
                            {
                                // Custom styles are all reported as "CustomStyle" instead of by
                                // name.
                                if (segmentTexts[i].SelectedTextStyle.Value.IsCustom)
                                {
                                    BehaviorHelper.UploadBehavior("textStyles", "CustomStyle");
                                }
                                else
                                {
                                    BehaviorHelper.UploadBehavior("textStyles", textStyleName);
                                }
                            }
                        }
                        double textSpace = segmentTexts[i].TextSpace.Value, frontTextSpace = frontSegmentTexts[i].TextSpace.Value;
                        if (textSpace != frontTextSpace)
                        {
                            BehaviorHelper.UploadBehavior("textSpace", "1");
                        }
                        double lineSpace = segmentTexts[i].LineSpace.Value, frontLineSpace = frontSegmentTexts[i].LineSpace.Value;
                        if (lineSpace != frontLineSpace)
                        {
                            BehaviorHelper.UploadBehavior("lineSpace", "1");
                        }
                        // Top is only compared after a vertical adjustment; the flag is reset
                        // first, so the same adjustment is not logged again by a later comparison.
                        if (segmentTexts[i].IsAdjustVerticalPosition)   //点击过竖直调整
                        {
                            double top = segmentTexts[i].Top.Value, topOld = frontSegmentTexts[i].Top.Value;
                            segmentTexts[i].IsAdjustVerticalPosition = false;
                            if (top != topOld)
                            {
                                BehaviorHelper.UploadBehavior("textVerticalPosition", "1");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A click on the rectangle re-enables the editor through AreaOperating.
        /// </summary>
        private void Rectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ViewModelLocator.Instance.AreaOperating.SetEditorNotDisabled();
        }
    }
}
