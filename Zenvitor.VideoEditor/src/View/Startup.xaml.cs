/*
 * Drives the launch window: the constructor records launch timing, makes this window the
 * application's main window and binds the recent-projects list. After Loaded plus a 100 ms delay,
 * Startup_Loaded picks what to open: a recovered crash project, a file named on the command line,
 * a new project from a ratio template, or else it reveals itself as the home page.
 * App.StartPartTime is shared timing state; each stage reports the seconds since it and then
 * resets it. Radio4_3OnClick hands control to WindowMain and closes this window, and every
 * automatic path ends there.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Zenvitor.CommUtilities.Native;
using Zenvitor.CommUtilities.Native.Passport;
using Zenvitor.VideoEditor.Controls;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.ViewModel;
using Reactive.Bindings.Extensions;
using ReactiveUI;
using ServiceStack;

namespace Zenvitor.VideoEditor.View
{
    /// <summary>
    ///     Startup.xaml 的交互逻辑
    /// </summary>
    public partial class Startup
    {
        private static readonly log4net.ILog AnotarLogger = log4net.LogManager.GetLogger("Zenvitor.VideoEditor.View.Startup");

        public Startup()
        {
            var endTime = DateTime.Now;
            // Ticks are 100 ns units, so the difference becomes a TimeSpan whose TotalSeconds is
            // reported to the funnel as the time spent in this part of startup.
            var endDuration = endTime.Ticks - App.StartPartTime.Ticks;
            var startDuration = new TimeSpan(endDuration);
            App.StartPartTime = endTime;
            BehaviorHelper.Funnel.SetData("start_duration_part1_3", startDuration.TotalSeconds.ToString());
            InitializeComponent();
            Application.Current.MainWindow = this;
            ViewModelLocator.Instance.WindowMain.InitMessage();
            ViewModelLocator.Instance.WindowMain.StarupWindow = this;
            this.historyProjectListBox.ItemsSource = ViewModelLocator.Instance.WindowMain.HistoryProjects;
            this.txtAppName.Text = App.AppName;
            this.Events().Loaded.Subscribe(args =>
            {
                // The 100 ms timer lets the Loaded pass finish before the heavier startup work
                // runs, and ObserveOnUIDispatcher keeps that work on the UI thread, which
                // Startup_Loaded needs to touch windows.
                Observable.Timer(TimeSpan.FromMilliseconds(100.0)).Take(1).ObserveOnUIDispatcher().Subscribe(l =>
                {
                    Startup_Loaded();
                });
            });
            this.Events().Closed.Subscribe(args =>
            {
                // Settings are written when this window closes, either by its close button or by
                // the handoff to WindowMain.
                Setting.Instance.Save();
            });
        }


        public static bool IsLoad = false;
        private async void Startup_Loaded()
        {
            // The native window handle only exists once the window has been shown, which is why
            // this call lives in the Loaded path and not in the constructor.
            Passport.UIInit(new WindowInteropHelper(this).Handle);
            WindowMainViewModel _MainViewModel = ViewModelLocator.Instance.WindowMain;
            var endTime = DateTime.Now;
            var endDuration = endTime.Ticks - App.StartTime.Ticks;
  

            var startDuration = new TimeSpan(endDuration);
            BehaviorHelper.Time.SetData("FirstPartStart", startDuration.TotalSeconds.ToString());

            var partEndTime = DateTime.Now;
            var partDuration = new TimeSpan(partEndTime.Ticks - App.StartPartTime.Ticks);
            App.StartPartTime = partEndTime;
            BehaviorHelper.Funnel.SetData("start_duration_part1_4", partDuration.TotalSeconds.ToString());

            // The first argument is the executable path, so it is skipped; only arguments naming
            // existing files remain, and later only the first of them is opened.
            var projects = Environment.GetCommandLineArgs().Skip(1).Where(File.Exists).ToArray();
            // Crash recovery takes priority over command-line files: if the user accepts recovery,
            // any file passed on the command line is ignored.
            var recoveredProject = await HandleCrashedCacheProject();
            if (recoveredProject != null)
            {
                _MainViewModel.OpenCacheProject(recoveredProject.Item1, recoveredProject.Item2);
                this.Radio4_3OnClick(null, null);
            }
            else if (projects.Length > 0)
            {
                _MainViewModel.DirectlyOpen(projects[0]);
                this.Radio4_3OnClick(null, null);
            }
            else
            {
                if (App.IsApowerrecInvoke)
                {
                    var args = "16_9.ve";
                    _MainViewModel.NewProjectCommand.Execute(args);
                    this.Radio4_3OnClick(null, null);
                }
                else if (Setting.Instance.DefaultARRemembered)
                {
                    // 16_9.ve stays the template if DefaultAR matches none of the cases below.
                    var args = "16_9.ve";
                    switch (Setting.Instance.DefaultAR)
                    {
                        case Setting.EnumAspectRatio.Mode169:
                            args = "16_9.ve";
                            break;
                        case Setting.EnumAspectRatio.Mode916:
                            args = "9_16.ve";
                            break;
                        case Setting.EnumAspectRatio.Mode43:
                            args = "4_3.ve";
                            break;
                        case Setting.EnumAspectRatio.Mode34:
                            args = "3_4.ve";
                            break;
                        case Setting.EnumAspectRatio.Mode11:
                            args = "1_1.ve";
                            break;
                    }
                    //不仅沿用上次的比例，还自动进入制作界面
                    _MainViewModel.NewProjectCommand.Execute(args);
                    this.Radio4_3OnClick(null, null);
                }
                else
                {                    
                    //强制显示编辑器主页窗体
                    this.ShowInTaskbar = true;
                    this.Opacity = 1;
                }
            }                        

            // The cache flag is cleared once, whichever branch above ran, because recovery has
            // already been offered at this point.
            _MainViewModel.HasCacheFile.Value = false;

            // The advertisement task runs on the thread pool and sleeps 30 seconds there, so the
            // UI thread is never blocked; OEM and Tabao builds skip it.
            if (!(App.IsOEM || App.IsTabao))
            {
                //广告
                var t = new Task(() =>
                {
                    Thread.Sleep(30000);
                    AdvertisementService.RunActiveExeAsync();
                });
                t.Start();
            }

            var s = "TimeTest FirstPart.";
            AnotarLogger.Info(s);
        }

        /// <summary>
        ///     拖动窗口事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Startup_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            // Records how the app was exited; the Closed handler then saves settings.
            App.TheExitWay = "exit_by_startup_close_btn";
            Close();

        }

        /// <summary>
        /// Returns the path and parsed project of a crashed session when the user agrees to restore
        /// it, and null in every other case. An empty cachePath means the default crash file in
        /// App.CacheProjectPath, whose text is a JSON tuple of (project file path, serialized
        /// project). A copy with a random suffix is written beside it before it is read.
        /// </summary>
        internal static async Task<Tuple<string, OutputMedia>> HandleCrashedCacheProject(string cachePath = "")
        {
            var projectPath = cachePath;

            if (string.IsNullOrEmpty(cachePath))
            {
                projectPath = Path.Combine(App.CacheProjectPath, "Zenvitor.VideoEditor.CrashedCacheProject");
            }
            
            Tuple<string, string> files = null;
           
            if (File.Exists(projectPath))
            {
                try
                {
                    string destPath = Path.Combine(App.CacheProjectPath, "Zenvitor.VideoEditor.CrashedCacheProject" + Path.GetRandomFileName());
                    File.Copy(projectPath, destPath);
                    files = File.ReadAllText(projectPath).FromJson<Tuple<string, string>>();
                }
                catch (Exception e)
                {
                }
            }

            // Recovery is offered if the saved path exists, or if the serialized project has more
            // than one non-empty list. Every "$values":[] also matches the "$values":[ pattern, so
            // the subtraction counts only non-empty lists. Example: 3 matches, 1 of them empty,
            // gives 3 - 1 = 2 > 1 and the dialog is shown; with only one non-empty list, 1 ≤ 1 and
            // it is not.
            if (File.Exists(files?.Item1) || !(string.IsNullOrWhiteSpace(files?.Item2) || Regex.Matches(files.Item2, Regex.Escape("\"$values\":[")).Count - Regex.Matches(files.Item2, Regex.Escape("\"$values\":[]")).Count <= 1))
                {
                    var dialogContainer = new DialogContainer(new TextBlock
                    {
                        Width = 560,
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = TextAlignment.Center,
                        Text = LanguageManager.Instance["project_recovery_remind"],
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }, LanguageManager.Instance["project_recovery"]
                        , "pop/pop-setting", "")
                    {
                        DialogButton = DialogButton.YesNo,
                        Width = 682,
                        Height = 268
                    };

                    var result = await DialogHostHelper.Show(dialogContainer, (MaterialDesignThemes.Wpf.DialogOpenedEventHandler)((sen, args) =>
                    {
                    }));

                    // Anything other than Yes, including a null result, falls through to return
                    // null, so the caller moves on to command-line files or a new project.
                    if (result?.ToString() == "Yes")
                    {
                        return Tuple.Create(
                            files?.Item1, WindowMainViewModel.ReadProject(files?.Item2));
                    }
                }
            

            return null;
        }


        /// <summary>
        /// Despite its name, this performs the handoff from the launch window to the editor window
        /// for every open path. The wait cursor covers the construction of WindowMain.
        /// </summary>
        private void Radio4_3OnClick(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            Hide();

            // Resetting the shared timer here lets WindowMain's own startup be measured from this
            // point.
            App.StartPartTime = DateTime.Now;
            var win = new WindowMain();
            win.Show();
            // MainWindow is reassigned to the editor before Close, so the application's
            // main-window reference never points at the closed launch window.
            Application.Current.MainWindow = win;
            Close();
            Mouse.OverrideCursor = null;
        }



        private void OpenProjectClick(object sender, RoutedEventArgs e)
        {
            // The command receives the handoff as a callback, so the launch window is only left
            // once a project has actually been chosen.
            ViewModelLocator.Instance.WindowMain.StartOpenProjectCommand.Execute((Action)(() =>
            {
                this.Radio4_3OnClick(null, null);
            }));
        }



        private void OpenProject_OnClick(object sender, RoutedEventArgs e)
        {

        }

        private void TextImageButton_Click(object sender, RoutedEventArgs e)
        {

        }


        private void Feedback_Click(object sender, RoutedEventArgs e)
        {
            BehaviorHelper.FunctionUsing.SetData("startup_feedback", "1");
        }
    }
}
