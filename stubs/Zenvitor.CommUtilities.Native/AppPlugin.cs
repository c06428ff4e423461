// Stand-in for the plug-in host of Zenvitor.CommUtilities.Native (its download server is not available): an installed plug-in runs, a missing one cannot be fetched.
using System;
using System.Diagnostics;
using System.IO;
using Zenvitor.CommUtilities.Native.Common;

namespace Zenvitor.CommUtilities.Native.Helpers
{
    /// <summary>
    /// A helper program shipped separately. The download server cannot be reached, so a missing
    /// program needs an update that always ends in OnError.
    /// </summary>
    public class AppPlugin
    {
        private readonly enumProductID productId;
        private readonly string appName;
        private readonly string execFile;

        public AppPlugin(enumProductID productId, string appName, string execFile, string language)
        {
            this.productId = productId;
            this.appName = appName;
            this.execFile = execFile;
        }

        public event EventHandler OnRequesting;
        public event EasyHttp.ProgressChangedDelegate OnDownloadProgressChanged;
        public event EasyHttp.CompletedDelegate OnDownloadCompleted;
        public event EventHandler OnInstalling;
        public event EventHandler<bool> OnInstallCompleted;
        public event EventHandler<Exception> OnError;

        public bool NeedUpdate() => !File.Exists(execFile);

        public void Update()
        {
            OnRequesting?.Invoke(this, EventArgs.Empty);
            OnError?.Invoke(this, new InvalidOperationException("The plug-in download server is not available."));
        }

        public void Cancel()
        {
        }

        public override string ToString()
        {
            var version = File.Exists(execFile) ? FileVersionInfo.GetVersionInfo(execFile).FileVersion : "";
            return $"ProductID: {productId}, AppName: {appName}, PluginExecFile: {execFile}, PluginVersion: {version}";
        }
    }
}
