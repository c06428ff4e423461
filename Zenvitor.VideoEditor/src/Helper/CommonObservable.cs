/*
 * A lazily created singleton that exposes ReactiveUI commands for opening files, URLs and folders,
 * choosing folders, files and save-as paths, closing a window and shutting down the system. The
 * constructor wires each command to a private task method or to an RxExt dialog observable, so
 * views bind to the command properties instead of calling these methods. Each task method moves
 * its work onto the thread pool with Task.Run and reacts to the command's cancellation token only
 * through that call. Shutdown first tries to enable a token privilege through EnablePrivilege,
 * then invokes the operating-system shutdown method through WMI.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Zenvitor.Infrastructure.Api;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using log4net;
using ReactiveUI;
using Zenvitor.Infrastructure.Extension;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Management;

namespace Zenvitor.VideoEditor.Helper
{
    internal class CommonObservable
    {
        static ILog AnotarLogger = LogManager.GetLogger("Zenvitor.VideoEditor.Helper.CommonObservable");

        #region Singleton

        /// <summary>
        /// ExecutionAndPublication ensures the private constructor runs only once even when several
        /// threads read Instance at the same time.
        /// </summary>
        private static readonly Lazy<CommonObservable> LazyInstance = new Lazy<CommonObservable>(() => new CommonObservable(), LazyThreadSafetyMode.ExecutionAndPublication);

        public static CommonObservable Instance
        {
            get { return LazyInstance.Value; }
        }

        private CommonObservable()
        {
            CommandOpenFile = ReactiveCommand.CreateFromTask<string>(CommandOpenFileImpl);
            CommandOpenUrl = ReactiveCommand.CreateFromTask<string>(CommandOpenUrlImpl);
            CommandOpenFolder = ReactiveCommand.CreateFromTask<string>(CommandOpenFolderImpl);
            // The three selection commands return whatever the RxExt dialog observables produce;
            // save-as uses the media save-as filter and passes the command parameter through
            // Convert.ToString.
            CommandSelectFolder = ReactiveCommand.CreateFromObservable<string, string>(o => RxExt.GetFolderPath(o));
            CommandSelectFile = ReactiveCommand.CreateFromObservable<string, string[]>(o => RxExt.GetOpenFilePaths(o, true));
            CommandSaveAsFile = ReactiveCommand.CreateFromObservable<string, KeyValuePair<string, string>>(o => RxExt.GetSaveAsFilePath(FileAssociation.Instance.FilterMediaSaveAs, null, Convert.ToString(o), true));
            CommandCloseWindow = ReactiveCommand.CreateFromTask<Window>(CommandCloseWindowImpl);
            CommandShutdownSystem = ReactiveCommand.CreateFromTask(CommandShutdownSystemImpl);
        }
        #endregion

        public ReactiveCommand<string, Unit> CommandOpenFile { get; }

        public ReactiveCommand<string, Unit> CommandOpenUrl { get; }

        public ReactiveCommand<string, Unit> CommandOpenFolder { get; }

        public ReactiveCommand<string, string> CommandSelectFolder { get; }

        public ReactiveCommand<string, string[]> CommandSelectFile { get; }

        public ReactiveCommand<string, KeyValuePair<string, string>> CommandSaveAsFile { get; }

        public ReactiveCommand<Window, Unit> CommandCloseWindow { get; }

        public ReactiveCommand<Unit, Unit> CommandShutdownSystem { get; }

        private static async Task CommandOpenFileImpl(object parameter, CancellationToken cancellationToken)
        {
            await Task.Run(() =>
           {
               var path = Convert.ToString(parameter);
               // Nothing happens for a path that does not exist; no warning is raised in that
               // case.
               if (File.Exists(path))
               {
                   try
                   {
                       // Process.Start can return null when no new process is started, so the
                       // handle is disposed only when one is returned.
                       System.Diagnostics.Process.Start(path)?.Dispose();
                   }
                   catch (Exception ex)
                   {
                       var err = ex.ToString();
                       AnotarLogger.Debug(err);

                       // The full exception text goes to the debug log, while only the message is
                       // passed to the warning helper under the "OpenFileError" key.
                       BehaviorHelper.Waring.SetData("OpenFileError", ex.Message);
                   }
               }

           }, cancellationToken);
        }

        private static async Task CommandOpenUrlImpl(object parameter, CancellationToken cancellationToken)
        {
            await Task.Run(() =>
            {
                var url = Convert.ToString(parameter);
                // Null, empty or whitespace URLs are ignored.
                if (!string.IsNullOrWhiteSpace(url))
                {
                    url.OpenUrl();
                }
            }, cancellationToken);
        }

        private static async Task CommandOpenFolderImpl(object parameter, CancellationToken cancellationToken)
        {
            await Task.Run(() =>
            {
                // The parameter is a '|'-separated list; each entry is made absolute against the
                // current directory and kept only if it exists as a file or directory, e.g.
                // "C:\a\1.txt|C:\a\2.txt|C:\b".
                var Paths = Convert.ToString(parameter).Split("|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Select(Path.GetFullPath).Where(s => Directory.Exists(s) || File.Exists(s)).ToArray();
                if (Paths.Any())
                {
                    // A single existing path is passed to OpenFolderAndSelectFiles on its own.
                    if (Paths.Length == 1)
                    {
                        Paths.FirstOrDefault().OpenFolderAndSelectFiles();
                    }
                    else if (Paths.Length == 2 && string.Equals(Paths[0], Paths[1], StringComparison.OrdinalIgnoreCase) && Paths.All(Directory.Exists))
                    {
                        // Two existing directories with the same path, ignoring case: the first is
                        // opened and the second passed as its selection.
                        Paths.FirstOrDefault().OpenFolderAndSelectFiles(Paths.Skip(1).ToArray());
                    }
                    else
                    {
                        // Otherwise files are grouped by parent directory, ignoring case; in the
                        // example above C:\a holds both files.
                        var groups = Paths.Where(File.Exists).ToLookup(Path.GetDirectoryName, file => file, StringComparer.OrdinalIgnoreCase);
                        // Directories that are not already a group key are opened alone; trimming
                        // a trailing backslash lets "C:\a\" match the key "C:\a".
                        Paths.Where(Directory.Exists).Where(dir => !groups.Contains(dir.TrimEnd('\\'))).ForEach(dir => dir.OpenFolderAndSelectFiles());
                        if (groups.Count > 0)
                        {
                            // Each group's folder is opened once with all its files passed for
                            // selection.
                            groups.ForEach(group => group.Key.OpenFolderAndSelectFiles(group.ToArray()));
                        }
                    }
                }
            }, cancellationToken);
        }

        private static async Task CommandCloseWindowImpl(object parameter, CancellationToken cancellationToken)
        {
            await Task.Run(async () =>
             {
                 var win = parameter as Window;
                 if (win != null)
                 {
                     // A window can only be closed on its dispatcher thread, so closing is sent
                     // back through SafeInvokeAsync at Normal priority; a non-Window parameter
                     // does nothing.
                     await win.SafeInvokeAsync(w => w.Close(), cancellationToken, DispatcherPriority.Normal);
                 }
             }, cancellationToken);
        }

        private static async Task CommandShutdownSystemImpl(CancellationToken cancellationToken)
        {
            await Task.Run(() =>
            {
                try
                {
                    using (var osClass = new ManagementClass("Win32_OperatingSystem"))
                    {
                        osClass.Get();

                        //enable shutdown privilege
                        if (!EnablePrivilege("SeShutdownPrivilege", true))
                        {
                            var str = "Could not enable SeShutdownPrivilege";
                            AnotarLogger.Error(str);
                        }

                        //required param
                        osClass.Scope.Options.EnablePrivileges = true;
                        using (var methodParameters = osClass.GetMethodParameters("Win32Shutdown"))
                        {
                            // The Flags value selects the shutdown mode passed to Win32Shutdown
                            // for every operating-system instance returned.
                            methodParameters["Flags"] = "1";
                            methodParameters["Reserved"] = "0";

                            using (var instances = osClass.GetInstances())
                            {
                                foreach (ManagementObject instance in instances.OfType<ManagementObject>())
                                {

                                    instance.InvokeMethod("Win32Shutdown", methodParameters, null);
                                }
                            }
                        }
                    }
                }
                catch { }

            }, cancellationToken);
        }


        public static bool EnablePrivilege(string lpszPrivilege, bool bEnablePrivilege)
        {
            bool bRetValue = false;

            NativeMethods.LUID luid = new NativeMethods.LUID();
            // Resolves the privilege name on the local system (null system name); if this fails
            // the method returns false without touching the token.
            if (NativeMethods.LookupPrivilegeValue(null, lpszPrivilege, ref luid))
            {
                using (var proc = System.Diagnostics.Process.GetCurrentProcess())
                {
                    if (proc.Handle != IntPtr.Zero)
                    {
                        IntPtr htok = IntPtr.Zero;
                        try
                        {
                            // The token is opened with both query and adjust rights, which
                            // AdjustTokenPrivileges needs.
                            if (NativeMethods.OpenProcessToken(proc.Handle, NativeMethods.DesiredAccess.TOKEN_QUERY | NativeMethods.DesiredAccess.TOKEN_ADJUST_PRIVILEGES, ref htok))
                            {
                                NativeMethods.TokenPrivilegeLuid tp = new NativeMethods.TokenPrivilegeLuid();
                                tp.PrivilegeCount = 1;
                                // Exactly one privilege entry is sent, with a nonzero attribute to
                                // enable it and zero to disable it.
                                tp.Privileges = new NativeMethods.LUID_AND_ATTRIBUTES[] { new NativeMethods.LUID_AND_ATTRIBUTES { Luid = luid, Attributes = bEnablePrivilege ? 2u : 0u } };

                                if (NativeMethods.AdjustTokenPrivileges(htok, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero))
                                {
                                    // AdjustTokenPrivileges can report success even when the
                                    // privilege was not assigned, so the result is true only when
                                    // the last Win32 error is also zero.
                                    if (Marshal.GetLastWin32Error() == 0)
                                    {
                                        bRetValue = true;
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // The token handle is closed in finally whether or not the adjustment
                            // succeeded.
                            if (htok != IntPtr.Zero)
                            {
                                NativeMethods.CloseHandle(htok);
                            }
                        }
                    }
                }
            }

            return bRetValue;
        }
    }
}
