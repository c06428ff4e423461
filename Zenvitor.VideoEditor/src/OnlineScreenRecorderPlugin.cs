/*
 * Concrete plugin for an external screen recorder: Start builds a new instance and runs the base
 * launch sequence. CreatePlugin fixes the executable under the "Online Screen Recorder" folder of
 * the host directory and sets the localized description. GetArgs builds a semicolon-separated
 * argument string that points the recorder at an ini file in the app data folder.
 */
using System.Collections.Concurrent;
using System.IO;
using Zenvitor.CommUtilities.Native.Common;
using Zenvitor.CommUtilities.Native.Helpers;
using Zenvitor.VideoEditor.Localization.Helper;
using log4net;

namespace Zenvitor.VideoEditor
{
    public class OnlineScreenRecorderPlugin : BasePlugin
    {
        public override string PluginName => "Recorder";
        
        public override string PluginExecFile => this.pluginExecFile;
        
        private string pluginExecFile = "";

        private OnlineScreenRecorderPlugin()
        {
        }

        /// <summary>
        /// 开始录制
        /// </summary>
        /// <param name="extArgs">可选参数：录制模式</param>
        /// <param name="isRecordClass">可录制课堂标识</param>
        public static void Start(string extArgs = "", bool isRecordClass = false)
        {
            // Each call makes a new instance, so its AppPlugin is rebuilt every time.
            new OnlineScreenRecorderPlugin().InterStart(extArgs, isRecordClass);
        }

        protected override AppPlugin CreatePlugin(string execDir)
        {
            this.DescName = LanguageManager.Instance["iOSRecorder"];
            this.pluginExecFile = Path.Combine(execDir, @"Online Screen Recorder\Zenvitor Free Screen Recorder.exe");
            var appName = "screenrecorderpro_plugin";
            return new AppPlugin(enumProductID.ScreenRecorderPlugin, appName, this.pluginExecFile, "English");
        }

        protected override string GetArgs(string extArgs, bool isRecordClass = false)
        {
            var path = Path.Combine(App.AppdataDir, "RecFilePath.ini");
            // Created empty when absent, so the path passed on always exists.
            if (!File.Exists(path))
                File.Create(path).Dispose();
            // Example: VideoEditor-Sign;"<AppdataDir>\RecFilePath.ini";<language>;type=smallclass,
            // where the last part appears only for isRecordClass and a null language leaves its
            // field empty.
            return string.Format("VideoEditor-Sign;\"{0}\";{1}{2}", path,
                Localization.Helper.LanguageManager.Instance?.Current?.ShortName,
                isRecordClass ? ";type=smallclass" : "");
        }
    }
}
