/*
 * Base class for recorders that pairs a per-instance Rec.Option set with the shared, static Rec
 * engine. The constructor fills default options. Subclasses implement DoRecording and usually call
 * CheckStatusBeforeDoRecording, then StartRecording. StartRecording refuses unless Rec.Status is
 * Idle, copies this instance's audio settings and config values onto the static Rec.Options, then
 * calls the overridable RecStart. Capability flags and toolbar or gripper hooks default to false
 * or do nothing, so subclasses override only what they support.
 */
using System;
using Zenvitor.Utils.Record;
using log4net;

namespace Zenvitor.VideoEditor.Model.Record
{
    /// <summary>
    /// Implements IRecord; every capability or UI hook here has a neutral default that subclasses
    /// can override.
    /// </summary>
    abstract class AbstractRecord : IRecord
    {
        /// <summary>
        /// The logger is static, so all recorder instances write under this single name.
        /// </summary>
        private static ILog AnotarLogger = LogManager.GetLogger("Zenvitor.VideoEditor.Model.Record.AbstractRecord");

        /// <summary>
        /// Each concrete recorder supplies its own start sequence here, returning whether recording
        /// began.
        /// </summary>
        public abstract bool DoRecording();
        
        /// <summary>
        /// Recording options.
        /// </summary>
        public Zenvitor.Utils.Record.Rec.Option RecOptions
        {
            // There is no setter, so callers change individual option fields on the instance
            // created below rather than replacing it.
            get { return recOptions; }
        }

        /// <summary>
        /// Field initializers run before the constructor body, so RecOptions is never null when
        /// SetSelfDefaultRecOptions runs.
        /// </summary>
        private Zenvitor.Utils.Record.Rec.Option recOptions = new Zenvitor.Utils.Record.Rec.Option();
        /// <summary>
        /// The four Support flags all default to false; a subclass opts in by overriding.
        /// </summary>
        public virtual bool SupportEdit { get { return false; } }
        public virtual bool SupportScreenshot { get { return false; } }
        public virtual bool SupportZoom { get { return false; } }
        public virtual bool SupportSpotLight { get { return false; } }


        /// <summary>
        /// RunInBackground and ResotoreInterface are both reset to false by the constructor.
        /// </summary>
        public bool RunInBackground { get; set; }
        public bool ResotoreInterface { get; set; }
        public string FileFormat { get; set; }
        public string ScreenDevice { get; set; }
        /// <summary>
        /// Tag is a free slot that nothing in this class reads.
        /// </summary>
        public object Tag { get; set; }

        public bool IsTrialLimited { get; set; }
        /// <summary>
        /// The constructor starts this at RecordCreateType.Unknown until a caller assigns it.
        /// </summary>
        public RecordCreateType CreateType { get; set; }

        // 是否显示悬浮工具条。
        public virtual bool ToolbarVisible { get { return false; } }
        /// <summary>
        /// The default does nothing, so calling it on a recorder without a toolbar is harmless.
        /// </summary>
        public virtual void ShowToolbar(bool show)
        { 
        }

        /// <summary>
        /// Virtual auto-property: a plain stored flag unless a subclass overrides it.
        /// </summary>
        public virtual bool HasMovingGripper
        {
            get;
            set;
        }

        // 隐藏划取框。
        public virtual void HideMovingGripper()
        {

        }
         
        /// <summary>
        /// The default ignores the coordinates; only subclasses that own a movable region act on
        /// them.
        /// </summary>
        public virtual void MoveRecRegionToLocation(int x, int y)
        {

        }

        // 跟 mainWindow的相交性。
        public virtual bool IntersectInterface
        {
            // Defaults to false, meaning no overlap with the main window is reported.
            get { return false; }
        }

        // 是否需要显示热键提示语。
        public virtual bool NeedShowHotkeyReminder
        {
            get
            {
                // By default no hotkey reminder is requested.
                return false;
            }
        }
        
        /// <summary>
        /// Stored for callers and subclasses; this class never invokes it, and it may stay null.
        /// </summary>
        public Action NotifyScreenshotSuccessHandler { get; set; }
        
        /// <summary>
        /// Defaults are applied before the flags are set, so a subclass constructor that runs
        /// afterward can still adjust either.
        /// </summary>
        public AbstractRecord()
        {
            SetSelfDefaultRecOptions();
            RunInBackground = false;
            ResotoreInterface = false;
            CreateType = RecordCreateType.Unknown;
        }
         
        /// <summary>
        /// 设置 录制选项 的默认值。
        /// </summary>
        protected void SetSelfDefaultRecOptions()
        {
            // An empty output path and an empty rectangle mean nothing is chosen yet; callers must
            // fill these before recording.
            RecOptions.OutputFile = "";
            RecOptions.RecordRect = System.Drawing.Rectangle.Empty;
            RecOptions.WatermarkText = "";
            // Manual stop is the default, so recording runs until it is stopped explicitly rather
            // than by duration.
            RecOptions.StopType = enumRecStopType.Manual;
        }

        /// <summary>
        /// 更新 开启录制时 选项的设置。
        /// 里面的 选项的值，子类可以根据情况重写。
        /// 目前，只能重新设置 RecOptions。
        /// </summary>
        protected void UpdateSelfRecOptions()
        {
            // Only logs the current priority and audio quality; it changes no option.
            string info = "Priority: {0}, AudioQuality: {1}.";
            AnotarLogger.InfoFormat(info, RecOptions.Priority.ToString(), RecOptions.AudioQuality.ToString());
        }

        /// <summary>
        /// 开启录制的具体实现。
        /// </summary>
        /// <returns></returns>
        protected bool StartRecording()
        {
            // Returns false without logging when the engine is busy; CheckStatusBeforeDoRecording
            // is the variant that logs.
            if (Zenvitor.Utils.Record.Rec.Status != enumRecStatus.Idle)
            {
                return false;
            }
             
            try
            {
                // The shared Rec.Options must hold this instance's audio settings before RecStart
                // runs; an exception thrown here, including a bitrate overflow, is caught below
                // and reported as false.
                SetAudioRecOptions();
                enumErrorCode ret = RecStart();
                // The enum is compared with 0, so any non-zero error code counts as failure.
                if (ret != 0)
                {
                    AnotarLogger.ErrorFormat("Error in starting recording, error {0}.", ret.ToString());
                    return false;
                }
                else
                    return true;
            }
            catch (Exception ex)
            {
                AnotarLogger.ErrorFormat("Failed to start recording, error: {0}", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Subclasses can override this to start the engine some other way while keeping the status
        /// check and option copying in StartRecording.
        /// </summary>
        protected virtual enumErrorCode RecStart()
        {
            return Zenvitor.Utils.Record.Rec.Start();
        }


        /*仅录制音频*/
        private void SetAudioRecOptions()
        {
            // Writes go to static engine options shared by all recorders, so whichever instance
            // starts last decides the settings.
            Zenvitor.Utils.Record.Rec.Options.AudioFormat = RecOptions.AudioFormat;
            Zenvitor.Utils.Record.Rec.Options.AudioInput = RecOptions.AudioInput;
            Zenvitor.Utils.Record.Rec.Options.AudioSystemDevice = RecOptions.AudioSystemDevice;
            Zenvitor.Utils.Record.Rec.Options.AudioSystemLevel = RecOptions.AudioSystemLevel;
            Zenvitor.Utils.Record.Rec.Options.AudioMicrophoneDevice = RecOptions.AudioMicrophoneDevice;
            Zenvitor.Utils.Record.Rec.Options.AudioMicrophoneLevel = RecOptions.AudioMicrophoneLevel;
            Zenvitor.Utils.Record.Rec.Options.AudioQuality = RecOptions.AudioQuality;
            // The comparison is exact and case-sensitive: only the string "True" turns boost on,
            // while "true" or null turns it off.
            Zenvitor.Utils.Record.Rec.Options.AudioMicrophoneBoost = Globals.ConfigFiles.RecAudioStronger == "True" ? true : false;
            // The one noise-reduction setting drives both the denoise option and voice activity
            // detection on the next line.
            Zenvitor.Utils.Record.Rec.Options.AudioMicrophoneDenoise = Setting.Instance.RecAudioNoiseReduction;
            Zenvitor.Utils.Record.RecAudio.SetVoiceActivityDetection(Setting.Instance.RecAudioNoiseReduction);
            // The configured value is multiplied by 1000, so 128 becomes 128000; checked
            // arithmetic throws OverflowException instead of wrapping, and StartRecording catches
            // it.
            Zenvitor.Utils.Record.Rec.Options.AudioBitrate = checked(Globals.ConfigFiles.RecAudioBitrate * 1000);
            // The output file and temp setting are copied even in this audio-only path, so
            // RecOptions.OutputFile must be set beforehand.
            Zenvitor.Utils.Record.Rec.Options.OutputFile = RecOptions.OutputFile;
            Zenvitor.Utils.Record.Rec.Options.SetTemp = RecOptions.SetTemp;
        }

        private void SetRealRecOptions()
        {
            Zenvitor.Utils.Record.Rec.Options.AudioFormat = RecOptions.AudioFormat;
            Zenvitor.Utils.Record.Rec.Options.AudioInput = RecOptions.AudioInput;
            Zenvitor.Utils.Record.Rec.Options.AudioSystemDevice = RecOptions.AudioSystemDevice;
            Zenvitor.Utils.Record.Rec.Options.AudioSystemLevel = RecOptions.AudioSystemLevel;
            Zenvitor.Utils.Record.Rec.Options.AudioMicrophoneDevice = RecOptions.AudioMicrophoneDevice;
            Zenvitor.Utils.Record.Rec.Options.AudioMicrophoneLevel = RecOptions.AudioMicrophoneLevel;
            Zenvitor.Utils.Record.Rec.Options.AudioQuality = RecOptions.AudioQuality;
            Zenvitor.Utils.Record.Rec.Options.MouseOptions.Enable = RecOptions.MouseOptions.Enable;
            Zenvitor.Utils.Record.Rec.Options.MouseOptions.AnimateMouseButtons = RecOptions.MouseOptions.AnimateMouseButtons;
            Zenvitor.Utils.Record.Rec.Options.MouseOptions.AnimateMouseClicks = RecOptions.MouseOptions.AnimateMouseClicks;
            Zenvitor.Utils.Record.Rec.Options.MouseOptions.AnimationDuration = RecOptions.MouseOptions.AnimationDuration;
            Zenvitor.Utils.Record.Rec.Options.MouseOptions.LeftClickAnimationColor = RecOptions.MouseOptions.LeftClickAnimationColor;
            Zenvitor.Utils.Record.Rec.Options.MouseOptions.MouseHotSpotColor = RecOptions.MouseOptions.MouseHotSpotColor;
            Zenvitor.Utils.Record.Rec.Options.MouseOptions.MouseSpotRadius = RecOptions.MouseOptions.MouseSpotRadius;
            Zenvitor.Utils.Record.Rec.Options.MouseOptions.MouseAnimationRadius = RecOptions.MouseOptions.MouseAnimationRadius;
            Zenvitor.Utils.Record.Rec.Options.MouseOptions.RightClickAnimationColor = RecOptions.MouseOptions.RightClickAnimationColor;
            Zenvitor.Utils.Record.Rec.Options.MouseOptions.ClickAnimationOpacity = RecOptions.MouseOptions.ClickAnimationOpacity;
            Zenvitor.Utils.Record.Rec.Options.MouseOptions.MouseHotSpotOpacity = RecOptions.MouseOptions.MouseHotSpotOpacity;
            Zenvitor.Utils.Record.Rec.Options.MouseOptions.ShowMouseHotSpot = RecOptions.MouseOptions.ShowMouseHotSpot;
            Zenvitor.Utils.Record.Rec.Options.HideScreenSaver = RecOptions.HideScreenSaver;
            Zenvitor.Utils.Record.Rec.Options.HideDesktop = RecOptions.HideDesktop;
            Zenvitor.Utils.Record.Rec.Options.HideTaskBar = RecOptions.HideTaskBar;
            Zenvitor.Utils.Record.Rec.Options.PlaySoundTip = RecOptions.PlaySoundTip;
            Zenvitor.Utils.Record.Rec.Options.OutputFile = RecOptions.OutputFile;
            Zenvitor.Utils.Record.Rec.Options.RecordRect = RecOptions.RecordRect;
            Zenvitor.Utils.Record.Rec.Options.RecordType = RecOptions.RecordType == enumRecType.ScreenAndAudio ? enumRecType.ScreenOnly : RecOptions.RecordType;
            Zenvitor.Utils.Record.Rec.Options.VideoBitrate = RecOptions.VideoBitrate;
            Zenvitor.Utils.Record.Rec.Options.VideoCodec = RecOptions.VideoCodec;
            Zenvitor.Utils.Record.Rec.Options.VideoFramerate = RecOptions.VideoFramerate;
            Zenvitor.Utils.Record.Rec.Options.Priority = RecOptions.Priority;
            Zenvitor.Utils.Record.Rec.Options.WebcamDevice = RecOptions.WebcamDevice;
            Zenvitor.Utils.Record.Rec.Options.WindowHandleToRecord = RecOptions.WindowHandleToRecord;
            Zenvitor.Utils.Record.Rec.Options.FullScreenDevice = RecOptions.FullScreenDevice;
            Zenvitor.Utils.Record.Rec.Options.SetTemp = RecOptions.SetTemp;
            Zenvitor.Utils.Record.Rec.Options.WatermarkText = RecOptions.WatermarkText;
            Zenvitor.Utils.Record.Rec.Options.WatermarkTextFont = RecOptions.WatermarkTextFont;
            Zenvitor.Utils.Record.Rec.Options.WatermarkTextPosition = RecOptions.WatermarkTextPosition;
            Zenvitor.Utils.Record.Rec.Options.WatermarkImage = RecOptions.WatermarkImage;
            Zenvitor.Utils.Record.Rec.Options.WatermarkImageBounds = RecOptions.WatermarkImageBounds;
            Zenvitor.Utils.Record.Rec.Options.StopType = RecOptions.StopType;
            Zenvitor.Utils.Record.Rec.Options.StopForDuration = RecOptions.StopForDuration;
            Zenvitor.Utils.Record.Rec.Options.GameLostAutoStop = false;
            Zenvitor.Utils.Record.RecAudio.SetVoiceActivityDetection(Setting.Instance.RecAudioNoiseReduction);
        }

        /// <summary>
        /// 检查开启录制前， 录制状态，录制选项是否符合要求。
        /// </summary>
        /// <returns></returns>
        protected bool CheckStatusBeforeDoRecording()
        {
            // Reads the global engine status, so this fails whenever any recorder is active, not
            // only this instance.
            if (Zenvitor.Utils.Record.Rec.Status != enumRecStatus.Idle)
            {
                AnotarLogger.ErrorFormat("CheckStatusBeforeDoRecording failed, current status is {0}.", Zenvitor.Utils.Record.Rec.Status.ToString());
                return false;
            }
            return true;
        }
    }
}
