/*
 * Backs the editor's source panel: it owns the material categories (local files with their dlc,
 * background image and cloud dlc sub-lists, music, text, transitions, filters, overlays and dlc)
 * and keeps only one of them holding a selection. The constructor queues creation of cover folders
 * and a read of convert info from JSON, builds the bound commands, loads every category's material
 * once the main window first reports loaded, and previews a dlc when the preview bus names the
 * selected one. CreateItems then fills Items and links the selection streams. The Save methods
 * write each category to its own JSON file under App.AppdataDir, mostly on pool threads. The
 * context menu command shows either the selected item's own menu or a placeholder menu chosen by
 * the list under the mouse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Zenvitor.Media.AVS;
using Zenvitor.Media.FFMpeg;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Services;
using Zenvitor.VideoEditor.View;
using Newtonsoft.Json;
using ReactiveUI;

namespace Zenvitor.VideoEditor.ViewModel
{
    using Reactive.Bindings;
    internal class SourceCategoryViewModel : IDisposable
    {
        /// <summary>
        /// Resolves through ViewModelLocator on every read, so LabelFilterCommandImpl works on the
        /// locator's AreaSource, which need not be the object whose command is running.
        /// </summary>
        public static SourceCategoryViewModel Instance => ViewModelLocator.Instance.AreaSource;

        private readonly CancellationTokenSource _canceller = new CancellationTokenSource();

        /// <summary>
        /// Filled by the background task started in the constructor, from MediaInfomations.json or
        /// as an empty dictionary; it stays null until that task finishes, so code reading it early
        /// must expect null.
        /// </summary>
        public Dictionary<string, FileConvertTaskInfo> FileConvertTaskDictionary;

        /// <summary>
        /// The category the user is on; both label filter commands branch on the runtime type of
        /// its Value.
        /// </summary>
        public ReactiveProperty<ISourceBase> Current { get; } = new ReactiveProperty<ISourceBase>();

        /// <summary>
        /// Categories in panel order, filled by CreateItems. The startup material load, the
        /// selection sync and ClearSelection all walk this collection, so a category left out of it
        /// is skipped by all three.
        /// </summary>
        public ReactiveCollection<ISourceBase> Items { get; } = new ReactiveCollection<ISourceBase>();
        /// <summary>
        /// The category properties are settable, and CreateItems only creates the ones still null,
        /// so an instance assigned before it runs is kept and used.
        /// </summary>
        public SourceFile File { get; set; }

        public SourceText Text { get; set; }

        public SourceOverLay SourceOverLay { get; set; }

        public SourceFilter Filter { get; set; }

        public SourceTrans Trans { get; set; }

        public SourceDlc Dlc { get; set; }

        public SourceMusic Music { get; set; }
        public SourceJson TextSourceJson { get; set; }

        public ReactiveCommand<MouseButtonEventArgs, Unit> PreviewMouseDownCommand { get; }

        public ReactiveCommand<ContextMenuEventArgs, Unit> ContextMenuOpeningCommand { get; }

        public ReactiveCommand<object, Unit> ContextLocalFileMenuOpeningCommand { get; }

        public ReactiveCommand<object, Unit> ClickImportCommand { get; }

        [JsonIgnore]
        public ReactiveCommand<object, Unit> LabelFilterCommand { get; }
        [JsonIgnore]
        public ReactiveCommand<object, Unit> Label2FilterCommand { get; }
        public static List<int> DlcMainTrackLabelIDs = new List<int>() { 55, 78 };
        private static object dlcLock = new object();
        /// <summary>
        /// log4net logger named after this class; CreateItems writes an info line through it.
        /// </summary>
        private static log4net.ILog AnotarLogger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Steps run in this order: folder creation is queued, commands are built, OpenGL support
        /// is refreshed, the startup load and dlc preview subscriptions are set up, the convert
        /// info read is queued, and CreateItems runs last. The two queued tasks run on the thread
        /// pool and may still be running after the constructor returns.
        /// </summary>
        public SourceCategoryViewModel()
        {
            // Creates only the five cover folders under App.ResourceDir; DlcCoverFolder and
            // MusicCoverFolder are not created here.
            Task.Run(() =>
            {
                if (!Directory.Exists(OverlayCoverFolder))
                {
                    Directory.CreateDirectory(OverlayCoverFolder);
                }
                if (!Directory.Exists(TextCoverFolder))
                {
                    Directory.CreateDirectory(TextCoverFolder);
                }
                if (!Directory.Exists(TransCoverFolder))
                {
                    Directory.CreateDirectory(TransCoverFolder);
                }
                if (!Directory.Exists(FilterCoverFolder))
                {
                    Directory.CreateDirectory(FilterCoverFolder);
                }
                if (!Directory.Exists(ImageCoverFolder))
                {
                    Directory.CreateDirectory(ImageCoverFolder);
                }
            });
            // CreateFromTask wraps each async handler so the view can bind to it; handlers that
            // take a CancellationToken receive one from ReactiveUI, which they pass on to the
            // dispatcher or Task.Run.
            PreviewMouseDownCommand = ReactiveUI.ReactiveCommand.CreateFromTask<MouseButtonEventArgs>(PreviewMouseDownCommandImpl);

            ContextMenuOpeningCommand = ReactiveUI.ReactiveCommand.CreateFromTask<ContextMenuEventArgs>(ContextMenuOpeningCommandImpl);

            ClickImportCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(ClickImportCommandImpl);

            LabelFilterCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object, Unit>(LabelFilterCommandImpl);
            Label2FilterCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object, Unit>(Label2FilterCommandImpl);
            ContextLocalFileMenuOpeningCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object, Unit>(ContextLocalFileMenuOpeningCommandImpl);
            // Must come before CreateItems, which reads App.SupportGL to decide whether the
            // overlay category goes into Items.
            App.RefreshOpGlSupport();

            // Acts on the first true value of MainLoaded only: Where drops false values and
            // Take(1) ends the subscription after it. ObserveOn moves the loop off the UI thread.
            WindowMain.MainLoaded.ObserveOn(TaskPoolScheduler.Default).Where(loaded => loaded).
                Take(1).Subscribe(o =>
               {
                   foreach (var item in Items)
                   {
                       // Each category loads on its own pool task with its own EventLoopScheduler,
                       // so a slow category does not hold up the rest; an exception from
                       // LoadMaterial is caught and dropped, and the other categories still load.
                       Task.Run(() =>
                           {
                               EventLoopScheduler scheduler = new EventLoopScheduler();
                               try
                               {
                                   item.LoadMaterial(scheduler);
                               }
                               catch (Exception e)
                               {
                               }
                           });
                       // The background image list of the file category gets a second task and
                       // scheduler, loading in parallel with the file category itself.
                       if (item is SourceFile)
                       {
                           Task.Run(() =>
                               {
                                   EventLoopScheduler scheduler = new EventLoopScheduler();
                                   try
                                   {
                                       (item as SourceFile).BackGroundSourceImage.LoadMaterial(scheduler);
                                   }
                                   catch (Exception e)
                                   {
                                   }
                               });
                       }
                   }

               });
            // Only dlc descriptions posted under the "PreviewSource" contract pass.
            // DistinctUntilChanged drops a repeat of the same dlc, and Throttle lets through only
            // the last one of a burst, 50 ms after it: messages A then B 20 ms apart deliver only
            // B, and A then A delivers A once.
            ReactiveUI.MessageBus.Current.Listen<DescriptionBase>("PreviewSource").OfType<DescriptionDlc>().DistinctUntilChanged().Throttle(TimeSpan.FromMilliseconds(50)).Subscribe(dlc =>
                {
                    // Previews only if the message is still the selected dlc when it arrives. With
                    // nothing selected, FirstOrDefault gives null, which no message matches
                    // because OfType drops nulls.
                    var selectedDlc = Dlc.Items.FirstOrDefault(item => item.IsSelected.Value);
                    if (dlc == selectedDlc)
                    {
                        // ReactiveUI's Execute returns a cold observable, so the empty Subscribe
                        // is what actually runs the preview.
                        PlayerService.PreviewCommand.Execute(dlc).Subscribe();
                    }
                });
            // Reads the cached convert info from App.AppdataDir; a missing file gives an empty
            // dictionary instead.
            Task.Factory.StartNew(() =>
                {
                    var file = Path.Combine(App.AppdataDir, "MediaInfomations.json");
                    if (System.IO.File.Exists(file))
                    {
                        var json = System.IO.File.ReadAllText(file);
                        FileConvertTaskDictionary =
                            (Dictionary<string, FileConvertTaskInfo>)JsonConvert.DeserializeObject(json,
                                typeof(Dictionary<string, FileConvertTaskInfo>));
                    }
                    else
                    {
                        FileConvertTaskDictionary =
                            new Dictionary<string, FileConvertTaskInfo>();
                    }
                });
            // The categories must be in Items before the main window reports loaded (see above).
            CreateItems();
        }

        /// <summary>
        /// Creates any missing category, adds the categories to Items and links their selections.
        /// Calling it again keeps the existing category objects but adds them to Items a second
        /// time and adds a second merge subscription.
        /// </summary>
        public void CreateItems()
        {
            App.ActionManager.RunWithOutUndo(() =>
            {
                AnotarLogger.Info("CreateItems");

                if (File == null)
                    File = new SourceFile();

                if (Text == null)
                    Text = new SourceText();

                if (Dlc == null)
                    Dlc = new SourceDlc();

                if (Music == null)
                    Music = new SourceMusic();

                if (SourceOverLay == null)
                    SourceOverLay = new SourceOverLay();

                if (Filter == null)
                    Filter = new SourceFilter();

                if (Trans == null)
                    Trans = new SourceTrans();
            });
            //  两边观察，保持选中状态一致
            Items.AddOnScheduler(File);
            Items.AddOnScheduler(Music);
            Items.AddOnScheduler(Text);
            Items.AddOnScheduler(Trans);
            Items.AddOnScheduler(Filter);
            // SourceOverLay is created above either way and still feeds the merge below, but
            // without OpenGL support it stays out of Items, so it is neither loaded at startup nor
            // cleared when another category is chosen.
            if (App.SupportGL)
                Items.AddOnScheduler(SourceOverLay);
            Items.AddOnScheduler(Dlc);

            try
            {
                // Merges the Current stream of every category and of the file category's three
                // sub-lists. When any of them reports a non-null item, each category in Items that
                // does not contain that item clears its selection. Example: choosing a music item
                // while a text item is selected runs Text.ClearSelection, while Music, which
                // contains the item, keeps its choice.
                Observable.Merge(new IObservable<DescriptionBase>[] {
                    File?.Current.OfType<DescriptionBase>(),
                    File?.DlcFile.Current,
                    File?.BackGroundSourceImage.Current,
                    Text.Current,
                    SourceOverLay.Current,
                    Filter.Current,
                    Trans.Current,
                    Dlc.Current,
                   Music.Current
                }).Where(current => current != null)
                  .Subscribe(current => Items.Where(source => !source.Contains(current)).ForEach(source => source.ClearSelection()));
            }
            catch (Exception ex)
            {
                // If building or subscribing the merge throws, the exception is only written to
                // the console and the categories stay in Items without selection sync.
                Console.WriteLine(ex.ToString());
            }
        }

        public void ObserveSaveMaterial(string sourceType)
        {

        }

        public int CheckInputMediaInDictionary(ConvertTask task)
        {
            return ConvertTask.CheckInputMedia(task);
        }

        public void SaveFileConvertTaskDictionary()
        {

        }

        /// <summary>
        /// Opens the edit menu for a local file; the parameter must be a DescriptionFile, and any
        /// other value leaves the menu as it is. ContextMenuOpeningCommandImpl skips file items so
        /// that this command handles them.
        /// </summary>
        private async Task<Unit> ContextLocalFileMenuOpeningCommandImpl(object value, CancellationToken token)
        {
            var desFile = value as DescriptionFile;
            if (desFile != null)
            {
                MenuManager.Instance.CreateMenusEdit(desFile?.CreateContextMenu());
            }
            // Finishing through Task.Run with the token makes the command end as cancelled, not
            // with Unit, when the token is already cancelled.
            return await
                Task.Run(() => Unit.Default, token);
        }

        /// <summary>
        /// Refreshes the label data of the list the key names. For the file category,
        /// "fileDlcLabel", "images" and "cloudDlc" pick the dlc, background image and cloud dlc
        /// sub-lists; any other key, or any other category, refreshes the current category itself.
        /// Example: with music current, the key "images" still calls Music.LabelDataRefresh.
        /// </summary>
        private async Task<Unit> LabelFilterCommandImpl(object value, CancellationToken token)
        {
            // A null parameter becomes an empty key, which matches no sub-list and so refreshes
            // the current category.
            var key = (value ?? "").ToString();
            var viewModel = Instance;
            if (viewModel != null)
            {
                if (viewModel.Current != null)
                {
                    if (viewModel.Current.Value is SourceFile && key == "fileDlcLabel")
                    {
                        (viewModel.Current.Value as SourceFile).DlcFile.LabelDataRefresh();
                    }
                    else if (viewModel.Current.Value is SourceFile && key == "images")
                    {
                        (viewModel.Current.Value as SourceFile).BackGroundSourceImage.LabelDataRefresh();
                    }
                    else if (viewModel.Current.Value is SourceFile && key == "cloudDlc")
                    {
                        (viewModel.Current.Value as SourceFile).CloudDlcFile.LabelDataRefresh();
                    }
                    else
                    {
                        // Expects Current.Value to hold a category; the call goes through it
                        // directly.
                        viewModel.Current.Value.LabelDataRefresh();
                    }
                }
            }
            return await
                Task.Run(() => Unit.Default, token);
        }
        private async Task<Unit> Label2FilterCommandImpl(object value, CancellationToken token)
        {
            // Expects the view model itself as the parameter; any other value does nothing. For
            // the file category, the dlc sub-list is always the one refreshed, and the selection
            // is cleared, so the menu of a sub-list never takes a file still selected in another.
            var viewModel = value as SourceCategoryViewModel;
            if (viewModel != null)
            {
                if (viewModel.Current != null)
                {
                    if (viewModel.Current.Value is SourceFile)
                    {
                        viewModel.Current.Value.ClearSelection();
                        (viewModel.Current.Value as SourceFile).DlcFile.Label2DataRefresh();
                    }
                    else
                    {
                        // Other categories refresh their own second label set and keep their
                        // selection.
                        viewModel.Current.Value.Label2DataRefresh();
                    }
                }
            }
            return await
                Task.Run(() => Unit.Default, token);
        }
        /// <summary>
        /// Runs once before the type is first used, so App.AppdataDir and App.ResourceDir must
        /// already be set by then; later changes to them do not move these folders. Dlc and music
        /// covers live under the app data folder, the rest under the resource folder.
        /// </summary>
        static SourceCategoryViewModel()
        {
            DlcCoverFolder = System.IO.Path.Combine(App.AppdataDir, "Dlcs");
            MusicCoverFolder = System.IO.Path.Combine(App.AppdataDir, "Musics");
            OverlayCoverFolder = System.IO.Path.Combine(App.ResourceDir, @"Data\Overlay\Video\Material");
            TextCoverFolder = System.IO.Path.Combine(App.ResourceDir, @"Data\Text\Material");
            TransCoverFolder = System.IO.Path.Combine(App.ResourceDir, @"Data\Trans\Material");
            FilterCoverFolder = System.IO.Path.Combine(App.ResourceDir, @"Data\Filter\Material");
            ImageCoverFolder = System.IO.Path.Combine(App.ResourceDir, @"Data\Image\Material");
        }

        //存放区域
        public static string PathSource => App.AppdataDir + "\\SourceCategoryViewModel.json";
        /// <summary>
        /// Each path is rebuilt from App.AppdataDir on every read. PathSource holds the local file
        /// list written by SaveSourcesList, and the others hold the category lists written by
        /// SaveMaterialList.
        /// </summary>
        public static string PathDlc => App.AppdataDir + "\\SourceDlc1.json";
        public static string PathFileDlc => App.AppdataDir + "\\SourceFlieDlc.json";
        public static string PathMusic => App.AppdataDir + "\\SourceMusic1.json";
        public static string PathFilter => App.AppdataDir + "\\SourceFilter.json";
        public static string PathOverlay => App.AppdataDir + "\\SourceOverlay.json";
        public static string PathTrans => App.AppdataDir + "\\SourceTrans1.json";
        public static string PathText => App.AppdataDir + "\\SourceText.json";
        public static string PathImage => App.AppdataDir + "\\SourceImage.json";
        /// <summary>
        /// Kept per region and user: App.RegionName and the passport's UserId are joined with no
        /// separator, so ViewModelLocator.Instance.Passport must be set whenever this is read.
        /// </summary>
        public static string PathCloudFileDlc
        {
            get
            {
                return App.AppdataDir + "\\SourceCloudFlieDlc_" + App.RegionName + ViewModelLocator.Instance.Passport.UserId + ".json";
            }
        }
        //容器区域
        public static string DlcCoverFolder { get; }

        public static string MusicCoverFolder { get; }

        public static string OverlayCoverFolder { get; }

        public static string TextCoverFolder { get; }

        public static string TransCoverFolder { get; }

        public static string FilterCoverFolder { get; }

        public static string ImageCoverFolder { get; }

        /// <summary>
        /// Unlike the other folders it is settable and not set in the static constructor, so it is
        /// null until assigned.
        /// </summary>
        public static string CloudDlcCoverFolder { get; set; }

        public void Dispose()
        {

        }
        /// <summary>
        /// SaveSourcesList writes before this returns, while each typed save only queues a pool
        /// task, so the seven category files may still be written after the call ends. The cloud
        /// dlc list is not saved here; SaveReccloudMaterialList does that.
        /// </summary>
        public void SaveMaterialList()
        {
            SaveSourcesList();
            SaveMaterialList(MaterialType.Image);
            SaveMaterialList(MaterialType.Dlc);
            SaveMaterialList(MaterialType.Music);
            SaveMaterialList(MaterialType.Overlay);
            SaveMaterialList(MaterialType.Filter);
            SaveMaterialList(MaterialType.Trans);
            SaveMaterialList(MaterialType.Text);
        }
        /// <summary>
        /// Synchronized locks on this instance, so two calls cannot interleave their remove, write
        /// and re-add of items. Writes only when the file category has local material loaded; any
        /// exception is swallowed.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SaveSourcesList()
        {
            try
            {
                if (File != null && File.IsLoadLocalMaterial)
                {
                    // Items whose Name ends in lower-case "xaml" are left out of the saved list
                    // and then appended back. Example: [a.mp4, b.xaml, c.png] is saved as [a.mp4,
                    // c.png] and ends as [a.mp4, c.png, b.xaml] in memory.
                    var xamlItems = File?.Items.Where(p => p.Name.EndsWith("xaml")).ToList();
                    if (xamlItems != null)
                        foreach (var item in xamlItems)
                        {
                            File.Items.Remove(item);
                        }
                    System.IO.File.WriteAllText(PathSource, File.JsonToString());
                    if (xamlItems != null)
                        foreach (var item in xamlItems)
                        {
                            File.Items.Add(item);
                        }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The Synchronized lock covers only queuing the task; the file write runs on a pool thread
        /// after the lock is released, so two saves of the same type can write the same file at
        /// once.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SaveMaterialList(MaterialType materialType, string pathCloudFileDlc = "")
        {
            Task.Run(() =>
            {
                switch (materialType)
                {
                    case MaterialType.Image:
                        // A category with no items writes nothing, so its old file keeps the
                        // previous list; for example an empty music list leaves SourceMusic1.json
                        // as it was.
                        if (File?.BackGroundSourceImage.Items.Count > 0)
                        {
                            System.IO.File.WriteAllText(PathImage, File.BackGroundSourceImage.JsonToString());
                        }
                        break;
                    // The dlc type writes two files, the dlc category and the file category's dlc
                    // sub-list, each only when that list has items.
                    case MaterialType.Dlc:
                        if (Dlc?.Items.Count > 0)
                        {
                            System.IO.File.WriteAllText(PathDlc, Dlc.JsonToString());
                        }
                        if (File?.DlcFile.Items.Count > 0)
                        {
                            System.IO.File.WriteAllText(PathFileDlc, File.DlcFile.JsonToString());
                        }
                        break;
                    case MaterialType.Music:
                        if (Music?.Items.Count > 0)
                        {
                            System.IO.File.WriteAllText(PathMusic, Music.JsonToString());
                        }
                        break;
                    case MaterialType.Filter:
                        if (Filter?.Items.Count > 0)
                        {
                            System.IO.File.WriteAllText(PathFilter, Filter.JsonToString());
                        }
                        break;
                    case MaterialType.Overlay:
                        if (SourceOverLay?.Items.Count > 0)
                        {
                            System.IO.File.WriteAllText(PathOverlay, SourceOverLay.JsonToString());
                        }
                        break;
                    case MaterialType.Trans:
                        if (Trans?.Items.Count > 0)
                        {
                            System.IO.File.WriteAllText(PathTrans, Trans.JsonToString());
                        }
                        break;
                    case MaterialType.Text:
                        // Only valid, non-default text items are saved. Example: three items, one
                        // default and one not Valid, write a list of one; if none qualify,
                        // SourceText.json is left as it was.
                        if (Text?.Items.Count(o => o.State == DlcState.Valid && !o.IsDefaultMaterial) > 0)
                        {
                            // Each item is copied into a DescriptionJson holding only the listed
                            // fields, and the list is wrapped in a SourceJson before serializing.
                            System.IO.File.WriteAllText(PathText, new SourceJson()
                            {
                                Items = Text.Items.Where(o => o.State == DlcState.Valid && !o.IsDefaultMaterial).Select(o => new DescriptionJson()
                                {
                                    BaseItem = o.BaseItem,
                                    Thumbnail = o.Thumbnail,
                                    CanDownload = o.CanDownload,
                                    IsCoverRefresh = o.IsCoverRefresh,
                                    IsDefaultMaterial = o.IsDefaultMaterial,
                                    OriginalPath = o.OriginalPath,
                                    OriginalDownPath = o.OriginalDownPath,
                                    MaterialFileName = o.MaterialFileName,
                                    Name = o.Name,
                                    State = o.State
                                }).ToList()
                            }.JsonToString());
                        }
                        break;
                }
            });
        }

        /// <summary>
        /// Runs on the calling thread. An empty argument selects the per-user PathCloudFileDlc;
        /// nothing is written when GetSaveItems gives null or an empty file list.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SaveReccloudMaterialList(string pathCloudFileDlc = "")
        {
            SaveFile saveFile = File?.CloudDlcFile.GetSaveItems();
            if (saveFile != null && saveFile.Files.Count > 0)
            {
                System.IO.File.WriteAllText(pathCloudFileDlc == "" ? PathCloudFileDlc : pathCloudFileDlc,
                    saveFile.JsonToString());
            }
        }

        /// <summary>
        /// Deletes every file at the top level of App.RenamedCacheDir that no item of the file
        /// category points to, comparing full path strings while ignoring case.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void DeleteCacheFile()
        {
            try
            {
                var files = File.Items.Select(file => file.FileInfo.FullName).ToArray();
                // Example: with File.Items pointing to x.mp4 in the cache folder, cached x.mp4 is
                // kept and y.mp4 is deleted.
                Directory.EnumerateFiles(App.RenamedCacheDir).Where(
                    file => System.IO.File.Exists(file)
                    && !files.Contains(file, StringComparer.OrdinalIgnoreCase)
                       ).ForEach(file =>
                       {
                           // A file that cannot be deleted is skipped, so one locked file does not
                           // stop the rest.
                           try
                           {
                               System.IO.File.Delete(file);
                           }
                           catch
                           {

                           }
                       });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the placeholder menu shown when nothing is selected; the type codes are mapped by
        /// ContextMenuOpeningCommandImpl. Actions on a single item are disabled, while "download
        /// all" and "import" stay bound to the category's command. A new array is built on every
        /// call, and every case reads ViewModelLocator.Instance.AreaSource, so the locator must be
        /// filled.
        /// </summary>
        private static IEnumerable<MenuItemModel> GetDisabledMenus(int type)
        {
            switch (type)
            {
                case 3:
                    {
                        // Only this first entry reaches its command through null-conditionals, so
                        // a missing locator or category leaves it with a null Command; the entries
                        // after it dereference the chain directly.
                        return new[]
                        {
                            new MenuItemModel(false)
                            {
                                TextKey = "apply_random",
                                Command = ViewModelLocator.Instance?.AreaSource?.Trans?.ApplyTransitionsCommand
                            },
                            new MenuItemModel(false)
                                {
                                    TextKey = "download_trans",
                                    IconNormal = "pack://application:,,,/Resources/Source/right-dlc-download-normal.svg",
                                    IconHover = "pack://application:,,,/Resources/Source/right-dlc-download-hover.svg",
                                    IsEnabled = false
                                },
                            new MenuItemModel(false)
                                {
                                    TextKey = "download_dlc_all",
                                    IconNormal = "pack://application:,,,/Resources/Source/right-dlc-downloadAll-normal.svg",
                                    IconHover = "pack://application:,,,/Resources/Source/right-dlc-downloadAll-hover.svg",
                                    Command = ViewModelLocator.Instance.AreaSource.Trans.DownloadAllCommand
                                },
                        };
                    }

                case 2:
                    {
                        return new[]
                        {
                            new MenuItemModel(false)
                                {
                                    TextKey = "download_dlc",
                                    IconNormal = "pack://application:,,,/Resources/Source/right-dlc-download-normal.svg",
                                    IconHover = "pack://application:,,,/Resources/Source/right-dlc-download-hover.svg",
                                    IsEnabled = false
                                },
                            new MenuItemModel(false)
                            {
                                TextKey = "download_dlc_all",
                                IconNormal = "pack://application:,,,/Resources/Source/right-dlc-downloadAll-normal.svg",
                                IconHover = "pack://application:,,,/Resources/Source/right-dlc-downloadAll-hover.svg",
                                Command = ViewModelLocator.Instance.AreaSource.Dlc.DownloadAllCommand
                            },
                        };
                    }
                case 9:
                    {
                        return new[]
                        {
                            new MenuItemModel(false)
                                {
                                    TextKey = "download_image",
                                    IconNormal = "pack://application:,,,/Resources/Source/right-dlc-download-normal.svg",
                                    IconHover = "pack://application:,,,/Resources/Source/right-dlc-download-hover.svg",
                                    IsEnabled = false
                                },
                            new MenuItemModel(false)
                            {
                                TextKey = "download_dlc_all",
                                IconNormal = "pack://application:,,,/Resources/Source/right-dlc-downloadAll-normal.svg",
                                IconHover = "pack://application:,,,/Resources/Source/right-dlc-downloadAll-hover.svg",
                                Command = ViewModelLocator.Instance.AreaSource.File.BackGroundSourceImage.DownloadAllCommand
                            },
                        };
                    }
                case 8:
                    {
                        return new[]
                        {
                            new MenuItemModel(false)
                            {
                                TextKey = "download_dlc",
                                IconNormal = "pack://application:,,,/Resources/Source/right-dlc-download-normal.svg",
                                IconHover = "pack://application:,,,/Resources/Source/right-dlc-download-hover.svg",
                                IsEnabled = false
                            },
                            new MenuItemModel(false)
                                {
                                    TextKey = "download_dlc_all",
                                    IconNormal = "pack://application:,,,/Resources/Source/right-dlc-downloadAll-normal.svg",
                                    IconHover = "pack://application:,,,/Resources/Source/right-dlc-downloadAll-hover.svg",
                                    Command = ViewModelLocator.Instance.AreaSource.File.DlcFile.DownloadAllCommand
                                },
                        };
                    }
                case 10:
                    {
                        return new[]
                        {
                            new MenuItemModel(false)
                            {
                                TextKey = "download_dlc",
                                IconNormal = "pack://application:,,,/Resources/Source/right-dlc-download-normal.svg",
                                IconHover = "pack://application:,,,/Resources/Source/right-dlc-download-hover.svg",
                                IsEnabled = false
                            },
                            new MenuItemModel(false)
                            {
                                TextKey = "download_dlc_all",
                                IconNormal = "pack://application:,,,/Resources/Source/right-dlc-downloadAll-normal.svg",
                                IconHover = "pack://application:,,,/Resources/Source/right-dlc-downloadAll-hover.svg",
                                Command = ViewModelLocator.Instance.AreaSource.File.CloudDlcFile.DownloadAllCommand
                            },
                        };
                    }
                case 4:
                    {
                        return new[]
                        {
                            new MenuItemModel(false)
                                {
                                    TextKey = "download_music",
                                    IconNormal = "pack://application:,,,/Resources/Source/right-dlc-download-normal.svg",
                                    IconHover = "pack://application:,,,/Resources/Source/right-dlc-download-hover.svg",
                                    IsEnabled = false
                                },
                            new MenuItemModel(false)
                            {
                                TextKey = "download_dlc_all",
                                IconNormal = "pack://application:,,,/Resources/Source/right-dlc-downloadAll-normal.svg",
                                IconHover = "pack://application:,,,/Resources/Source/right-dlc-downloadAll-hover.svg",
                                Command = ViewModelLocator.Instance.AreaSource.Music.DownloadAllCommand
                            },
                        };
                    }
                case 5:
                    {
                        return new[]
                        {
                            new MenuItemModel(false)
                                {
                                    TextKey = "download_filter",
                                    IconNormal = "pack://application:,,,/Resources/Source/right-dlc-download-normal.svg",
                                    IconHover = "pack://application:,,,/Resources/Source/right-dlc-download-hover.svg",
                                    IsEnabled = false
                                },
                            new MenuItemModel(false)
                                {
                                    TextKey = "download_dlc_all",
                                    IconNormal = "pack://application:,,,/Resources/Source/right-dlc-downloadAll-normal.svg",
                                    IconHover = "pack://application:,,,/Resources/Source/right-dlc-downloadAll-hover.svg",
                                    Command = ViewModelLocator.Instance.AreaSource.Filter.DownloadAllCommand
                                },
                        };
                    }
                case 6:
                    {
                        return new[]
                        {
                            new MenuItemModel(false)
                                {
                                    TextKey = "download_overLay",
                                    IconNormal = "pack://application:,,,/Resources/Source/right-dlc-download-normal.svg",
                                    IconHover = "pack://application:,,,/Resources/Source/right-dlc-download-hover.svg",
                                    IsEnabled = false
                                },
                            new MenuItemModel(false)
                                {
                                    TextKey = "download_dlc_all",
                                    IconNormal = "pack://application:,,,/Resources/Source/right-dlc-downloadAll-normal.svg",
                                    IconHover = "pack://application:,,,/Resources/Source/right-dlc-downloadAll-hover.svg",
                                    Command = ViewModelLocator.Instance.AreaSource.SourceOverLay.DownloadAllCommand
                                },

                        };
                    }
                // The text menu offers no download; both entries are disabled and carry a
                // CommandParameter string for their action.
                case 7:
                    {
                        return new[]
                        {
                            new MenuItemModel(false)
                                {
                                    TextKey = "add_to_track",
                                    IconNormal = "pack://application:,,,/Resources/Source/right-addTrack-normal.svg",
                                    IconHover = "pack://application:,,,/Resources/Source/right-addTrack-hover.svg",
                                    IsEnabled = false,
                                    CommandParameter = "AddToTrack"
                                },
                            new MenuItemModel(false)
                            {
                                TextKey = "preview",
                                IconNormal = "pack://application:,,,/Resources/Source/right-view-normal.svg",
                                IconHover = "pack://application:,,,/Resources/Source/right-view-hover.svg",
                                IsEnabled = false,
                                CommandParameter = "PreviewAndPlay"
                            }
                        };
                    }
                // The file list menu: import is the only enabled entry, and separators split it
                // into import, track and preview, rename and delete, and folder and detail groups.
                case 1:
                    {
                        return new[]
                        {
                            new MenuItemModel(false)
                                {
                                    TextKey = "import",
                                    IconNormal = "pack://application:,,,/Resources/Source/import-files-normal.svg",
                                    IconHover = "pack://application:,,,/Resources/Source/import-files-hover.svg",
                                    Command = ViewModelLocator.Instance.AreaSource.File.ImportCommand
                                },
                            MenuItemModel.Separator,
                            new MenuItemModel(false)
                                {
                                    TextKey = "add_to_track",
                                    IconNormal = "pack://application:,,,/Resources/Source/right-addTrack-normal.svg",
                                    IconHover = "pack://application:,,,/Resources/Source/right-addTrack-hover.svg",
                                    IsEnabled = false
                                },
                            new MenuItemModel(false)
                            {
                                TextKey = "preview",
                                IconNormal = "pack://application:,,,/Resources/Source/right-view-normal.svg",
                                IconHover = "pack://application:,,,/Resources/Source/right-view-hover.svg",
                                IsEnabled = false
                            },
                            MenuItemModel.Separator,
                            new MenuItemModel(false)
                            {
                                TextKey = "rename",
                                IconNormal = "pack://application:,,,/Resources/Source/right-rename-normal.svg",
                                IconHover = "pack://application:,,,/Resources/Source/right-rename-hover.svg",
                                IsEnabled = false
                            },
                            new MenuItemModel(false)
                            {
                                TextKey = "delete",
                                IconNormal = "pack://application:,,,/Resources/Source/right-delete-normal.svg",
                                IconHover = "pack://application:,,,/Resources/Source/right-delete-hover.svg",
                                IsEnabled = false
                            },
                            MenuItemModel.Separator,
                            new MenuItemModel(false)
                            {
                                TextKey = "open_container_folder",
                                IconNormal = "pack://application:,,,/Resources/Source/right-openFolder-normal.svg",
                                IconHover = "pack://application:,,,/Resources/Source/right-openFolder-hover.svg",
                                IsEnabled = false
                            },
                            new MenuItemModel(false)
                            {
                                TextKey = "detail",
                                IconNormal = "pack://application:,,,/Resources/Source/right-attribute-normal.svg",
                                IconHover = "pack://application:,,,/Resources/Source/right-attribute-hover.svg",
                                IsEnabled = false
                            }
                        };
                    }
                // Used for type 0, when the mouse is over no known list.
                default:
                    return new[]
                    {
                        new MenuItemModel(false)
                        {
                            TextKey = "add_to_track",
                            IconNormal = "pack://application:,,,/Resources/Source/right-addTrack-normal.svg",
                            IconHover = "pack://application:,,,/Resources/Source/right-addTrack-hover.svg",
                            IsEnabled = false
                        },
                        new MenuItemModel(false)
                        {
                            TextKey = "preview",
                            IconNormal = "pack://application:,,,/Resources/Source/right-view-normal.svg",
                            IconHover = "pack://application:,,,/Resources/Source/right-view-hover.svg",
                            IsEnabled = false
                        }
                    };
            }
        }


        /// <summary>
        /// Runs the file category's ImportCommand with FileAssociation.Instance.FilterMedia as its
        /// parameter and waits for it through ToTask.
        /// </summary>
        private static async Task ClickImportCommandImpl(object o, CancellationToken token)
        {
            await (ViewModelLocator.Instance.AreaSource.File.ImportCommand?.Execute(FileAssociation.Instance.FilterMedia).ToTask());

            await Task.Yield();
        }

        /// <summary>
        /// Runs on the UI dispatcher. A press on an element not marked by
        /// MouseHelper.GetDontChangeSelection first executes the track item SelectThisCommand with
        /// a null parameter.
        /// </summary>
        private async Task PreviewMouseDownCommandImpl(MouseButtonEventArgs args, CancellationToken token)
        {
            await Application.Current.SafeInvokeAsync(async () =>
            {
                var dependencyObject = args?.Source as DependencyObject;
                if (dependencyObject != null &&
                    !MouseHelper.GetDontChangeSelection(dependencyObject))
                {
                    await Model.Track.TrackItem.SelectThisCommand.Execute(null);
                }
                // Only a press whose hit element is the ScrollViewer itself, not an item inside
                // it, clears that category's selection and runs SetPlayOutputCommand.
                var scrollViewer = args.OriginalSource as ScrollViewer;
                var sourceItem = scrollViewer?.DataContext as ISourceBase;
                if (sourceItem != null)
                {
                    sourceItem.ClearSelection();
                    await ViewModelLocator.Instance.AreaOperating.SetPlayOutputCommand.Execute();
                }
            }, token);
        }

        /// <summary>
        /// Runs on the UI dispatcher at Normal priority and does nothing once the token is
        /// cancelled.
        /// </summary>
        private async Task ContextMenuOpeningCommandImpl(ContextMenuEventArgs args, CancellationToken token)
        {
            await Application.Current.SafeInvokeAsync(() =>
            {
                if (!token.IsCancellationRequested)
                {
                    // Gathers the selected items of all ten lists: the file category, its three
                    // sub-lists and the six other categories.
                    var items = new IEnumerable<DescriptionBase>[]
                {
                    File.Items.OfType<DescriptionBase>(), File.DlcFile.Items, File.BackGroundSourceImage.Items, File.CloudDlcFile.Items,
                    Text.Items, Filter.Items,SourceOverLay.Items,
                    Trans.Items, Dlc.Items,Music.Items
                }
                        .SelectMany(group => group)
                        .Where(item => item.IsSelected.Value)
                        .ToArray();
                    // With a selection, the first selected item builds its own menu, except a
                    // local file, whose menu comes from ContextLocalFileMenuOpeningCommandImpl.
                    if (items.Any())
                    {
                        var item = items.FirstOrDefault();
                        if (!(item is DescriptionFile))
                        {
                            MenuManager.Instance.CreateMenusEdit(items.FirstOrDefault()?.CreateContextMenu());
                        }
                    }
                    else
                    {
                        // Finds the nearest ListBox around the clicked element and compares its
                        // ItemsSource by reference with each list's View; the first match in the
                        // ternary order below wins.
                        var target = args.Source as DependencyObject;
                        var listBox = target.FindVisualAncestorsByType<ListBox>().FirstOrDefault();
                        var isFile = listBox?.ItemsSource == File.View;
                        var isDlc = listBox?.ItemsSource == Dlc.View;
                        var isTrans = listBox?.ItemsSource == Trans.View;
                        var isMusic = listBox?.ItemsSource == Music.View;
                        var isFilter = listBox?.ItemsSource == Filter.View;
                        var isSourceOverLay = listBox?.ItemsSource == SourceOverLay.View;
                        var isText = listBox?.ItemsSource == Text.View;
                        var isDlcFile = listBox?.ItemsSource == File.DlcFile.View;
                        var isBackgroundImage = listBox?.ItemsSource == File.BackGroundSourceImage.View;
                        var isCloudDlc = listBox?.ItemsSource == File.CloudDlcFile.View;
                        // Maps the list under the mouse to a menu type: 1 file, 2 dlc, 3 trans, 4
                        // music, 5 filter, 6 overlay, 7 text, 8 file dlc, 9 background image, 10
                        // cloud dlc. With no ListBox ancestor, every test is false and type 0
                        // gives the default menu.
                        MenuManager.Instance.CreateMenusEdit(
                            GetDisabledMenus(isTrans ? 3 :
                            isDlc ? 2 : 
                            isDlcFile ? 8 :
                            isFile ? 1 :
                            isMusic ? 4 :
                        isFilter ? 5 :
                        isSourceOverLay ? 6 :
                        isText ? 7 :
                            isBackgroundImage ? 9 :
                            isCloudDlc ? 10 
                        : 0));
                    }
                    // Makes WPF re-query CanExecute so the new menu entries show their current
                    // enabled state.
                    CommandManager.InvalidateRequerySuggested();
                }
            }, token, System.Windows.Threading.DispatcherPriority.Normal);
        }

        //清空所选
        public void ClearSelection()
        {
            // Only categories in Items are cleared, so the overlay category is skipped when OpenGL
            // is not supported.
            Items.ForEach(source => source.ClearSelection());
        }
    }
}
