/*
 * Application entry point: it shows a splash image chosen by the configured language, sets up
 * log4net, collects PNG resource keys from the assembly, then runs the WPF App only in the first
 * instance. That first instance runs an authorization check whose failure is logged but does not
 * stop startup. It also appends the x64 or x86 subfolder of the base directory to PATH so native
 * libraries there can be found. Exceptions other than RemotingException are logged as fatal and
 * rethrown, and the single-instance registration and log4net repository are released in finally
 * once logging is set up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Security.Principal;
using System.Windows;
using Zenvitor.CommUtilities.Native.Unlimited;
using Zenvitor.VideoEditor.Infrastructure;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using log4net.Util;
using AssemblyExt = Zenvitor.VideoEditor.Infrastructure.Extension.AssemblyExt;
using NativeMethods = Zenvitor.Infrastructure.Api.NativeMethods;
using ProcessExt = Zenvitor.Infrastructure.Extension.ProcessExt;

namespace Zenvitor.VideoEditor
{
    public static class EntryPoint
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(EntryPoint));

        /// <summary>
        /// Filled by GetPngSource with embedded resource keys under "Resources" ending in ".png";
        /// stays null when the assembly has no ".g.resources" stream.
        /// </summary>
        public static List<string> PngSourcePaths;

        [DllImport("kernel32.dll", EntryPoint = "SetDllDirectory", SetLastError = true)]
        private static extern bool SetDllDirectory(string lpPathName);

        /// <summary>
        /// Fixed at true, so ShowStartPage always displays the splash.
        /// </summary>
        public static bool IsShowStart => true;

        [STAThread]
        public static void Main(string[] args)
        {
            try
            {
                // Shown before log4net is configured and before the single-instance check, so a
                // second launch shows the splash too.
                ShowStartPage();
                var assembly = Assembly.GetExecutingAssembly();
                assembly.InitializeLog4Net();
                assembly.GetPngSource();
                try
                {
                    log.Info(assembly.Location);
                    if (!string.IsNullOrWhiteSpace(Environment.CommandLine))
                    {
                        log.Info(Environment.CommandLine ?? "");
                    }

                    // When this returns false, Main skips straight to the finally block and
                    // returns.
                    if (SingleInstanceApp<App>.InitializeAsFirstInstance("Zenvitor.VideoEditor.70CC3333-9A5C-47BA-A373-48D16BDF4566.App.SingleInstance"))
                    {
                        try
                        {
                            // A failing authorization check is logged as fatal and startup
                            // continues.
                            NativeUnlimited.AuthorizeCheck(true, null);
                        }
                        catch (Exception e)
                        {
                            log.Fatal("Unlimited.AuthorizeCheck", e);
                        }

                        // On a 64-bit process PATH becomes the old PATH, then Path.PathSeparator,
                        // then BaseDirectory\x64; on 32-bit the folder is x86.
                        Environment.SetEnvironmentVariable("PATH",
                            string.Format("{0}{1}{2}",
                                Environment.GetEnvironmentVariable("PATH"),
                                Path.PathSeparator,
                                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Environment.Is64BitProcess ? "x64" : "x86")));

                        var app = new App();
                        app.InitializeComponent();
                        app.Run();
                    }
                }
                catch (RemotingException)
                {
                }
                catch (Exception ex)
                {
                    if (log.IsFatalEnabled)
                    {
                        log.Fatal(string.Format("Exception occurred in 'Void Main(String[])'.  args '{0}'", new object[] { args }), ex);
                    }

                    // The outer catch logs this same exception a second time before rethrowing it.
                    throw;
                }
                finally
                {
                    // Runs on every path once logging is set up, including for a second instance
                    // that never started the App.
                    SingleInstanceApp<App>.Cleanup();
                    assembly.UnInitializeLog4Net();
                }
            }
            catch (Exception ex)
            {
                if (log.IsFatalEnabled)
                {
                    log.Fatal(string.Format("Exception occurred in 'Void Main(String[])'.  args '{0}'", new object[] { args }), ex);
                }

                throw;
            }
        }

        private static void GetPngSource(this Assembly assembly)
        {
            // WPF compiles XAML-linked resources into "<AssemblyName>.g.resources"; an assembly
            // named "X" is searched for "X.g.resources".
            var resourceName = assembly.GetName().Name + ".g.resources";
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    return;
                }

                using (var reader = new ResourceReader(stream))
                {
                    PngSourcePaths = reader.OfType<DictionaryEntry>()
                        .Where(entry =>
                        {
                            try
                            {
                                // Leading slashes are trimmed only for the test; the kept value is
                                // the untrimmed key. Case is ignored, so "resources/icons/a.PNG"
                                // matches.
                                var key = Convert.ToString(entry.Key).TrimStart('\\', '/');
                                return key.StartsWith("Resources", StringComparison.OrdinalIgnoreCase) &&
                                       key.EndsWith(".png", StringComparison.OrdinalIgnoreCase);
                            }
                            catch
                            {
                                // A key whose conversion or test throws is left out.
                                return false;
                            }
                        })
                        .Select(entry => entry.Key.ToString())
                        .ToList();
                }
            }
        }

        private static void ShowStartPage()
        {
            if (!IsShowStart)
            {
                return;
            }

            // A missing config, section or key falls back to "English"; only "ChineseSimplified"
            // selects the Chinese image.
            var language = Globals.ConfigFiles.Config?["Main"]?["Language"] ?? "English";
            var splashScreen = new SplashScreen("Resources/Source/" + (language == "ChineseSimplified" ? "start-zh.png" : "start-en.png"));
            // With autoClose true, the splash closes on its own once the application has loaded.
            splashScreen.Show(true);
        }

        /// <summary>
        /// Acts only when running elevated, and only when the parent is absent or is
        /// ZenvitorAutoUpdater or powershell. It restarts this executable under the Explorer token
        /// with "/fromversion=&lt;version&gt;". It returns true only when that process was created.
        /// </summary>
        private static bool CheckAutoUpdated(this Assembly assembly)
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
                {
                    return false;
                }

                log.Info("Elevated.");
                Process parent = null;
                try
                {
                    try
                    {
                        // An ArgumentException from the parent lookup is treated as having no
                        // parent.
                        parent = ProcessExt.GetParentProcess(null);
                    }
                    catch (ArgumentException)
                    {
                    }

                    log.Info(parent == null ? "Parent is not running." : "Parent is [" + parent.ProcessName + "]");

                    // Any other named parent stops the restart; a missing parent lets it go ahead.
                    if (parent != null &&
                        !string.Equals(parent.ProcessName, "ZenvitorAutoUpdater", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(parent.ProcessName, "powershell", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }

                    // Closed in finally whenever GetExplorerToken has set it.
                    var token = IntPtr.Zero;
                    try
                    {
                        if (!ProcessExt.GetExplorerToken(out token))
                        {
                            return false;
                        }

                        log.Info("Restarting.");
                        // dwFlags 1 is STARTF_USESHOWWINDOW and wShowWindow 5 is SW_SHOW, so the
                        // new window is shown normally.
                        var startupInfo = new NativeMethods.StartupInfo
                        {
                            cb = Marshal.SizeOf(typeof(NativeMethods.StartupInfo)),
                            dwFlags = 1,
                            wShowWindow = 5
                        };

                        string fromVersion;
                        try
                        {
                            // Takes the first argument after the executable path that starts with
                            // "/fromversion="; "/fromversion=2.3.1" yields "2.3.1", and a missing
                            // or blank value becomes "1.0.0".
                            var lastVersion = Environment.GetCommandLineArgs()
                                .Skip(1)
                                .FirstOrDefault(s => s?.StartsWith("/fromversion=") ?? false)
                                ?.Substring("/fromversion=".Length);
                            fromVersion = string.IsNullOrWhiteSpace(lastVersion) ? "1.0.0" : lastVersion;
                        }
                        catch (Exception e)
                        {
                            fromVersion = "1.0.0";
                            log.Warn("Not found last versionStr.", e);
                        }

                        if (!NativeMethods.CreateProcessWithTokenW(token, NativeMethods.LogonFlags.WithProfile,
                                assembly.Location, "/fromversion=" + fromVersion, 0, IntPtr.Zero, null,
                                ref startupInfo, out var processInformation))
                        {
                            return false;
                        }

                        // Both handles are released at once; the new process keeps running on its
                        // own.
                        NativeMethods.CloseHandle(processInformation.hThread);
                        NativeMethods.CloseHandle(processInformation.hProcess);
                        return true;
                    }
                    finally
                    {
                        if (token != IntPtr.Zero)
                        {
                            NativeMethods.CloseHandle(token);
                        }
                    }
                }
                finally
                {
                    // Released on every exit path, including the early returns above.
                    parent?.Dispose();
                }
            }
        }

        private static void InitializeLog4Net(this Assembly assembly)
        {
            // The header is formatted once here, so its date is the time of setup rather than of
            // each write.
            var header = new PatternString
            {
                ConversionPattern = "%date=====================================================================================================================================%newline"
            };
            header.ActivateOptions();

            var footer = new PatternString { ConversionPattern = "%newline" };
            footer.ActivateOptions();

            var layout = new PatternLayout
            {
                Header = header.Format(),
                Footer = footer.Format(),
                ConversionPattern = "%date %-5level [%thread] [%line] - %message%newline"
            };
            layout.ActivateOptions();

            // The log file lands at AppData\<trademark>\<product>\log\<executable file name>.log,
            // e.g. "...\log\Editor.exe.log".
            var trademark = AssemblyExt.Trademark(Application.ResourceAssembly);
            var product = AssemblyExt.Product(Application.ResourceAssembly);

            // Rolls by size: at 3MB the file is rotated and at most 3 backups are kept.
            // MinimalLock holds the file only during each write, so other processes can write to
            // it too.
            var appender = new RollingFileAppender
            {
                File = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), trademark, product, "log", Path.GetFileName(assembly.Location) + ".log"),
                Layout = layout,
                MaxSizeRollBackups = 3,
                MaximumFileSize = "3MB",
                RollingStyle = RollingFileAppender.RollingMode.Size,
                StaticLogFileName = true,
                LockingModel = new FileAppender.MinimalLock()
            };
            appender.ActivateOptions();

            var repository = LogManager.GetRepository(assembly);
            if (repository is Hierarchy hierarchy)
            {
                hierarchy.Root.AddAppender(appender);
                // The "Log" app setting picks the root level; a missing or unrecognized value,
                // "Info" included, gives Info.
                switch (ConfigurationManager.AppSettings["Log"])
                {
                    case "All":
                        hierarchy.Root.Level = Level.All;
                        break;
                    case "Verbose":
                        hierarchy.Root.Level = Level.Verbose;
                        break;
                    case "Debug":
                        hierarchy.Root.Level = Level.Debug;
                        break;
                    case "Warn":
                        hierarchy.Root.Level = Level.Warn;
                        break;
                    case "Error":
                        hierarchy.Root.Level = Level.Error;
                        break;
                    case "Fatal":
                        hierarchy.Root.Level = Level.Fatal;
                        break;
                    case "Off":
                        hierarchy.Root.Level = Level.Off;
                        break;
                    default:
                        hierarchy.Root.Level = Level.Info;
                        break;
                }
            }

            // Marks the repository as configured, since it was set up in code rather than from a
            // config file.
            repository.Configured = true;
        }

        private static void UnInitializeLog4Net(this Assembly assembly)
        {
            try
            {
                // Shutting the repository closes its appenders; any exception is ignored so it
                // cannot replace the outcome of Main.
                LogManager.ShutdownRepository(assembly);
            }
            catch
            {
            }
        }
    }
}
