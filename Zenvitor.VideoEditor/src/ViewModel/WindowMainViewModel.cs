using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Zenvitor.CommUtilities.Native;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.SubtitleEdit;
using Zenvitor.VideoEditor.View;
using log4net;
using ReactiveUI;

namespace Zenvitor.VideoEditor.ViewModel
{
    using Reactive.Bindings;
    using Reactive.Bindings.Extensions;

    /// <summary>
    /// The editor window's view model: the project (new, open, save, auto-save, crash recovery),
    /// the home screen's history, the main-window and tray commands, and the guided tour.
    /// </summary>
    internal class WindowMainViewModel : ReactiveObjectEx
    {
        private static readonly ILog AnotarLogger = LogManager.GetLogger(typeof(WindowMainViewModel));

        private static string CrashedCachePath => Path.Combine(App.CacheProjectPath, ProjectFile.CrashedCacheName);

        /// <summary>The .ve file of the open project; null until it is saved or opened from a file.</summary>
        private string _projectPath;

        /// <summary>Project JSON at the last save or open; null marks the project as changed.</summary>
        private string _savedJson;

        /// <summary>Project JSON last written to the crash cache.</summary>
        private string _cachedJson;

        private bool _messagesInitialized;

        private Cursor _cursorStyle;
        private Thickness _tutorialGuide;
        private double _trackGuideTop;
        private double _trackGuideHeight;
        private double _operatingTop;

        /// <summary>True while a project is being loaded; tracks and items skip their edit-time work.</summary>
        public static bool IsOpenProjecting { get; private set; }

        /// <summary>The copy of the settings the settings dialog edits; applied on OK.</summary>
        public static Setting SettingOpen { get; private set; }

        /// <summary>Raised to put the caret of the open duration boxes back to its place.</summary>
        public static event Action SetSelectionStart;

        public WindowMainViewModel()
        {
            NewProjectCommand = new ReactiveCommand<string>().DisposeWith(Disposer);
            NewProjectCommand.Subscribe(async ratio =>
            {
                if (await TrySave(null, null, null) != "Cancel")
                {
                    NewProject(ratio);
                }
            });

            OpenRecentProjectCommand = new ReactiveCommand<string>().DisposeWith(Disposer);
            OpenRecentProjectCommand.Subscribe(async path =>
            {
                if (await TrySave(null, null, null) != "Cancel" && OpenProjectFile(path))
                {
                    ShowEditor();
                }
            });

            StartOpenProjectCommand = new ReactiveCommand<Action>().DisposeWith(Disposer);
            StartOpenProjectCommand.Subscribe(async onOpened =>
            {
                var path = HistoryProjects.FirstOrDefault(project => project.IsSelected)?.ProjectPath ?? await SelectProjectFile();
                if (path != null && OpenProjectFile(path))
                {
                    onOpened?.Invoke();
                }
            });

            OpenProjectCommand = ReactiveUI.ReactiveCommand.CreateFromTask(async () =>
            {
                var path = await SelectProjectFile();
                if (path != null && await TrySave(null, null, null) != "Cancel" && OpenProjectFile(path))
                {
                    ShowEditor();
                }
            }).DisposeWith(Disposer);

            SaveProjectCommand = ReactiveUI.ReactiveCommand.CreateFromTask(async () => { await SaveProject(_projectPath); }).DisposeWith(Disposer);
            SaveProjectAsCommand = ReactiveUI.ReactiveCommand.CreateFromTask(async () => { await SaveProject(null); }).DisposeWith(Disposer);

            ShowMainWindowCommand = new ReactiveCommand().DisposeWith(Disposer);
            ShowMainWindowCommand.Subscribe(_ => ShowMainWindow());

            ExitProgramCommand = ReactiveUI.ReactiveCommand.Create(() =>
            {
                App.TheExitWay = "exit_by_tray";
                Setting.Instance.ExitByTray = true;
                // From the tray the window may be hidden; the save question shows in it.
                ShowMainWindow();
                Application.Current.MainWindow?.Close();
            }).DisposeWith(Disposer);

            FlashMainWindowCommand = ReactiveUI.ReactiveCommand.Create<int>(FlashMainWindow).DisposeWith(Disposer);

            OrderCommand = new ReactiveCommand().DisposeWith(Disposer);
            OrderCommand.Subscribe(source => ((ICommand)ViewModelLocator.Instance.Passport.OrderCommand).Execute(source ?? "watermarkGetVip"));

            SettingCommand = ReactiveUI.ReactiveCommand.CreateFromTask(ShowSettings).DisposeWith(Disposer);
            AboutCommand = ReactiveUI.ReactiveCommand.CreateFromTask(async () =>
            {
                await DialogHostHelper.Show(new DialogContainer(new About(), LanguageManager.Instance["about"], "logo", DialogButton.OK));
            }).DisposeWith(Disposer);

            FeedbackCommand = OpenUrlCommand(() => Urls.Instance.Support);
            TechnicalSupportCommand = OpenUrlCommand(() => Urls.Instance.Support);
            FormatConversionCommand = OpenUrlCommand(() => App.IsVideoCruise ? Urls.Instance.VideoConvertByVideoCruise : Urls.Instance.OnlineVideoConverterUrl);
            CheckUpdateCommand = ReactiveUI.ReactiveCommand.Create(() => { Updater.Check(); }).DisposeWith(Disposer);
            UseGuideCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(async guide =>
            {
                var url = GetGuideUrl(Convert.ToString(guide));
                if (!string.IsNullOrWhiteSpace(url))
                {
                    await CommonObservable.Instance.CommandOpenUrl.Execute(url);
                }
            }).DisposeWith(Disposer);

            ShouldShowGuide = new ReactiveProperty<bool>(ConfigFiles.ShouldShowGuide == "True").DisposeWith(Disposer);
            ShouldShowGuide.Skip(1).Subscribe(show => ConfigFiles.ShouldShowGuide = show ? "True" : "False");
            GuideStep = new ReactiveProperty<string>().DisposeWith(Disposer);
        }

        #region Members used by the views and the other view models

        /// <summary>The player that shows the timeline (PlayerService id).</summary>
        public int windowId { get; } = Services.PlayerService.MainPlayer;

        /// <summary>The home screen, while it is open.</summary>
        public Window StarupWindow { get; set; }

        public ObservableCollection<HistoryProject> HistoryProjects { get; } = new ObservableCollection<HistoryProject>();

        /// <summary>True while a crash cache waits to be offered for recovery.</summary>
        public ReactiveProperty<bool> HasCacheFile { get; } = new ReactiveProperty<bool>();

        /// <summary>What the canvas over the player edits: a TrackDesign, a DescriptionText or a Mosaic.</summary>
        public ReactiveProperty<object> DesignerSource { get; } = new ReactiveProperty<object>();

        public Cursor CursorStyle
        {
            get { return _cursorStyle; }
            set { this.RaiseAndSetIfChanged(ref _cursorStyle, value); }
        }

        /// <summary>Takes a ratio name such as "16_9.ve".</summary>
        public ReactiveCommand<string> NewProjectCommand { get; }

        public ReactiveUI.ReactiveCommand<Unit, Unit> OpenProjectCommand { get; }

        /// <summary>Takes the .ve path.</summary>
        public ReactiveCommand<string> OpenRecentProjectCommand { get; }

        /// <summary>Opens the selected history entry, or a file the user picks; the action runs once it is open.</summary>
        public ReactiveCommand<Action> StartOpenProjectCommand { get; }

        public ReactiveUI.ReactiveCommand<Unit, Unit> SaveProjectCommand { get; }

        public ReactiveUI.ReactiveCommand<Unit, Unit> SaveProjectAsCommand { get; }

        public ReactiveCommand ShowMainWindowCommand { get; }

        public ReactiveUI.ReactiveCommand<Unit, Unit> ExitProgramCommand { get; }

        /// <summary>Flashes the taskbar button the given number of times; 0 flashes until the window comes to the front.</summary>
        public ReactiveUI.ReactiveCommand<int, Unit> FlashMainWindowCommand { get; }

        public ReactiveCommand OrderCommand { get; }

        public ReactiveUI.ReactiveCommand<Unit, Unit> SettingCommand { get; }

        public ReactiveUI.ReactiveCommand<Unit, Unit> FeedbackCommand { get; }

        public ReactiveUI.ReactiveCommand<Unit, Unit> TechnicalSupportCommand { get; }

        public ReactiveUI.ReactiveCommand<Unit, Unit> FormatConversionCommand { get; }

        public ReactiveUI.ReactiveCommand<Unit, Unit> CheckUpdateCommand { get; }

        public ReactiveUI.ReactiveCommand<Unit, Unit> AboutCommand { get; }

        /// <summary>Takes "use_guide1" … "use_guide7" and opens that tutorial page.</summary>
        public ReactiveUI.ReactiveCommand<object, Unit> UseGuideCommand { get; }

        #endregion

        #region Guided tour

        public ReactiveProperty<bool> ShouldShowGuide { get; }

        /// <summary>The step the tour shows, e.g. "AddToTrack" or "CutTrack".</summary>
        public ReactiveProperty<string> GuideStep { get; }

        public Thickness TutorialGuide
        {
            get { return _tutorialGuide; }
            set { this.RaiseAndSetIfChanged(ref _tutorialGuide, value); }
        }

        public double TrackGuideTop
        {
            get { return _trackGuideTop; }
            set { this.RaiseAndSetIfChanged(ref _trackGuideTop, value); }
        }

        public double TrackGuideHeight
        {
            get { return _trackGuideHeight; }
            set { this.RaiseAndSetIfChanged(ref _trackGuideHeight, value); }
        }

        public double OperatingTop
        {
            get { return _operatingTop; }
            set { this.RaiseAndSetIfChanged(ref _operatingTop, value); }
        }

        /// <summary>
        /// Moves the tour to <paramref name="step"/> and places it over the first track that has
        /// items.
        /// </summary>
        public void UpdateGuideValue(string step)
        {
            if (!ShouldShowGuide.Value)
            {
                return;
            }

            GuideStep.Value = step;
            UserControlAreaOperating.GetTracklocation?.Invoke(step);
        }

        private static string GetGuideUrl(string guide)
        {
            switch (guide)
            {
                case "use_guide1": return Urls.Instance.use_guide1Url;
                case "use_guide2": return Urls.Instance.use_guide2Url;
                case "use_guide3": return Urls.Instance.use_guide3Url;
                case "use_guide4": return Urls.Instance.use_guide4Url;
                case "use_guide5": return Urls.Instance.use_guide5Url;
                case "use_guide6": return Urls.Instance.use_guide6Url;
                case "use_guide7": return Urls.Instance.use_guide7Url;
                default: return null;
            }
        }

        #endregion

        /// <summary>
        /// Once per run: notes whether a crash cache is waiting, fills the history list and starts auto-save, which writes the crash cache
        /// every Setting.SaveInterval minutes while Setting.AutoSave is on and the project changed.
        /// </summary>
        public void InitMessage()
        {
            if (_messagesInitialized)
            {
                return;
            }

            _messagesInitialized = true;
            HasCacheFile.Value = File.Exists(CrashedCachePath);
            RefreshHistoryProjects();
            Setting.Instance.AutoSave
                .CombineLatest(Setting.Instance.SaveInterval, (on, minutes) => on
                    ? Observable.Interval(TimeSpan.FromMinutes(Math.Max(minutes, 1)))
                    : Observable.Never<long>())
                .Switch()
                .ObserveOnUIDispatcher()
                .Subscribe(_ => AutoSave())
                .DisposeWith(Disposer);
        }

        /// <summary>Opens a project file named on the command line, before any window shows.</summary>
        public void DirectlyOpen(string path)
        {
            OpenProjectFile(path);
        }

        /// <summary>
        /// Crash recovery: the project saved in the cache, or else the project file it names, or
        /// else a new 16:9 project. A recovered project counts as changed, so closing asks to save.
        /// </summary>
        public void OpenCacheProject(string projectPath, OutputMedia media)
        {
            if (media != null)
            {
                LoadProject(media, File.Exists(projectPath) ? projectPath : null, true);
                _savedJson = null;
            }
            else if (!File.Exists(projectPath) || !OpenProjectFile(projectPath))
            {
                NewProject("16_9.ve");
            }
        }

        /// <summary>
        /// Asks whether to save a changed project. Returns "Yes" (saved), "No" or "Cancel"; an
        /// unchanged project gives "No" without asking. Null arguments mean the open project, the
        /// usual title and the usual question.
        /// </summary>
        public async Task<string> TrySave(string projectPath, string title, string text)
        {
            var media = OutputMedia.Current.Value;
            if (media == null || (_savedJson == null && media.IsEmpty.Value) || media.JsonToString() == _savedJson)
            {
                return "No";
            }

            var dialog = new DialogContainer(new TextBlock
            {
                Width = 480,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Text = text ?? LanguageManager.Instance["save_project_tip"],
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }, title ?? LanguageManager.Instance["popupTips"], "pop/pop-setting", DialogButton.YesNoCancel);
            var result = Convert.ToString(await DialogHostHelper.Show(dialog));
            if (result == "Yes")
            {
                return await SaveProject(projectPath ?? _projectPath) ? "Yes" : "Cancel";
            }

            // Closing the dialog any other way than Yes or No keeps the project open.
            return result == "No" ? "No" : "Cancel";
        }

        /// <summary>
        /// At a normal exit the project has been saved or let go already (TrySave), so the crash
        /// cache is removed and the next start offers no recovery.
        /// </summary>
        public void ResaveAutoSave()
        {
            try
            {
                if (File.Exists(CrashedCachePath))
                {
                    File.Delete(CrashedCachePath);
                }
            }
            catch (Exception e)
            {
                AnotarLogger.Warn("ResaveAutoSave", e);
            }
        }

        /// <summary>
        /// Puts on the canvas what is on the timeline at <paramref name="position"/> (-1000: at the
        /// timeline pointer): the segments of text items and the designable media items, each
        /// mapped to its track item. <paramref name="isSetPreviewAss"/> renders the texts into the
        /// preview; <paramref name="isSelectEditing"/> makes the edited item's first segment current.
        /// </summary>
        public void SetDesignerSource(double position, bool isSetPreviewAss = true, bool isSelectEditing = true)
        {
            var media = OutputMedia.Current.Value;
            if (media == null || TrackItem.IsDesignerSourceClear)
            {
                DesignerSource.Value = null;
                TrackItem.TrackDesignerSource.Value = null;
                return;
            }

            if (position == -1000)
            {
                position = ViewModelLocator.Instance.AreaOperating.PointPosition;
            }

            var design = new TrackDesign();
            foreach (var track in media.Items.Where(track => !track.IsHidden))
            {
                foreach (var item in track.Items.Where(item => item.TrackLeft.Value <= position && position < item.TrackLeft.Value + item.TrackWidth.Value))
                {
                    var textItem = AssCommon.GetTextItem(item);
                    if (textItem?.DescriptionBase.Value is DescriptionText text)
                    {
                        design.SourceItems.Add(item);
                        foreach (var segment in text.Items)
                        {
                            design.Items.Add(segment);
                            design.RelationItems[segment] = item;
                        }
                    }
                    else if (item is IDesigneable)
                    {
                        design.SourceItems.Add(item);
                        design.Items.Add(item);
                        design.RelationItems[item] = item;
                    }
                }
            }

            if (isSelectEditing && TrackItem.EditingItem.Value is TrackItem editing)
            {
                design.Current.Value = design.RelationItems.FirstOrDefault(pair => pair.Value == editing).Key;
            }

            TrackItem.TrackDesignerSource.Value = design;
            DesignerSource.Value = design;
            if (isSetPreviewAss)
            {
                design.SetPreviewAss();
            }
        }

        #region Project

        private void NewProject(string ratio)
        {
            ProjectFile.GetRenderingSize(ratio, out var width, out var height);
            var media = new OutputMedia { RenderingSize = new Size(width, height) };
            media.BuildDefaultData();
            LoadProject(media, null, false);
            switch (Path.GetFileNameWithoutExtension(ratio))
            {
                case "16_9": Setting.Instance.DefaultAR = Setting.EnumAspectRatio.Mode169; break;
                case "9_16": Setting.Instance.DefaultAR = Setting.EnumAspectRatio.Mode916; break;
                case "4_3": Setting.Instance.DefaultAR = Setting.EnumAspectRatio.Mode43; break;
                case "3_4": Setting.Instance.DefaultAR = Setting.EnumAspectRatio.Mode34; break;
                case "1_1": Setting.Instance.DefaultAR = Setting.EnumAspectRatio.Mode11; break;
            }
        }

        /// <summary>Reads a .ve file; a missing or unreadable one is dropped from the recent list.</summary>
        private bool OpenProjectFile(string path)
        {
            OutputMedia media = null;
            try
            {
                if (File.Exists(path))
                {
                    media = ReadProject(ProjectFile.Read(path));
                }
            }
            catch (Exception e)
            {
                AnotarLogger.Error("Open project " + path, e);
            }

            if (media == null)
            {
                Setting.Instance.RemoveRecent(path);
                RefreshHistoryProjects();
                ShowTip(LanguageManager.Instance["open_project_failed"] + Environment.NewLine + path);
                return false;
            }

            var start = DateTime.Now;
            LoadProject(media, path, true);
            BehaviorHelper.Time.SetData("OpenProject", (DateTime.Now - start).TotalSeconds.ToString());
            return true;
        }

        /// <summary>
        /// Reads a project's JSON while IsOpenProjecting is set, so the tracks being read (a hidden
        /// one, for instance) leave the open project alone.
        /// </summary>
        public static OutputMedia ReadProject(string json)
        {
            IsOpenProjecting = true;
            try
            {
                return json.JsonFromString<OutputMedia>();
            }
            finally
            {
                IsOpenProjecting = false;
            }
        }

        /// <summary>
        /// Makes <paramref name="media"/> the open project. A loaded project's tracks are wired to
        /// their items, and missing default tracks are added; the timeline and preview reload.
        /// </summary>
        private void LoadProject(OutputMedia media, string path, bool isLoaded)
        {
            IsOpenProjecting = true;
            try
            {
                if (isLoaded)
                {
                    foreach (var track in media.Items)
                    {
                        track.InitObserversOnContainer();
                    }

                    media.BuildDefaultData();
                }

                App.ActionManager.Clear();
                var old = OutputMedia.Current.Value;
                OutputMedia.Current.Value = media;
                old?.Dispose();

                _projectPath = path;
                _savedJson = media.JsonToString();
                _cachedJson = null;
                DesignerSource.Value = null;
                TrackItem.TrackDesignerSource.Value = null;
                if (path != null)
                {
                    Setting.Instance.AddRecent(path);
                    RefreshHistoryProjects();
                }

                ViewModelLocator.Instance.AreaPlayer.SaveState = 0;
                AssCommon.SubtitleState = SubtitleEdit.SubtitleState.OpenProject;
                MessageBus.Current.SendMessage(new InitSourceParam("Open project", 0), "InitSource");
            }
            finally
            {
                IsOpenProjecting = false;
            }

            // Clip sizes are skipped while the project is read; they are worked out now that it is
            // the open project.
            if (isLoaded)
            {
                foreach (var item in media.Items.SelectMany(track => track.Items).OfType<MediaExtensionItem>())
                {
                    if (item.DescriptionBase.Value is DescriptionFileBase des)
                        item.InitSize(des);
                }
            }
        }

        /// <summary>
        /// Saves to <paramref name="path"/>, or asks for a file when it is null. Returns false when
        /// the user cancels or the write fails.
        /// </summary>
        private async Task<bool> SaveProject(string path)
        {
            var media = OutputMedia.Current.Value;
            if (media == null)
            {
                return false;
            }

            if (path == null)
            {
                var filter = $"{FileAssociation.ProjectFormatsArray[0]}({FileAssociation.ProjectFormatsArray[1]})|{FileAssociation.ProjectFormatsArray[1]}";
                var chosen = await RxExt.GetSaveAsFilePath(filter, LanguageManager.Instance["new_project"], _projectPath ?? ProjectFile.Extension).ObserveOnUIDispatcher();
                if (string.IsNullOrWhiteSpace(chosen.Value))
                {
                    return false;
                }

                path = ProjectFile.WithExtension(chosen.Value);
            }

            try
            {
                var json = media.JsonToString();
                ProjectFile.Write(path, json);
                _projectPath = path;
                _savedJson = json;
                App.HasSaved = true;
                Setting.Instance.AddRecent(path);
                RefreshHistoryProjects();
                ViewModelLocator.Instance.AreaPlayer.SaveState = 1;
                BehaviorHelper.Funnel.SetData("SaveProject", "1");
                return true;
            }
            catch (Exception e)
            {
                AnotarLogger.Error("Save project " + path, e);
                ShowTip(LanguageManager.Instance["save_project_failed"] + Environment.NewLine + e.Message);
                return false;
            }
        }

        private void AutoSave()
        {
            var media = OutputMedia.Current.Value;
            if (media == null || media.IsEmpty.Value)
            {
                return;
            }

            try
            {
                var json = media.JsonToString();
                if (json != _cachedJson)
                {
                    Directory.CreateDirectory(App.CacheProjectPath);
                    ProjectFile.WriteCrashCache(CrashedCachePath, _projectPath, json);
                    _cachedJson = json;
                }
            }
            catch (Exception e)
            {
                AnotarLogger.Warn("AutoSave", e);
            }
        }

        /// <summary>The .ve file the user picks, or null.</summary>
        private static async Task<string> SelectProjectFile()
        {
            var filter = $"{FileAssociation.ProjectFormatsArray[0]}({FileAssociation.ProjectFormatsArray[1]})|{FileAssociation.ProjectFormatsArray[1]}";
            var paths = await CommonObservable.Instance.CommandSelectFile.Execute(filter).ObserveOnUIDispatcher();
            return paths?.FirstOrDefault();
        }

        private void RefreshHistoryProjects()
        {
            HistoryProjects.Clear();
            foreach (var path in ProjectFile.RecentFirst(Setting.Instance.Recent))
            {
                var info = new FileInfo(path);
                HistoryProjects.Add(new HistoryProject
                {
                    ProjectPath = path,
                    FileName = Path.GetFileNameWithoutExtension(path),
                    FileSize = info.Length.ToFileSizeFormat(),
                    FileTime = info.LastWriteTime.ToString("yyyy-MM-dd HH:mm")
                });
            }
        }

        #endregion

        #region Windows

        /// <summary>Switches from the home screen to the editor, as the home screen does itself.</summary>
        private void ShowEditor()
        {
            if (Application.Current.MainWindow is WindowMain)
            {
                return;
            }

            App.StartPartTime = DateTime.Now;
            var window = new WindowMain();
            window.Show();
            Application.Current.MainWindow = window;
            StarupWindow?.Close();
            StarupWindow = null;
        }

        private static void ShowMainWindow()
        {
            var window = Application.Current.MainWindow;
            if (window == null)
            {
                return;
            }

            window.Show();
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }

            window.Activate();
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct FlashWindowInfo
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        [DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FlashWindowInfo info);

        private static void FlashMainWindow(int count)
        {
            Application.Current.SafeInvoke(() =>
            {
                var window = Application.Current.MainWindow;
                if (window == null || window.IsActive)
                {
                    return;
                }

                const uint flashAll = 3, flashUntilForeground = 12;
                var info = new FlashWindowInfo
                {
                    hwnd = new WindowInteropHelper(window).Handle,
                    dwFlags = count > 0 ? flashAll : flashAll | flashUntilForeground,
                    uCount = (uint)Math.Max(count, 0)
                };
                info.cbSize = (uint)Marshal.SizeOf(info);
                FlashWindowEx(ref info);
            });
        }

        /// <summary>Edits a copy of the settings; OK applies and saves it.</summary>
        private static async Task ShowSettings()
        {
            SettingOpen = Setting.Instance.JsonToString().JsonFromString<Setting>();
            var dialog = new DialogContainer(SettingOpen, LanguageManager.Instance["settings"], "pop/pop-setting", DialogButton.OKCancel);
            if (Convert.ToString(await DialogHostHelper.Show(dialog)) == "OK")
            {
                Setting.Instance.Restore(SettingOpen);
                Setting.Instance.Save();
            }

            SettingOpen = null;
        }

        private static async void ShowTip(string text)
        {
            await DialogHostHelper.Show(new DialogContainer(new TextBlock
            {
                Width = 480,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Text = text
            }, LanguageManager.Instance["popupTips"], "logo", DialogButton.OK));
        }

        private ReactiveUI.ReactiveCommand<Unit, Unit> OpenUrlCommand(Func<string> url)
        {
            return ReactiveUI.ReactiveCommand.CreateFromObservable(() => CommonObservable.Instance.CommandOpenUrl.Execute(url())).DisposeWith(Disposer);
        }

        #endregion
    }
}
