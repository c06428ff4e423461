/*
 * Launches an external plugin executable, first downloading or updating it through a cancellable
 * dialog when the AppPlugin reports that an update is needed. InterStart creates the AppPlugin
 * through the subclass's CreatePlugin, then either shows the download dialog on the WPF dispatcher
 * or starts the process at once. The dialog's opened handler runs the shared PluginManage on a
 * background task. Its closing handler starts the executable only when that manager reports
 * completion. Subclasses supply the executable path and the argument string, and after each launch
 * a false "Topmost" message goes out on the ReactiveUI message bus.
 */
using Zenvitor.CommUtilities.Native.Common;
using Zenvitor.CommUtilities.Native.Helpers;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.View;
using log4net;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Application = System.Windows.Forms.Application;


namespace Zenvitor.VideoEditor
{
    public abstract class BasePlugin
    {
        private readonly ILog log = LogManager.GetLogger(typeof(BasePlugin));
        /// <summary>
        /// Created on the first InterStart and reused afterwards; Download and Cancel do nothing
        /// while it is null.
        /// </summary>
        private AppPlugin plugin = null;
        /// <summary>
        /// Shared progress state for the download dialog; DownPlugin hands it this plugin before
        /// starting, and its Compeleted flag decides whether the executable is launched when the
        /// dialog closes.
        /// </summary>
        public PluginManage DownPluginManage = new PluginManage()
        {
            Total = 100
        };

        protected string DescName { get; set; }

        protected bool EncryptArgs { get; set; }

        protected BasePlugin()
        {
        }

        public virtual string PluginName => "Abstract plugin";

        public virtual string PluginNameShow => this.PluginName;
        public virtual string PluginExecFile => "";
        public AppPlugin InnerPlugin => this.plugin;
        protected virtual string ReportType => "srp";

        protected abstract AppPlugin CreatePlugin(string execDir);

        /// <summary>
        /// 将argument中的内容进行转义成新的字符串
        /// </summary>
        /// <param name="extArgs"></param>
        /// <returns></returns>
        protected abstract string GetArgs(string extArgs, bool isRecordClass = false);

        /// <summary>
        /// 执行下载过程
        /// </summary>
        public void Download()
        {
            if (this.plugin != null)
                this.plugin.Update();
        }
        /// <summary>
        /// 取消下载
        /// </summary>
        public void Cancel()
        {
            if (this.plugin != null)
                this.plugin.Cancel();
        }

        /// <summary>
        ///     Start plugin
        /// </summary>
        /// <param name="extArgs"></param>
        protected virtual void InterStart(string extArgs, bool isRecordClass = false)
        {
            // Directory of the host executable; it is passed to CreatePlugin and becomes the child
            // process's working directory.
            var execDir = Path.GetDirectoryName(Application.ExecutablePath);
            if (this.plugin == null)
                this.plugin = this.CreatePlugin(execDir);
            // CreatePlugin may return null, in which case nothing is started.
            if (this.plugin == null)
                return;

            if (plugin.NeedUpdate())
            {
                // The download dialog is shown through the current application's dispatcher, and
                // the launch then happens later from the dialog's closing handler rather than
                // here.
                System.Windows.Application.Current.Dispatcher.Invoke(() => { DownPlugin(extArgs, execDir, isRecordClass); });
            }
            else
            {
                ChangePruoductNameShow(plugin.ToString());
                LoadExe(extArgs, execDir, isRecordClass);
                ReactiveUI.MessageBus.Current.SendMessage<bool>(false, "Topmost");
            }
        }

        /// <summary>
        /// 改变产品的名称
        /// </summary>
        /// <param name="data"></param>
        public void ChangePruoductNameShow(string data)
        {
            // Cuts the text between "PluginExecFile:" and ", PluginVersion:" out of the plugin's
            // ToString output; e.g. "PluginExecFile: C:\x\a.exe, PluginVersion: 1" gives
            // "C:\x\a.exe". Both markers must be present, in that order.
            var TargetName = data.Substring(
                data.IndexOf("PluginExecFile:") + "PluginExecFile:".Length,
                data.IndexOf(", PluginVersion:") - data.IndexOf("PluginExecFile:") - "PluginExecFile:".Length).Trim();

            // Doubled backslashes become single ones and ".FriendlyAppName" is appended, forming
            // the value name the Windows shell keeps under MuiCache for that executable.
            var RegistryName = ((TargetName.ToString().Replace("\\\\","\\") + ".FriendlyAppName"));
            // Opened writable so the value can be replaced below; it is null when the key does not
            // exist.
            var optionRegeditObj = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"Local Settings\Software\Microsoft\Windows\Shell\MuiCache", true);
            if (optionRegeditObj != null)
            {
                if (optionRegeditObj.GetValue(RegistryName)!=null)
                {
                    string rgstVule = optionRegeditObj.GetValue(RegistryName).ToString();
                    // Only an existing, non-empty name that differs from "Recorder" is
                    // overwritten; absent values are not created.
                    if (rgstVule != "" && rgstVule != "Recorder")
                    {
                        optionRegeditObj.SetValue(RegistryName, "Recorder");
                    }
                }
            }
            optionRegeditObj?.Close();
        }

        /// <summary>
        /// Builds arguments through the subclass's GetArgs and starts PluginExecFile directly,
        /// without the shell, in execDir. A start failure is only logged, so the caller gets no
        /// signal.
        /// </summary>
        public void LoadExe(string extArgs, string execDir, bool isRecordClass = false)
        {
            var args = GetArgs(extArgs, isRecordClass);
            this.log.DebugFormat("Starting plugin {0}: {1} {2}", this.PluginName, this.PluginExecFile, args);
            try
            {
                var psi =
                    new ProcessStartInfo(PluginExecFile, args)
                    {
                        UseShellExecute = false,
                        WorkingDirectory = execDir
                    };
                Process.Start(psi);
            }
            catch (Exception e)
            {
                this.log.Error("Error in starting plugin, " + e.Message);
            }
        }

        private void DownPlugin(string extArgs, string execDir, bool isRecordClass = false)
        {
            // This token only guards the background task; the closing handler cancels it when
            // PluginManage.OnClosing returns true.
            CancellationTokenSource tokenSource = new CancellationTokenSource();
            DialogHostHelper.Show(new DialogContainer(DownPluginManage, PluginName, "Pop/onlineScreenRecorder"){DialogButton = DialogButton.Cancel},
                new MaterialDesignThemes.Wpf.DialogOpenedEventHandler(async (sender, args) =>
                {
                    await Task.Run(() =>
                    {
                        // Skips the work if the dialog was already closed and cancelled before the
                        // task ran.
                        if (!tokenSource.IsCancellationRequested)
                        {
                            DownPluginManage.plugin = this;
                            DownPluginManage.OnShown(args);
                        }
                    }, tokenSource.Token);
                }),
                new MaterialDesignThemes.Wpf.DialogClosingEventHandler((s, args) =>
                {
                    if (DownPluginManage.OnClosing())
                        tokenSource.Cancel();
                    // A close without a completed download starts nothing.
                    if (DownPluginManage.Compeleted)
                    {
                        //由于MessageBox的顶部置顶控制 而弹出窗口 会将录制菜单掩盖，需要进行临时取消处理，处理完成后 恢复
                        LoadExe(extArgs, execDir, isRecordClass);
                        ReactiveUI.MessageBus.Current.SendMessage<bool>(false, "Topmost");
                    }
                }));
        }
    }
}
