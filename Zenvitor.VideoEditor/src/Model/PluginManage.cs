/*
 * Drives a dialog that shows a plugin's download and install progress through the FileConverter
 * fields FileName and Progress. OnShown keeps the dialog's event args, subscribes to the inner
 * plugin's events and starts the download. Each event replaces the status text. Install completion
 * or an error calls OnClosing, which unsubscribes, cancels only a plugin that has neither finished
 * nor failed, and closes the dialog session. OnShown must run before OnClosing or DoClose, because
 * closing uses the args stored there.
 */
using Zenvitor.CommUtilities;
using static Zenvitor.CommUtilities.EasyHttp;
using Zenvitor.CommUtilities.Native.Helpers;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Localization.Helper;
using log4net;
using MaterialDesignThemes.Wpf;
using System;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Zenvitor.VideoEditor.Model
{
    public class PluginManage : FileConverter
    {
        public BasePlugin plugin;

        /// <summary>
        /// Set by the error handler so that OnClosing does not also cancel a plugin that has
        /// already failed.
        /// </summary>
        private bool errored = false;

        /// <summary>
        /// Set only once installation completes, which stops OnClosing from cancelling the finished
        /// plugin.
        /// </summary>
        public bool Compeleted { get; set; }

        private static ILog AnotarLogger = LogManager.GetLogger("Zenvitor.VideoEditor.Model.PluginManage");

        private string dstDir = "";
        private MaterialDesignThemes.Wpf.DialogOpenedEventArgs args;

        public PluginManage()
        {

        }

        /// <summary>
        /// If no plugin was supplied, only the args are kept and nothing is downloaded.
        /// </summary>
        public void OnShown(DialogOpenedEventArgs arg)
        {
            args = arg;

            if (plugin != null)
            {
                BindPluginEvents();
                plugin.Download();
            }
        }

        /// <summary>
        /// Always returns true, so closing is never refused. This also runs from the completion and
        /// error handlers, not only when the user closes the dialog.
        /// </summary>
        public bool OnClosing()
        {
            if (plugin != null)
            {
                UnBindPluginEvents();

                if (!Compeleted && !errored)
                {
                    plugin.Cancel();
                }
            }

            DoClose();
            return true;
        }

        /// <summary>
        /// Reset when the request starts. If that event never fires, the download time is measured
        /// from construction instead.
        /// </summary>
        private DateTime startTime = DateTime.Now;

        public PluginManage(BasePlugin plugin,string dstDir)
        {
            this.plugin = plugin;
            this.dstDir = dstDir;
        }

        /// <summary>
        /// If InnerPlugin is null, no handlers are attached, but OnShown still calls Download, so
        /// the dialog shows no progress.
        /// </summary>
        private void BindPluginEvents()
        {
            if (plugin != null && plugin.InnerPlugin !=null)
            {
                plugin.InnerPlugin.OnRequesting += plugin_onRequesting;
                plugin.InnerPlugin.OnDownloadProgressChanged += plugin_onDownloadProgressChanged;
                plugin.InnerPlugin.OnDownloadCompleted += plugin_onDownloadCompleted;
                plugin.InnerPlugin.OnInstalling += plugin_onInstalling;
                plugin.InnerPlugin.OnInstallCompleted += plugin_onInstallCompleted;
                plugin.InnerPlugin.OnError += plugin_onError;
            }
        }

        /// <summary>
        /// Removes exactly the handlers added in BindPluginEvents. Removing a handler that was
        /// never added does nothing, so calling this twice is harmless.
        /// </summary>
        private void UnBindPluginEvents()
        {
            if (plugin != null && plugin.InnerPlugin != null)
            {
                plugin.InnerPlugin.OnRequesting -= plugin_onRequesting;
                plugin.InnerPlugin.OnDownloadProgressChanged -= plugin_onDownloadProgressChanged;
                plugin.InnerPlugin.OnDownloadCompleted -= plugin_onDownloadCompleted;
                plugin.InnerPlugin.OnInstalling -= plugin_onInstalling;
                plugin.InnerPlugin.OnInstallCompleted -= plugin_onInstallCompleted;
                plugin.InnerPlugin.OnError -= plugin_onError;
            }
        }

        private void plugin_onRequesting(object s, EventArgs e)
        {
            if (plugin != null)
            {
                startTime = DateTime.Now;
                string log = "Plugin requesting: " + plugin.PluginName;
                AnotarLogger.Info(log);
            }
            FileName = LanguageManager.Instance["Requesting"];
        }

        private void plugin_onDownloadProgressChanged(object s, ProgressChangedEventArgs e)
        {
            FileName = string.Format("{0} {1}%", LanguageManager.Instance["Downloading"], e.ProgressPercentage);
            Progress = e.ProgressPercentage;
        }

        private void plugin_onDownloadCompleted(object s, CompletedEventArgs e)
        {
            if (plugin != null)
            {
                string log = "Downloading completed: " + plugin.PluginName;
                AnotarLogger.Info(log);
                try
                {
                    var cost = DateTime.Now - this.startTime;
                    double downloadSeconds = cost.TotalSeconds;
                    // Seconds are rounded to four places before being recorded. For example,
                    // 12.345678 is stored as "12.3457". Any failure while recording is swallowed
                    // so the progress display continues.
                    BehaviorHelper.FunctionUsing.SetData("plugin_download_time", Math.Round(downloadSeconds, 4).ToString());
                }
                catch { }
            }

            FileName = LanguageManager.Instance["Downloaded"];
            // Fills the bar to Total whatever the last reported percentage was.
            Progress = Total;
        }

        private void plugin_onInstalling(object s, EventArgs e)
        {
            FileName = LanguageManager.Instance["Installing"];
        }

        private void plugin_onInstallCompleted(object s, bool e)
        {
            if (plugin != null)
            {
                string log = "Installing completed: " + plugin.PluginName;
                AnotarLogger.Info(log);
            }

            FileName = LanguageManager.Instance["Installed"];

            Compeleted = true;
            // Compeleted is set first, so the OnClosing call below only unsubscribes and closes,
            // without cancelling.
            OnClosing();
        }

        private void plugin_onError(object s, Exception e)
        {
            string message = e.Message;
            if (plugin != null)
            {
                string log = $"Plugin error, {plugin.PluginName}, {e.ToString()}.";
                AnotarLogger.Error(log);

            }
            FileName = LanguageManager.Instance["CommError"];

            // FileName was just set to the localized error title and serves as the caption. The
            // box blocks until it is dismissed, and only then is the dialog closed.
            System.Windows.Forms.MessageBox.Show(message, FileName
                , System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);

            errored = true;
            OnClosing();
        }

       
        public void DoClose()
        {
            // The session close is marshalled onto the application's dispatcher.
            Application.Current.SafeInvoke(()=>
            {
                if (!args.Session.IsEnded)
                {
                    // args.Session.IsEnded 主动关闭会崩溃
                    args.Session.Close(false);
                }
            });
        }
    }
}
