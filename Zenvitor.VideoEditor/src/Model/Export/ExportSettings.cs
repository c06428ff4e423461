/*
 * Holds the export dialog's settings as one lazily created shared instance and runs the export of
 * the current output media. The constructor picks a default output folder and builds reactive
 * pipelines: Extension, frame rate, frame size, sample rate and channel layout all follow the
 * selected Format, and the composed output path is pushed into the current media's convert task.
 * ExcuteExport reloads the saved format choices through LoadUserProfile and BuildData, shows the
 * settings dialog, and on Export or Publish saves those choices, picks a free file name and calls
 * ExportCore. ExportCore fills the convert task from Format, runs the native FFmpeg command on a
 * worker task, and lets the progress dialog's closing handler drive cancelling, finish actions and
 * upload steps. The static isPublish flag is shared by the native progress callback, ExportCore's
 * handlers and DelPunlishFiles, so it must be set before ExportCore runs.
 */
using Zenvitor.CommUtilities.Native;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.Media.FFMpeg;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.Model.ThirdPartUpload;
using Zenvitor.VideoEditor.Profiles;
using Zenvitor.VideoEditor.Properties;
using Zenvitor.VideoEditor.Services;
using Zenvitor.VideoEditor.SubtitleEdit;
using Zenvitor.VideoEditor.View;
using Zenvitor.VideoEditor.ViewModel;
using log4net;
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json;
using Reactive.Bindings.Extensions;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.IO;
using System.Linq;
using System.Media;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Joins;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Collections.Generic;
using ServiceStack;
using ServiceStack.Text;
using Point = System.Windows.Point;
using RSize = System.Windows.Size;

namespace Zenvitor.VideoEditor.Model.Export
{
    using Zenvitor.Media.MediaInfoLib;
    /// <summary>
    /// Reactive settings object: RaiseAndSetIfChanged and the [Reactive] and [ObservableAsProperty]
    /// attributes raise the change notifications the pipelines below listen to, and the inherited
    /// Disposer and Canceller end those subscriptions together with this object.
    /// </summary>
    internal class ExportSettings : ReactiveObjectEx
    {
        /// <summary>
        /// Logger found by a fixed name string, so its output is grouped under that name whatever
        /// the runtime type is.
        /// </summary>
        private static log4net.ILog AnotarLogger = log4net.LogManager.GetLogger("Zenvitor.VideoEditor.Model.Export.ExportSettings");       
        private const string UserProfileCacheKey = "Zenvitor.VideoEditor.Model.Export.ExportSettings.Cache";
        
        /// <summary>
        /// ExecutionAndPublication lets only one thread run the constructor; other threads block
        /// and get the same object. Lazy in this mode also caches an exception thrown by the
        /// constructor, and the constructor reads App settings and ViewModelLocator, so the first
        /// access has to come after those are ready.
        /// </summary>
        private static readonly Lazy<ExportSettings> LazyInstance = new Lazy<ExportSettings> (() => new ExportSettings (), LazyThreadSafetyMode.ExecutionAndPublication);
        /// <summary>
        /// Profile names in XML order, filled once by the first BuildData call that finds it empty.
        /// Their order decides the order of FormatsAll. The list is public and static, so every
        /// caller shares it.
        /// </summary>
        public static List<string> typeNames = new List<string>();
        public static ExportSettings Instance
        {
            get
            {
                return LazyInstance.Value;
            }
        }
        private static string outputRoot = Path.Combine(App.AppdataDir, "log")+ "\\" + "OutputAvs.json";
        /// <summary>
        /// Set to true by the Publish button and to false by the Export button before ExportCore
        /// runs. It is static so the static ProgressCallback and DelPunlishFiles can read it. It
        /// stays at its last value between exports.
        /// </summary>
        private static bool  isPublish = false;

        /// <summary>
        /// Timeline last loaded into TimelineBuilder: the preview timeline once the settings dialog
        /// opens, replaced by the export timeline inside ExportCore.
        /// </summary>
        private TimeLine outputTimeLine;

        /// <summary>
        /// Order matters here: the three lists are created before InitObservers subscribes to
        /// Formats, and Directory is set before the Directory-driven pipelines are built, so the
        /// first generated file name already scans the real output folder.
        /// </summary>
        public ExportSettings()
        {
            CanPunlish = true;
            IsShowPunlish = true;
            // Starts in publish-only mode when the app runs as the cloud build. This changes the
            // progress scaling in ProgressCallback and the dialog text in ExportCore.
            OnlyPunlish = App.IsRecCloudVersion;
            IsSelectSrt = true;
            Formats = new ReactiveList<OutputFormatInfo>().ListDisposeWith(Disposer);
            FormatsAll = new ReactiveList<OutputFormatInfo>().ListDisposeWith(Disposer);
            FormatsDisplayed = new ReactiveList<OutputFormatInfo>().ListDisposeWith(Disposer);
            // The default folder is Documents\Company\Product\Output and is created when missing.
            // Any failure leaves Directory as an empty string and logs it. Directory.Exists then
            // returns false for it, so GenerateFileName falls back to number 1.
            try
            {   
                Directory = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.Personal), App.Company, App.Product, "Output");
                if (App.IsVideoCruise)
                {
                    Directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), App.Company, App.Product, "Output");
                }
                if (!System.IO.Directory.Exists (Directory))
                {
                    System.IO.Directory.CreateDirectory (Directory);
                }
            }
            catch (Exception e)
            {
                Directory = "";               
                string error = "Create MyDocuments error! " +  e.Message;
                AnotarLogger.Error(error);
            }
            // Passes the dialog title to the shared folder-picker command and returns whatever
            // path string that command yields.
            ChooseOutputDirCommand = ReactiveCommand.CreateFromObservable((string title) => CommonObservable.Instance.CommandSelectFolder.Execute (title)).DisposeWith (Disposer);
            // Whitespace-only or null results are dropped, so Directory keeps its old value. A
            // chosen folder is stored as its full path, which in turn regenerates the file name
            // and updates out_file through InitObservers.
            ChooseOutputDirCommand.Where(dir => !string.IsNullOrWhiteSpace(dir))
                .Select(dir => new DirectoryInfo (dir).FullName).BindTo (this, settings => settings.Directory).DisposeWith (Disposer);

            // Every derived read-only property below follows the selected Format through this one
            // observable.
            var formatChanged = this.WhenAnyValue (settings => settings.Format);
            // The extension is lower-cased, and a null format or a null extension gives "mp4".
            // Example: a format with Extension "MOV" yields "mov".
            formatChanged.Select (info => info?.Extension?.ToLowerInvariant () ?? "mp4").ToPropertyEx (this, settings => settings.Extension).DisposeWith (Disposer);
            // Select plus Switch subscribes to the current format's own VideoFrameRate and drops
            // the previous format's subscription, so editing the selected format updates FrameRate
            // while edits to formats no longer selected are ignored. A null format yields 0. 25 is
            // only the value shown before the first emission.
            formatChanged.Select (info => info?.WhenAnyValue (formatInfo => formatInfo.VideoFrameRate) ?? Observable.Return (decimal.Zero)).Switch ().ToPropertyEx (this, settings => settings.FrameRate, 25).DisposeWith (Disposer);
            // Same pattern for the frame size. A null format yields Size.Empty, and 1280x720 is
            // shown only before the first emission.
            formatChanged.Select (info => info?.WhenAnyValue (formatInfo => formatInfo.VideoFrameSize) ?? Observable.Return (RSize.Empty)).Switch ().ToPropertyEx (this, settings => settings.FrameSize, new RSize (1280, 720)).DisposeWith (Disposer);
            formatChanged.Select (info => info?.WhenAnyValue (formatInfo => formatInfo.AudioSampleRate) ?? Observable.Return (0)).Switch ().ToPropertyEx (this, settings => settings.SampleRate, 44100).DisposeWith (Disposer);
            formatChanged.Select (info => info?.WhenAnyValue (formatInfo => formatInfo.AudioChannel) ?? Observable.Return ("stereo")).Switch ().ToPropertyEx (this, settings => settings.ChannelLayout).DisposeWith (Disposer);

            // InitObservers subscribes with WhenAnyValue, which emits the current values at once,
            // so the file name is already generated once there. The explicit call repeats it with
            // the settled Directory.
            InitObservers ();
            GenerateFileName ();
            // Overrides the true set above with the passport's capability. ExportCore only creates
            // an upload view model when this is true.
            IsShowPunlish = ViewModelLocator.Instance.Passport.CanUseRecCloudService;
        }

        //Callback function
        [MarshalAs(UnmanagedType.FunctionPtr)]
        private static CSCallback _progressCallback;
        /// <summary>
        /// Called from native code with a pointer to a ProgressInfo struct. It copies the struct
        /// out and writes a 0-to-1 fraction to FileExport. When publishing, or in publish-only
        /// mode, it divides by 200 so the export fills only the first half: a reported 100 becomes
        /// 0.5, the value the upload progress in ToPublish starts from. Returning 0 is the value
        /// handed back to the native caller.
        /// </summary>
        private static int ProgressCallback(IntPtr progressPtr)
        {
            ProgressInfo progress = (ProgressInfo)Marshal.PtrToStructure(progressPtr, typeof(ProgressInfo));
            FileExport.Instance.Progress = ((double)progress.Progress) / (isPublish || ExportSettings.Instance.OnlyPunlish ?200 : 100);
            return 0;
        }

        /// <summary>
        /// One entry per profile, chosen by BuildData. Its changes feed FormatsDisplayed through
        /// InitObservers.
        /// </summary>
        [JsonIgnore]
        public ReactiveList<OutputFormatInfo> Formats { get; }

        /// <summary>
        /// Every distinct profile-and-quality pair. SaveUserProfile persists this whole list, and
        /// Formats is picked from it.
        /// </summary>
        [JsonIgnore]
        public ReactiveList<OutputFormatInfo> FormatsAll { get; }

        [JsonIgnore]
        public ReactiveList<OutputFormatInfo> FormatsTemple { get; set; }

        /// <summary>
        /// Formats filtered to the current FormatType on the UI thread. Its reset drives the choice
        /// of Format.
        /// </summary>
        [JsonIgnore]
        public ReactiveList<OutputFormatInfo> FormatsDisplayed { get; }

        /// <summary>
        /// Chooses which formats are displayed, the file name prefix, and the subtitle, audio or
        /// video branch of the export.
        /// </summary>
        [Reactive]
        public FormatType FormatType { get; set; }

        /// <summary>
        /// A null value is ignored, so Format can never be cleared through the setter. AutoAdjust
        /// runs on every non-null assignment, even when the same object is assigned again, because
        /// it comes before the change check.
        /// </summary>
        public OutputFormatInfo Format
        {
            get
            {
                return _format;
            }
            set
            {
                if (value != null)
                {
                    // While IsDurationOutOfPublish is true, CanPunlish and PublishToolTip are left
                    // as they are, whatever the format.
                    if(!IsDurationOutOfPublish)
                    {
                        // Compares the format's own Extension case-sensitively, unlike the
                        // lower-cased Extension property. For example "gif" disables publishing
                        // and shows the gif tooltip, while "mp4" enables it.
                        if (value.Extension == "gif" || value.Extension == "mp3" || value.Extension == "aac")
                        {
                            CanPunlish = false;
                            PublishToolTip = LanguageManager.Instance["export_gif_enabled"];
                        }
                        else
                        {
                            CanPunlish = true;
                            PublishToolTip = LanguageManager.Instance["publish"];
                        }
                    }

                    value.AutoAdjust();
                    this.RaiseAndSetIfChanged (ref _format, value);
                }
            }
        }
        private OutputFormatInfo _format;

        /// <summary>
        /// A value containing any invalid file name character is silently rejected and the old name
        /// stays. A null value throws from IndexOfAny. Example: "clip:1" is rejected, "clip_1" is
        /// accepted.
        /// </summary>
        public string FileName { get => fileName; set { if (value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0) this.RaiseAndSetIfChanged(ref fileName, value); } }
        private string fileName;

        /// <summary>
        /// Same rule as FileName, used only when FormatType is Subtitle.
        /// </summary>
        public string SubtitleFileName { get => subtitleFileName; set { if (value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0) this.RaiseAndSetIfChanged(ref subtitleFileName, value); } }
        private string subtitleFileName;

        [Reactive]
        public string Directory { get; set; }

        /// <summary>
        /// Toggled by the Format setter, and held false while a publish export runs.
        /// </summary>
        [Reactive]
        public bool CanPunlish { get; set; }

        [Reactive]
        public bool IsShowPunlish { get; set; }

        [Reactive]
        public string PublishToolTip { get; set; }

        /// <summary>
        /// When true, format changes stop touching CanPunlish and PublishToolTip.
        /// </summary>
        [Reactive]
        public bool IsDurationOutOfPublish { get; set; }

        [Reactive]
        public bool OnlyPunlish { get; set; }

        /// <summary>
        /// The three subtitle flags are independent. Each selected one writes its own file during a
        /// subtitle export.
        /// </summary>
        [Reactive]
        public bool IsSelectAss { get; set; }

        [Reactive]
        public bool IsSelectSrt { get; set; }

        [Reactive]
        public bool IsSelectText { get; set; }

        [ObservableAsProperty]
        public string Extension { get; }

        [ObservableAsProperty]
        public RSize FrameSize { get; set; }

        [ObservableAsProperty]
        public decimal FrameRate { get; }

        [ObservableAsProperty]
        public int SampleRate { get; }

        [ObservableAsProperty]
        public string ChannelLayout { get; }

        [JsonIgnore]
        public ReactiveCommand<string, string> ChooseOutputDirCommand { get; }
        [JsonIgnore]
        public ReactiveCommand<string, string> PublishCommand { get; }

        /// <summary>
        /// Wires three pipelines that live as long as Canceller: the output path into the convert
        /// task, file name regeneration, and the rebuild of the displayed format list together with
        /// the choice of Format.
        /// </summary>
        private void InitObservers ()
        {
            // Builds dir\file.ext only when all three parts are non-null, for example "C:\Out",
            // "MyVideo_3" and "mp4" give C:\Out\MyVideo_3.mp4. Combined with the current output
            // media, the path is written to its convert task, so a change of the media also
            // receives the latest path. Null paths, and media without a convert task, are filtered
            // out.
            this.WhenAnyValue(settings => settings.Directory, settings => settings.FileName, settings => settings.Extension,
                (dir, file, ext) =>
                {
                    if(dir != null && file != null && ext != null)
                    {
                        return Path.Combine(dir, file + '.' + ext);
                    }
                    return null;
                })
                .CombineLatest(OutputMedia.Current, (file, media) => new { file, media })
                .Where(args => args?.file != null && args.media?.MediaEditor?.Out_Convert_task != null)
                .Subscribe(args =>
                {
                    args.media.MediaEditor.Out_Convert_task.out_file = args.file;
                }, Canceller.Token);

            // Either a folder change or a type change renames an auto-named file. Example:
            // switching from Video to Audio turns MyVideo_2 into the next free MyAudio_n.
            Observable.Merge(this.WhenAnyValue(settings => settings.Directory).ToUnit(), this.WhenAnyValue(settings => settings.FormatType).ToUnit())
                .Subscribe(unit =>
                {
                    GenerateFileName();
                }, Canceller.Token);

            // Any change or reset of Formats, or a change of FormatType, refilters the list on the
            // UI dispatcher. CombineLatest needs both sides to have emitted, and WhenAnyValue
            // supplies FormatType at once.
            Observable.Merge(Formats.Changed.ToUnit(), Formats.ShouldReset)
                .Select(args => Formats)
                .CombineLatest(this.WhenAnyValue(settings => settings.FormatType), (list, type) => list.Where(info => info.Type == type).ToArray())
                .ObserveOnUIDispatcher()
                .Subscribe(formats =>
                {
                    // Suppressing notifications makes the clear and the refill raise a single
                    // reset instead of one event per item, and that reset drives the subscription
                    // below.
                    using (FormatsDisplayed.SuppressChangeNotifications())
                    {
                        FormatsDisplayed.Clear();
                        FormatsDisplayed.AddRange(formats);
                    }
                }, Canceller.Token);
            // After each refill, the current Format is kept if it is still listed.
            FormatsDisplayed.ShouldReset.Subscribe(unit =>
            {
                if (!FormatsDisplayed.Contains(Format))
                {
                    // If the list is empty this yields null, which the Format setter ignores, so
                    // the old format stays selected.
                    Format = FormatsDisplayed.FirstOrDefault();
                }
                else
                {
                    // Same object kept: the property change is raised anyway so bound selectors
                    // re-select it in the rebuilt list.
                    this.RaisePropertyChanged(nameof(Format));
                }
            }, Canceller.Token);
        }

        /// <summary>
        /// Rebuilds FormatsAll and then Formats from the saved entries plus the XML default
        /// profiles. Saved entries come first, so for a given profile name and quality a saved
        /// entry takes precedence over a freshly built default.
        /// </summary>
        void BuildData(IEnumerable<OutputFormatInfo> datas = null)
        {
            using(FormatsAll.SuppressChangeNotifications())
            {
                try
                {
                    // Old entries are disposed before clearing, and any exception thrown by
                    // Dispose is swallowed so the rebuild still happens.
                    FormatsAll.ForEach(info => info.Dispose());
                }
                catch{}
                FormatsAll.Clear();
                List<OutputFormatInfo> formatsAllTemple = new List<OutputFormatInfo>();   
                // Default profiles are those not already used by a saved entry. Except relies on
                // Profile equality. Each remaining profile gets a new OutputFormatInfo, which is
                // appended after the saved entries. A null datas is treated as empty.
                var defaultProfiles = (from Profile item in XmlProfiles.Instance.Profiles
                                       select item).Except(from OutputFormatInfo item in datas ?? new OutputFormatInfo[0]
                                                           select item.Profile).Distinct().ToArray();

                // Filled only on the first call that sees an empty list, so later changes to the
                // XML profiles do not reorder entries.
                if (typeNames.Count() == 0)
                {
                    typeNames.AddRange(from Profile o in XmlProfiles.Instance.Profiles select o.Name);
                }

                (datas ?? Enumerable.Empty<OutputFormatInfo>()).Concat(from Profile profile in defaultProfiles
                                                                       select new OutputFormatInfo(profile)).ForEach(item => {
                                                                           formatsAllTemple.Add(item);
                                                                       });


                //for avi 
                var list = formatsAllTemple.Where(o => o.Extension == "avi" || o.Extension == "mov" || o.Extension == "mkv").ToList();
                // Container formats whose profile has an XVID video stream are reset to the first
                // XML profile with the same extension.
                foreach (var item in list)
                {
                    if(item.Profile.Videos.FirstOrDefault(o => o.Codec == "XVID") != null)
                    {
                        Profile profile = XmlProfiles.Instance.Profiles.FirstOrDefault(o => o.Extension == item.Extension);
                        item.ResetProfile(profile);
                    }
                }

                // typeNames is empty only when the XML has no profiles. Then the else branch sorts
                // the saved entries by name.
                if (typeNames.Count > 0)
                {
                    // Output follows typeNames order. Within a name, each distinct quality keeps
                    // its first entry. Entries whose profile name is not in typeNames are left
                    // out. Example: names [MP4, AVI] with MP4 qualities 0 and 1 give MP4/0, MP4/1,
                    // AVI/0.
                    foreach (var typeName in typeNames)
                    {
                        foreach (var typeQuality in (from o in formatsAllTemple where o.Profile.Name == typeName select o.Quality).Distinct())
                        {
                            FormatsAll.Add(formatsAllTemple.FirstOrDefault(o => o.Profile.Name == typeName && o.Quality == typeQuality));
                        }
                    }
                }
                else
                {
                    var temple = (from o in formatsAllTemple
                                  group o by new
                                  {
                                      o.Profile.Name,
                                      o.Quality
                                  } into s
                                  select new
                                  {
                                      Name = s.Key.Name,
                                      Quality = s.Key.Quality
                                  }).OrderBy(o => o.Name).ToList();


                    foreach (var typeItem in temple)
                    {
                        FormatsAll.Add(formatsAllTemple.FirstOrDefault(o => o.Profile.Name == typeItem.Name && o.Quality == typeItem.Quality));
                    }
                }
            }
            // Formats gets one entry per profile: the selected one first, otherwise the entry with
            // Quality 0, otherwise the first entry listed.
            using (Formats.SuppressChangeNotifications())
            {
                try
                {
                    Formats.ForEach(info => info.Dispose());
                }
                catch{}
                Formats.Clear();
                var profiles = from o in FormatsAll
                           group o by o.Profile into s
                           select s.Key;
                foreach (var Item in profiles)
                { 
                    if(FormatsAll.Where(o => o.Profile.Name == Item.Name).Any(o => o.IsSelect))
                    {
                        Formats.Add(FormatsAll.Where(o => o.Profile.Name == Item.Name).FirstOrDefault(o => o.IsSelect));
                    }
                    else if (FormatsAll.Where(o => o.Profile.Name == Item.Name).Any(o => o.Quality == 0))
                    {
                        Formats.Add(FormatsAll.Where(o => o.Profile.Name == Item.Name).FirstOrDefault(o => o.Quality == 0));
                    }
                    else
                    {
                        Formats.Add(FormatsAll.Where(o => o.Profile.Name == Item.Name).FirstOrDefault());
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void GenerateFileName()
        {
            if (FormatType == FormatType.Subtitle)
            {
                // Subtitle names are numbered separately with the MyText_ prefix. FileName is left
                // untouched while the type is Subtitle.
                if (string.IsNullOrWhiteSpace(SubtitleFileName) || SubtitleFileName.StartsWith("MyText_", StringComparison.OrdinalIgnoreCase))
                {
                    string titleText = "MyText_";
                    int j = 1;
                    string dir = Directory;
                    if (System.IO.Directory.Exists(dir))
                    {
                        string[] files = System.IO.Directory.EnumerateFiles(dir, $"{titleText}*.*").Select(Path.GetFileNameWithoutExtension)
                            .Where(s => s?.StartsWith(titleText) ?? false).ToArray();

                        if (files.Any())
                        {
                            // Range is evaluated lazily and stops at the first free number.
                            // Example: MyText_1.srt and MyText_3.ass exist, so the result is 2.
                            j = Enumerable.Range(1, int.MaxValue).FirstOrDefault(i =>
                                !files.Contains($"{titleText}{i}", StringComparer.OrdinalIgnoreCase));

                            // FirstOrDefault returns 0 when no number matches, and this puts it
                            // back to 1.
                            if (j < 1)
                                j = 1;
                        }
                    }
                    SubtitleFileName = $"{titleText}{j}";
                }
            }
            else if (string.IsNullOrWhiteSpace(FileName) || FileName.StartsWith("MyVideo_", StringComparison.OrdinalIgnoreCase) || FileName.StartsWith("MyAudio_", StringComparison.OrdinalIgnoreCase))
            {
                // Audio uses MyAudio_ and every other type uses MyVideo_. Example: the folder
                // holds MyVideo_1.mp4 and MyVideo_2.mov, so FileName becomes MyVideo_3.
                string titleText = "My" + (FormatType == FormatType.Audio ? "Audio" : "Video") + "_";
                int j = 1;
                string dir = Directory;
                if (System.IO.Directory.Exists(dir))
                {
                    string[] files = System.IO.Directory.EnumerateFiles(dir, $"{titleText}*.*").Select(Path.GetFileNameWithoutExtension)
                        .Where(s => s?.StartsWith(titleText) ?? false).ToArray();

                    if (files.Any())
                    {
                        j = Enumerable.Range(1, int.MaxValue).FirstOrDefault(i =>
                            !files.Contains($"{titleText}{i}", StringComparer.OrdinalIgnoreCase));

                        if (j < 1)
                            j = 1;
                    }
                }
                FileName = $"{titleText}{j}";
            }

        }

        /// <summary>
        /// Reads back the 4-tuple written by SaveUserProfile: all formats, type, folder and
        /// selected format. Any parse failure is swallowed and the defaults are built instead.
        /// </summary>
        private async Task LoadUserProfile(OutputMedia outputMedia)
        {
            Tuple<OutputFormatInfo[], FormatType, string, OutputFormatInfo> settings = null;
            try
            {
                settings = Setting.Instance?.ExportSetting?.FromJson<Tuple<OutputFormatInfo[], FormatType, string, OutputFormatInfo>>();
            }
            catch{}
            if(settings != null)
            {
                // BuildData runs first so FormatsAll and Formats exist before FormatType changes
                // refilter FormatsDisplayed.
                BuildData(settings.Item1);

                // Setting Directory here also re-triggers file name generation through
                // InitObservers.
                FormatType = settings.Item2;
                Directory = settings.Item3;
                // The selected format is matched in the saved list by profile and quality, because
                // the deserialized Item4 is a separate object from the entries in Item1.
                var format = settings.Item1.FirstOrDefault(info =>
                    info.Profile == settings.Item4.Profile && info.Quality == settings.Item4.Quality);

                format.AutoAdjust();
                Format = format;
            }
            else
            {
                BuildData();
            }
            // Yield makes the method resume asynchronously after the synchronous work above.
            await Task.Yield();
        }

        /// <summary>
        /// Saves FormatsAll, FormatType, Directory and Format as one JSON tuple into the settings.
        /// The string is set even if Save throws, because save errors are swallowed.
        /// </summary>
        private async Task SaveUserProfile(OutputMedia outputMedia)
        {
            if (Setting.Instance != null)
            {
                Setting.Instance.ExportSetting = Tuple.Create(FormatsAll.ToArray(), FormatType, Directory, Format).ToJson();                
                try
                {
                    Setting.Instance.Save();
                }
                catch
                {

                }
            }
            await Task.Yield();
        }


        /// <summary>
        /// Maps a platform profile name to its upload page and opens it. Null or empty names do
        /// nothing at all.
        /// </summary>
        private async Task UploadToPlatform(string platformName)
        {
            if (string.IsNullOrEmpty(platformName))
            {
                return;
            }
            string url = "";
            // An unknown name leaves url as an empty string. The behavior record and the open
            // command still run with it.
            switch (platformName)
            {
                case "RecCloud": url = Urls.Instance.RecCloudUrl; break;
                case "Bilibili": url = Urls.Instance.BilibiliUrl; break;
                case "Youku": url = Urls.Instance.YoukuUrl; break;
                case "YouTube": url = Urls.Instance.YoutubeUrl; break;
                case "Vimeo": url = Urls.Instance.VimeoUrl; break;
                case "FaceBook":
                case "Facebook": url = Urls.Instance.FacebookUrl; break;
                case "GoogleDrive": url = Urls.Instance.GoogleDriveUrl; break;
                case "Dropbox": url = Urls.Instance.DropBoxUrl; break;
                case "Weibo": url = Urls.Instance.WeiboUrl; break;
                case "TikTok": url = Urls.Instance.TiktokUrl; break;
                default: break;
            }
            BehaviorHelper.Upload.SetData("UploadInfo", platformName);
            // Subscribe starts the command on a pool thread. The await covers only that start, not
            // the opening of the page.
            await Task.Run(() => { CommonObservable.Instance.CommandOpenUrl.Execute(url).Subscribe(); });
            await Task.Yield();
        }

        /// <summary>
        /// Call this function to start export process
        /// </summary>
        /// <param name="formatType">export type, audio or video. Sometimes it's just a string, and will be converted to FormatType type</param>
        /// <param name="updateInitSourceCRC"></param>
        /// <returns></returns>
        public async Task ExcuteExport(object formatType, Action<string> updateInitSourceCRC = null, FormatType formatTypeSelect = FormatType.None)
        {
            {
                // Flow: register the native progress callback, load the saved formats, apply the
                // requested type, regenerate the name, then show the settings dialog until it
                // closes. Its closing handler keeps the dialog open with args.Cancel while it
                // handles Publish or Export, and closes it with the result of ExportCore.
                PlayerService.SetPlaying(PlayerService.MainPlayer);

                // The static field keeps the delegate reachable for as long as native code may
                // call it.
                _progressCallback = ProgressCallback;
                MediaLib.SetProgressCallback(_progressCallback);

                // Without a current output media the export cannot start, and the exception goes
                // to the caller.
                var outputMedia = OutputMedia.Current.Value;
                if (outputMedia == null)
                    throw new NullReferenceException(@"OutputMedia.Current.Value == null");

                // The format lists are rebuilt from the saved settings every time the dialog
                // opens.
                await LoadUserProfile(outputMedia);

                // "audio", "video" and "platform" set the type. "tab" and "editor" only record
                // usage and keep the loaded type. Any other value, including null, which
                // Convert.ToString makes into an empty string, changes nothing.
                switch (Convert.ToString(formatType))
                {
                    case "audio":
                        FormatType = FormatType.Audio;
                        break;
                    case "video":
                        FormatType = FormatType.Video;
                        break;
                    case "platform":
                        FormatType = FormatType.Platform;
                        break;
                    case "tab":
                        BehaviorHelper.FunctionUsing.SetData("export_tab", "1");
                        break;
                    case "editor":
                        BehaviorHelper.FunctionUsing.SetData("export_editor", "1");
                        break;
                }
                // An explicit selection overrides both the saved type and the string parameter.
                if(formatTypeSelect!= FormatType.None)
                {
                    FormatType = formatTypeSelect;
                }
                // WhenAnyValue only fires on changes, so this call renumbers against files created
                // since the last dialog even when neither type nor folder changed.
                GenerateFileName();
                await DialogHostHelper.Show(outputMedia, (sender, args) =>
                {


                    // Builds and loads the preview timeline when the dialog opens, and logs it as
                    // JSON with type names at debug level.
                    outputTimeLine = outputMedia.ToPreviewTimeLine();
                    TimelineBuilder.LoadTimeLine(outputTimeLine);
                    //Preview timeline
                    {
                        string s = "Preview TimeLine :\n" + outputTimeLine.JsonToString(true,true,Newtonsoft.Json.Formatting.None, Newtonsoft.Json.DefaultValueHandling.Ignore, Newtonsoft.Json.TypeNameHandling.All);
                        AnotarLogger.Debug(s);
                    }

                }, async (sender, args) =>
                 {
                     // Dialogs closed by cancellation skip all handling.
                     if (args.IsCancelled) return;
                     switch (Convert.ToString(args.Parameter))
                     {
                         // The Publish button: args.Cancel keeps the settings dialog open while
                         // the export and upload run.
                         case "Publish":// publish
                         {
                             args.Cancel();
                             isPublish = true;

                             UploadBehavior();

                             BehaviorHelper.FunctionUsing.SetData("kwai_publish_click", "kwai_publish_before_output_click");

                             // This is the path composed by the InitObservers pipeline from
                             // Directory, FileName and Extension.
                             string publishFile = outputMedia.MediaEditor.Out_Convert_task.out_file;
                         
                             // The choices are saved before exporting, so they persist even if the
                             // export fails.
                             await SaveUserProfile(outputMedia);
                         
                             try
                             {
                                 // Picks a free name and ensures its folder exists. Any failure is
                                 // swallowed and the earlier path is kept.
                                 publishFile = FileNameCheck(publishFile);
                                 outputMedia.MediaEditor.Out_Convert_task.out_file = publishFile;
                                 new FileInfo(publishFile).Directory?.Create();
                             }
                             catch { }
                            

                             // Video publishing renders into the Upload folder under AppdataDir
                             // with the same file name instead of the chosen folder. The convert
                             // task keeps the chosen path, and ExportCore swaps outFile in only
                             // while building the arguments.
                             if (isPublish && FormatType == FormatType.Video)
                             {
                                 var name = Path.GetFileName(outputMedia.MediaEditor.Out_Convert_task.out_file);
                                 var uploadFolder = Path.Combine(App.AppdataDir, "Upload");
                                 if (!System.IO.Directory.Exists(uploadFolder))
                                 {
                                     System.IO.Directory.CreateDirectory(uploadFolder);
                                 }
                                 publishFile = Path.Combine(uploadFolder, name);
                             }

                         
                             // Requires login. An unactivated user must accept the reminder, and
                             // the account must pass the space check, before anything is rendered.
                             if (await JudgeLogin())
                             {
                                 if (!ViewModelLocator.Instance.Passport.IsActivated && !await ViewModelLocator.Instance.Passport.ShowReminderCommand.Execute())
                                 {
                                     break;
                                 }

                                 if (await RecCloudService.CheckAccountSpace(ViewModelLocator.Instance.Passport.ApiToken, ViewModelLocator.Instance.Passport.UserId))
                                 {
                                     // CanPunlish stays false while this export runs so the button
                                     // cannot start a second one.
                                     outputMedia.Report();
                                     CanPunlish = false;
                                     var retExportPub = await ExportCore(outputMedia, publishFile, true, updateInitSourceCRC);
                                     CanPunlish = true;
                                     (sender as DispatcherObject).SafeInvoke(
                                         () =>
                                         {
                                             // Closes the settings dialog on its own dispatcher
                                             // with the export result, unless the result is
                                             // "Retry" or the session has already ended.
                                             if (!args.Session.IsEnded && !string.Equals(retExportPub as string, "Retry"))
                                             {
                                                 args.Session.Close(retExportPub);
                                             }
                                         });
                                 }
                             }

                             break;
                         }

                         // The Export button: also cancels closing, and clears isPublish so
                         // progress scaling and cleanup use the plain export path.
                         case "Export":// export
                         {
                             args.Cancel();
                             isPublish = false;
                             UploadBehavior();


                             var outFile = outputMedia.MediaEditor.Out_Convert_task.out_file;
                             // An empty path, a missing folder or an unwritable folder shows a
                             // message and keeps the settings dialog open.
                             if (!FilePathCheck(outFile))
                             {
                                 break;
                             }
                         
                             await SaveUserProfile(outputMedia);

                             //subtitle export
                             if (FormatType == FormatType.Subtitle)
                             {
                                 // Subtitle export: with no text items an info dialog is shown and
                                 // nothing is written.
                                 string subtitleFile = "";
                                 if (AssCommon.GetUseTextItems(false, false).Count == 0)
                                 {
                                     Zenvitor.VideoEditor.View.DialogContainer noSubtitleDialog = new View.DialogContainer(new System.Windows.Controls.TextBlock() { Width = 560, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Text = LanguageManager.Instance["no_subtitle_tip"], HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }, LanguageManager.Instance["export"], "Pop/pop-outport") { DialogButton = DialogButton.OK, Width = 682, Height = 268 };
                                     await DialogHostHelper.Show(noSubtitleDialog);
                                     break;
                                 }
                                 // Each selected format writes its own file from Directory and
                                 // subtitleFileName. subtitleFile ends up as the last one written,
                                 // with srt after txt after ass, and that file is what the success
                                 // dialog opens. With none selected it stays empty.
                                 if (IsSelectAss)
                                 {
                                     BehaviorHelper.FunctionUsing.SetData("subtitle_export_format", "ass");
                                     subtitleFile = Path.Combine(Directory, subtitleFileName + '.' + "ass");
                                     SubtitleCommon.ExportSubtitle(SubtitleCommon.SubtitleType.Ass, subtitleFile, null);
                                 }
                                 if (IsSelectText)
                                 {
                                     BehaviorHelper.FunctionUsing.SetData("subtitle_export_format", "txt");
                                     subtitleFile = Path.Combine(Directory, subtitleFileName + '.' + "txt");
                                     SubtitleCommon.ExportSubtitle(SubtitleCommon.SubtitleType.Txt, subtitleFile, null);
                                 }
                                 if (IsSelectSrt)
                                 {
                                     BehaviorHelper.FunctionUsing.SetData("subtitle_export_format", "srt");
                                     subtitleFile = Path.Combine(Directory, subtitleFileName + '.' + "srt");
                                     SubtitleCommon.ExportSubtitle(SubtitleCommon.SubtitleType.Srt, subtitleFile, null);
                                 }
                                 // After the success dialog closes, the settings dialog is closed
                                 // too.
                                 await ExportSubtitle(subtitleFile);
                                 if (!args.Session.IsEnded)
                                 {
                                     args.Session.Close("close");
                                 }
                                 break;
                             }

                             //video export
                             BehaviorHelper.FunctionUsing.SetData("export_background_color",Globals.GlobalVariable.Instance.BackgroundPicturePathLast != ""? "-2": Globals.GlobalVariable.Instance.BackgroundColorLast.ToString());
                             // Records the background choice, recording -2 when a background
                             // picture path is set, then picks a free file name as the Publish
                             // branch does.
                             try
                             {
                                 outFile = FileNameCheck(outFile);
                                 outputMedia.MediaEditor.Out_Convert_task.out_file = outFile;
                                 new FileInfo(outFile).Directory?.Create();
                             }
                             catch { }

                             // Unactivated users must accept the reminder, otherwise the settings
                             // dialog stays open.
                             if (!ViewModelLocator.Instance.Passport.IsActivated)
                             {
                                 if (!await ViewModelLocator.Instance.Passport.ShowReminderCommand.Execute())
                                 {
                                     break;
                                 }
                             }

                             // Unlike Publish, a plain export needs no login or space check.
                             outputMedia.Report();
                             var retExportExo = await ExportCore(outputMedia, outFile, false, updateInitSourceCRC);
                        

                             if (!args.Session.IsEnded && !string.Equals(retExportExo as string, "Retry"))
                             {
                                 args.Session.Close(retExportExo);
                             }
                        
                             break;
                         }
                     }
                 });

                // After the dialog closes, an empty CRC is reported and an InitSource message with
                // a null payload is broadcast.
                updateInitSourceCRC?.Invoke(string.Empty);
                string message = "Operating ExcuteExport sendMessage play.";
                AnotarLogger.Debug(message);
                MessageBus.Current.SendMessage<InitSourceParam>(null, "InitSource");
            }
        }

        /// <summary>
        /// Shows the FileExport progress dialog. Its opened handler runs the conversion on a worker
        /// task, and its closing handler treats every parameter, whether a button or a result
        /// string passed to Session.Close, as a step of a small state machine. Most cases call
        /// args.Cancel to keep the dialog open and change fileExport.Step. Returns the value the
        /// dialog finally closes with.
        /// </summary>
        private async Task<object> ExportCore(OutputMedia outputMedia, string outFile, bool needPublish, Action<string> updateInitSourceCRC = null)
        {
            // One token source per export. It is shared by the worker task, both continuations,
            // the cancel buttons and the upload polling loop.
            var tokenSource = new CancellationTokenSource();
            var fileExport = FileExport.Instance;
            VideoUploadViewModel uploadVm = null;
            // Publish-related cases use uploadVm, which exists only when IsShowPunlish was true at
            // this point.
            if (IsShowPunlish)
            {
                uploadVm = new VideoUploadViewModel(outFile, "0", "0");                
            }
            return await DialogHostHelper.Show(fileExport, async (sender, args) =>
            {
                // Resets the shared FileExport state. Progress stays NaN until the native
                // conversion starts, when it is set to 0.
                fileExport.FileName = Path.GetFileName(outFile);
                fileExport.Progress = double.NaN;
                fileExport.Step = StepType.Export;
                fileExport.FinishAction = FinishAction.SoundReminder;
                fileExport.IsExporting = true;

                // Publishing, unless in publish-only mode, shows the uploading text instead of the
                // exporting text.
                if (isPublish && !OnlyPunlish)
                {
                    fileExport.FileDescription = LanguageManager.Instance["Uploading"];
                    fileExport.FinishActionDescription = LanguageManager.Instance["export_finish_action"];
                }
                else
                {
                    fileExport.FileDescription = LanguageManager.Instance["exporting"];
                    fileExport.FinishActionDescription = LanguageManager.Instance["export_finish_action"];
                }

                var token = tokenSource.Token;
                // Cancelling the token passes state 2 to the native converter.
                token.Register(() => MediaLib.SetConvertState(2));

                var exportTask = Task.Run(async () =>  {
                    
                    // Track items switch to export mode and the output frame size, and each video
                    // track is laid out again at that size. The second continuation restores both.
                    Zenvitor.VideoEditor.Model.Track.TrackItem.ToEditItem.Value = null;

                    // Format is read once, so selecting another format during the export does not
                    // affect this run.
                    var outputFormat = Format;

                    Zenvitor.VideoEditor.Model.Track.TrackItem.IsExporting = true;
                    Zenvitor.VideoEditor.Model.Track.TrackItem.ItemRenderingSize.Value = outputFormat.VideoFrameSize;
                    outputMedia.Items.OfType<Zenvitor.VideoEditor.Model.Track.VideoTrack>().ForEach(track =>
                    {
                        track.Layout();
                    });
                    outputMedia.UpdateMediaList();
                    await outputMedia.CheckItemsValid().ConfigureAwait(false);
                    ConvertTask outputInfo = outputMedia.MediaEditor.Out_Convert_task;
                    // Audio exports clear every video field so the command carries no video stream
                    // settings.
                    if (FormatType == FormatType.Audio) 
                    {
                        outputMedia.MediaEditor.Out_Media_type = MediaType.Audio;
                        outputInfo.out_vcname = null;
                        outputInfo.out_reso_w = 0;
                        outputInfo.out_reso_h = 0;
                        outputInfo.out_framerate = 0;
                        outputInfo.out_vbitrate = 0;
                    }
                    else 
                    {
                        outputMedia.MediaEditor.Out_Media_type = MediaType.VideoAudio;
                        outputInfo.out_vcname = outputFormat.VideoEncoder;
                        // Sizes are rounded up, so 1279.5 gives 1280. Bitrates are multiplied by
                        // 1000, so 2000 becomes 2000000.
                        outputInfo.out_reso_w = Convert.ToInt32(Math.Ceiling(outputFormat.VideoFrameSize.Width));
                        outputInfo.out_reso_h = Convert.ToInt32(Math.Ceiling(outputFormat.VideoFrameSize.Height));
                        outputInfo.out_framerate = Convert.ToDouble(outputFormat.VideoFrameRate);
                        outputInfo.out_vbitrate = outputFormat.VideoBitRate * 1000;
                    }

                    outputInfo.out_acname = outputFormat.AudioEncoder;
					outputInfo.out_samplerate = outputFormat.AudioSampleRate;
                    outputInfo.out_channel_layout = outputFormat.AudioChannel;
                    outputInfo.out_abitrate = outputFormat.AudioBitRate * 1000;
                    // Quality 1 alone sets the highquality flag, while qscale takes the raw
                    // quality value.
                    outputInfo.highquality = outputFormat.Quality == 1;
                    outputInfo.qscale = outputFormat.Quality;
                    // The "high" H.264 profile gets level 4.0 and any other profile level 3.0.
                    if (Globals.ConfigFiles.H264Profile == "high")
                        outputInfo.h264_profile_level = "4.0";
                    else
                        outputInfo.h264_profile_level = "3.0";
                    outputInfo.h264_profile = Globals.ConfigFiles.H264Profile;

                    // Runs after the resolution is set, since the watermark is only built for a
                    // non-zero width and height. Audio exports therefore never get one.
                    CheckTrialLimit(outputInfo);
                    BehaviorHelper.FunctionUsing.SetData("text_track_count",
     outputMedia.Items.OfType<TextTrack>().Where(o => o.Items.Count > 0).Count().ToString());
                    BehaviorHelper.OutputSetting.SetData("OutputQuality", outputFormat.Quality);
                    // Reports a CRC of the serialized track items before rendering.
                    updateInitSourceCRC?.Invoke(outputMedia.Items.JsonToString(true, true, Newtonsoft.Json.Formatting.None, Newtonsoft.Json.DefaultValueHandling.Ignore, Newtonsoft.Json.TypeNameHandling.All).GetCRC());

                    // Stays -1 unless FFmpeg runs.
                    int result = -1;
                    {
                        string s = "Export LoadTimeLine";
                        AnotarLogger.Info(s);
                        // The export timeline replaces the preview one in TimelineBuilder.
                        outputTimeLine = outputMedia.ToExportTimeLine();
                        TimelineBuilder.LoadTimeLine(outputTimeLine);
                        s = "Export LoadTimeLine End.";
                        AnotarLogger.Info(s);
                        //export timeline
                        s = "Export TimeLine :\n"+outputTimeLine.JsonToString(true,true,Newtonsoft.Json.Formatting.None, Newtonsoft.Json.DefaultValueHandling.Ignore, Newtonsoft.Json.TypeNameHandling.All);
                        AnotarLogger.Debug(s);

                        int textcount = 0;
                        outputMedia.Items.OfType<TextTrack>().ForEach(track => textcount += track.Items.Count());
                        BehaviorHelper.SourceMaterialOutputCount.SetData("TextCount", textcount);
                        // The command runs only when the source initializes with 0 and the
                        // timeline has content. Otherwise result is still -1 and the else branch
                        // returns "Failed".
                        if (outputMedia.MediaEditor.Init_Source(false) == 0 && TimelineBuilder.IfNotEmpty(outputTimeLine))
                        {
                            fileExport.Progress = 0;
                            // The publish path is swapped in only while the argument list is
                            // built, then the task's own out_file is restored.
                            var tempOutFile = outputInfo.out_file;
                            if (isPublish)
                                outputInfo.out_file = outFile;

                            var paramList = outputInfo.GetCmdargv();

                            outputInfo.out_file = tempOutFile;

                            s = "Do FFMpegCommand begin...";
                            AnotarLogger.Info(s);
                            // The arguments are joined with "|" and passed as UTF-8 bytes. The
                            // integer return code becomes the worker's result.
                            result = MediaLib.FFMpegCommand(Encoding.UTF8.GetBytes(string.Join("|", paramList)));
                            s = "Do FFMpegCommand end...";
                            AnotarLogger.Info(s);
                            if (!needPublish) //保存到本地视频文件夹中的导出文件
                            {
                                if (result == 0)
                                {
                                    if (File.Exists(outFile))
                                    {
                                        using (FileStream fs = new FileStream(outFile, FileMode.Open, FileAccess.Read))
                                        {
                                            var length = fs.Length;
                                            // File size in MB from bytes divided by 1048576, for
                                            // example 52428800 bytes gives 50.
                                            BehaviorHelper.UploadBehavior(new Dictionary<object, object>() { { "file_size", length / 1048576.0 }, { "output_type", "normal_export" }, { "unit", "m" } });
                                        }
                                    }
                                }
                            }
                            return (object)result;
                        }
                        else
                        {
                            return result == 0 ? (object)0 : "Failed";
                        }
                    }
                }, tokenSource.Token);
                // First continuation: cancellation and faults become "Failed" with the fault
                // logged. A publish turns success into "ToPublish2", and otherwise the int code or
                // "Failed" passes on. Because it is given the token, a token cancelled before it
                // starts cancels this continuation, and the next one then sees IsCanceled.
                var retTask = exportTask.ContinueWith(task =>
                {
                    if (task.IsCanceled || tokenSource.IsCancellationRequested)
                    {
                        return "Failed";
                    }
                    if (task.IsFaulted)
                    {
                        Exception exception = task.Exception;                        
                        string errMsg = string.Format("Export|{0}|", exception?.GetBaseException().Message);
                        AnotarLogger.Fatal(errMsg, exception);
                        return "Failed";
                    }
                    if (needPublish)
                    {
                        return "ToPublish2";
                    }
                    return task.Result;
                }, tokenSource.Token).ContinueWith(task =>
                {
                    // Second continuation, which runs in every case. The progress bar is cleared
                    // unless publishing, or unless this is a publish-only video export, since the
                    // upload carries on from the current value.
                    if (!isPublish)
                    {
                        //Publish next steps do not need to hide the progress bar
                        if (!OnlyPunlish || FormatType != FormatType.Video)
                        {
                            fileExport.Progress = double.NaN;
                        }
                        
                    }

                    // Restores the export flags and the preview rendering size even after a
                    // failure.
                    fileExport.IsExporting = false;
                    Zenvitor.VideoEditor.Model.Track.TrackItem.IsExporting = false;
                    Zenvitor.VideoEditor.Model.Track.TrackItem.ItemRenderingSize.Value = Zenvitor.VideoEditor.Model.Track.TrackBasedObject.FrameSize.Value;
                    if (task.IsCanceled || tokenSource.IsCancellationRequested)
                    {
                        return "Failed";
                    }
                    if (task.IsFaulted)
                    {
                        Exception exception = task.Exception;
                        string errMsg = string.Format("Export|{0}|", exception?.GetBaseException().Message);
                        AnotarLogger.Fatal(errMsg, exception);
                        return "Failed";
                    }
                    return task.Result;
                });

                await retTask;
                if (!args.Session.IsEnded)
                {
                    // Session result: "Canceled" if the token was cancelled, "Successful" for code
                    // 0, otherwise the value's text. So a native code 1 becomes "1", which no case
                    // below handles, and the dialog closes with it. "Failed" and "ToPublish2"
                    // re-enter this handler.
                    args.Session.Close(tokenSource.IsCancellationRequested ? "Canceled" : ((retTask.Result as int?) ?? -1) == 0 ? "Successful" : retTask.Result.ToString());                  
                }
            }, async(sender, args) =>
            {
                // Result strings and button names arrive here in the same parameter.
                switch (Convert.ToString(args.Parameter))
                {
                    // Opens the folder only if the file exists. For a video publish that file sits
                    // in the Upload folder.
                    case "OpenDir"://
                    {
                        args.Cancel();
                        if (File.Exists(outFile))
                        {
                            await CommonObservable.Instance.CommandOpenFolder.Execute(outFile);
                        }

                        break;
                    }

                    case "Play":
                    {
                        args.Cancel();
                        if (File.Exists(outFile))
                        {
                            await CommonObservable.Instance.CommandOpenFile.Execute(outFile);
                        }
                        break;
                    }

                    // No args.Cancel, so the dialog closes, and ForceExit is set before the
                    // shutdown command runs.
                    case "Shutdown":
                    {
                        Setting.Instance.ForceExit = true;
                        await CommonObservable.Instance.CommandShutdownSystem.Execute();
                        break;
                    }

                    case "CancelShutdown":// cancel shutdown system
                    {
                          fileExport.CancelShutdown();  
                            break;
                    }

                    // Success: a platform format first opens the matching upload page, then the
                    // window flashes and FinishAction chooses the final step.
                    case "Successful":
                    {
                        args.Cancel();

                        //upload output media to platform
                        if (FormatType == FormatType.Platform)
                        {
                            await UploadToPlatform(Format.Profile?.Name);
                        }

                        await ViewModelLocator.Instance.WindowMain.FlashMainWindowCommand.Execute();
                        switch (fileExport.FinishAction)
                        {
                            case FinishAction.SoundReminder:
                            {
                                fileExport.Step = StepType.Successful;
                                SystemSounds.Hand.Play();
                                break;
                            }
                            case FinishAction.ShutdownComputer:
                            {
                                // UI: Shutting down in a few seconds
                                fileExport.Step = StepType.Shutdown;
                                // The scheduled callback closes the session with "Shutdown", which
                                // comes back here and runs the Shutdown case.
                                fileExport.ScheduleShutdown(() => (sender as DispatcherObject).SafeInvoke(() =>
                                {
                                    if (!args.Session.IsEnded)
                                    {
                                        args.Session.Close("Shutdown");
                                    }
                                }));
                                break;
                            }
                            default:
                            {
                                fileExport.Step = StepType.Successful;
                                break;
                            }
                        }
                        break;
                    }

                    // Failure mirrors success, with failure steps and the ShutdownFailed step for
                    // the shutdown action.
                    case "Failed":// export fail
                    {
                        args.Cancel();// Cancel close dialog
                            await ViewModelLocator.Instance.WindowMain.FlashMainWindowCommand.Execute();
                            fileExport.Step = StepType.Failed;
                        switch (fileExport.FinishAction)
                        {
                            case FinishAction.SoundReminder:
                            {
                                    fileExport.Step = StepType.Failed;
                                    SystemSounds.Hand.Play();
                                break;
                            }
                            case FinishAction.ShutdownComputer:
                            {
                                //UI: Shutting down after 5 sec
                                    fileExport.Step = StepType.ShutdownFailed;
                                    fileExport.ScheduleShutdown(() => (sender as DispatcherObject).SafeInvoke(() =>
                                    {
                                        if (!args.Session.IsEnded)
                                        {
                                            args.Session.Close("Shutdown");
                                        }
                                    }));
                                break;
                            }
                            default:
                            {
                                    fileExport.Step = StepType.Failed;
                                    break;
                            }
                        }

                        break;
                    }

                    // Publish failure. The reason text was set by the upload's Completed callback.
                    case "PublishFailed":// publish fail
                    {
                        args.Cancel();// Cancel close dialog
                            await ViewModelLocator.Instance.WindowMain.FlashMainWindowCommand.Execute();
                            fileExport.Step = StepType.PublishFailed;

                        switch (fileExport.FinishAction)
                        {
                            case FinishAction.SoundReminder:
                            {
                                    fileExport.Step = StepType.PublishFailed;
                                    SystemSounds.Hand.Play();
                                break;
                            }
                            case FinishAction.ShutdownComputer:
                            {
                                //UI: Shutting down after 5 sec
                                    fileExport.Step = StepType.ShutdownFailed;
                                    fileExport.ScheduleShutdown(() => (sender as DispatcherObject).SafeInvoke(() =>
                                    {
                                        if (!args.Session.IsEnded)
                                        {
                                            args.Session.Close("Shutdown");
                                        }
                                    }));
                                break;
                            }
                            default:
                            {
                                    fileExport.Step = StepType.PublishFailed;
                                    break;
                            }
                        }
                        break;
                    }

                        // Publish success. After choosing the step it opens the upload link
                        // through uploadVm and marks the upload view model as cancelled.
                        case "PublishSuccessful":// Publish success
                        {
                            args.Cancel();// Cancel close dialog, so the success step shows
                            // upload output media to platform
                            if (FormatType == FormatType.Platform)
                            {
                                await UploadToPlatform(Format.Profile?.Name);
                            }
                            
                            if (OnlyPunlish)
                            {
                                fileExport.PublishSuccessReason = LanguageManager.Instance["export_successful_text"];
                            }

                            await ViewModelLocator.Instance.WindowMain.FlashMainWindowCommand.Execute();
                   

                           switch (fileExport.FinishAction)
                           {
                               case FinishAction.SoundReminder:
                               {
                                   fileExport.Step = StepType.PublishSuccess;
                                   SystemSounds.Hand.Play();
                                   break;
                               }
                               case FinishAction.ShutdownComputer:
                               {
                                   // UI: Shutting down in a few seconds
                                   fileExport.Step = StepType.Shutdown;
                                   fileExport.ScheduleShutdown(() => (sender as DispatcherObject).SafeInvoke(() =>
                                   {
                                       if (!args.Session.IsEnded)
                                       {
                                           args.Session.Close("Shutdown");
                                       }
                                   }));
                                   break;
                               }
                               default:
                               {
                                   fileExport.Step = StepType.PublishSuccess;

                                   break;
                               }
                           }
                            uploadVm?.URLCommand.Execute("Open");
                            if (uploadVm != null)
                            {
                                uploadVm.IsCancel = true;
                            }
                            break;
                        }

                    // "ToPublish2" comes from the export continuation and "ToPublish" from a
                    // button. Only the button records the click.
                    case "ToPublish2":
                    case "ToPublish":// convert to publish
                    {
                        if (Convert.ToString(args.Parameter) == "ToPublish") {
                            BehaviorHelper.FunctionUsing.SetData("kwai_publish_click", "kwai_publish_after_output_click");
                        }
                        args.Cancel();// Cancel close dialog
                        // Login is checked here too, because this path can be reached from a plain
                        // export.
                        if (!await JudgeLogin())
                        {
                            break;
                        }

                        // The account space was already checked by the Publish button, so it is
                        // checked again only when publishing starts from a plain export.
                        if (!isPublish && !await RecCloudService.CheckAccountSpace(ViewModelLocator.Instance.Passport.ApiToken, ViewModelLocator.Instance.Passport.UserId))
                        {
                            break;
                        }

                        fileExport.Step = StepType.Publish;
                        // Upload progress fills the second half when publishing: 40% gives 0.5 +
                        // 0.4 / 2 = 0.7. Otherwise it fills the whole bar.
                        uploadVm.ChangeProgress = progressPercentage =>
                        {
                            FileExport.Instance.Progress = (isPublish || OnlyPunlish) ? 0.5 + progressPercentage / 100.00 / 2 : progressPercentage / 100.00;
                        };
                        // When the upload ends, the dialog closes with PublishSuccessful or
                        // PublishFailed, which loops back into this handler. A video publish also
                        // removes the Upload folder after 200 ms.
                        uploadVm.Completed = () =>
                        {
                            string returnResult = "PublishSuccessful";
                            if (!uploadVm.IsSuccess)
                            {
                                returnResult = "PublishFailed";
                                FileExport.Instance.PublishFailedReason = uploadVm.UploadText;
                            }
                            if (isPublish && FormatType == FormatType.Video)
                            {
                                DelPunlishFiles(true, 200);
                            }
                            (sender as DispatcherObject).SafeInvoke(
                                () =>
                                {
                                    if (!args.Session.IsEnded)
                                    {
                                        args.Session.Close(tokenSource.IsCancellationRequested
                                             ? "Canceled"
                                             : returnResult);
                                    }
                                });
                        };
                        await uploadVm.UploadStart();
                        break;
                    }

                    // No args.Cancel, so the dialog closes after the page opens.
                    case "RetryToPublish":// retry publish
                    {
                        await CommonObservable.Instance.CommandOpenUrl.Execute(Urls.Instance.RecCloudVipUrl);
                        break;
                    }
                    // Second upload route: log in, wait for the login to finish, upload with
                    // progress over the full bar, and close with the mapped result.
                    case "RetryToPublish2":
                    {
                            args.Cancel();// Cancel close dialog
                            if (Convert.ToString(args.Parameter) == "ToPublish") {
                                BehaviorHelper.FunctionUsing.SetData("kwai_publish_click", "kwai_publish_after_output_click");
                            }
                            fileExport.Step = StepType.Publish;
                            if (await KuaiShouUploadeService.Instance.LoginKuaiShou(CommNative.CommAppInfo.GUID, ViewModelLocator.Instance.Passport.UserId))
                            {
                                //Wait for avoid login windows show after login go to RetryToPublish2 .
                                int count = 120;
                                // Polls once a second for at most 120 seconds, stopping earlier
                                // when the login completes or the token is cancelled.
                                await Task.Factory.StartNew(() => {
                                    while (KuaiShouUploadeService.Instance.NeedLogin && !tokenSource.IsCancellationRequested)
                                    {
                                        Thread.Sleep(1000);
                                        if (--count <= 0) break;
                                    }
                                });
                            }
                            else
                            {
                                (sender as DispatcherObject).SafeInvoke(() =>
                                {
                                    if (!args.Session.IsEnded)
                                    {
                                        args.Session.Close("PublishFailed");
                                    }
                                });
                            }

                            KuaiShouUploadeService.Instance.OnProgressChanged = (int value) =>
                            {
                                FileExport.Instance.Progress = value / 100.00;
                            };

                            var model = new KuaiShouUploadModel()
                            {
                                file = outFile,
                                cover = outputMedia.VideoCover,
                                caption = Path.GetFileNameWithoutExtension(outFile)
                            };

                            // The token source is passed in so the cancel buttons can stop this
                            // upload.
                            KuaiShouUploadeService.UploadError result = await KuaiShouUploadeService.Instance.BeginUpload(model, tokenSource);

                            string s = "Publish result : " +result.ToString();
                            AnotarLogger.Info(s);

                            string publishResult = (result == KuaiShouUploadeService.UploadError.Successful) ? "PublishSuccessful" : "PublishFailed";

                            (sender as DispatcherObject).SafeInvoke(
                                () =>
                                {
                                    if (!args.Session.IsEnded)
                                    {
                                        args.Session.Close(tokenSource.IsCancellationRequested
                                                ? "Canceled"
                                                 : publishResult);
                                    }
                                });
                        break;
                    }
                    // Close during Export asks for confirmation by moving to CancelExport. Close
                    // while confirming goes back and passes state 0 to the converter. Finished
                    // steps, and steps not listed, let the dialog close.
                    case "Close":
                    {
                        switch (fileExport.Step)
                        {
                            case StepType.Shutdown:
                                break;
                            case StepType.ShutdownFailed:
                                break;
                            case StepType.Successful:
                                break;
                            case StepType.Failed:
                                break;
                            case StepType.PublishFailed:
                                break;
                            case StepType.PublishSuccess:
                                break;
                            case StepType.Export:
                                {
                                    args.Cancel();
                                    MediaLib.SetConvertState(1);
                                        fileExport.Step = StepType.CancelExport;
                                    break;
                                }

                            case StepType.CancelExport:
                                {
                                    args.Cancel();
                                    fileExport.Step = StepType.Export;
                                    MediaLib.SetConvertState(0);
                                    break;
                                }

                            case StepType.CancelPublish:
                                {
                                    args.Cancel();
                                    fileExport.Step = StepType.Publish;
                                    MediaLib.SetConvertState(0);
                                    break;
                                }
                        }
                        break;
                    }
                    // Same as Close during Export: state 1 goes to the converter and the
                    // confirmation step is shown.
                    case "Cancel":// cancel export
                    {
                        args.Cancel();
                        MediaLib.SetConvertState(1);
                            fileExport.Step = StepType.CancelExport;
                        break;
                    }
                    // Stops the upload and shows the confirmation step. This case does not call
                    // args.Cancel.
                    case "CancelPublish":// cancel publish
                    {
                            uploadVm?.StopCommand.Execute(null);
                            fileExport.Step = StepType.CancelPublish;
                        break;
                    }
                    // Confirmed cancel: records how far it got and cancels the token, which also
                    // passes state 2 to the converter, and the session then closes with
                    // "Canceled". DelPunlishFiles only acts when isPublish is true.
                    case "CancelExport":
                    {
                            BehaviorHelper.UploadBehavior(new Dictionary<object, object>() { { "CancelType", "Export" }, { "CancelProgress", fileExport.Progress } });
                            args.Cancel();
                            tokenSource.Cancel();
                            DelPunlishFiles(true,1200);
                        break;
                    }
                    // Cancels the token that the polling loop and the upload service watch.
                    case "CancelPublishActual":
                    {
                            args.Cancel();
                            tokenSource.Cancel();
                        break;
                    }
                    // Backs out of the publish confirmation.
                    case "CancelCancelPublish":
                    {
                            args.Cancel();
                            fileExport.Step = StepType.Publish;
                        break;
                    }
                    // Backs out of the export confirmation and passes state 0 to the converter.
                    case "CancelCancelExport":
                    {
                            args.Cancel();
                            fileExport.Step = StepType.Export;
                            MediaLib.SetConvertState(0);
                        break;
                    }

                    // Opens the profile page. The dialog then closes.
                    case "PublishIknow":
                    {
                            StringExt.OpenUrl(Urls.Instance.KwaiProfileUrl);
                        break;
                    }

                    // Opens or copies the upload link and marks the upload view model as
                    // cancelled. The dialog then closes.
                    case "OpenLink":
                    {
                            uploadVm.URLCommand.Execute("Open");
                            uploadVm.IsCancel = true;
                        break;
                    }

                    case "CopyLink":
                    {
                            uploadVm.URLCommand.Execute("Copy");
                            uploadVm.IsCancel = true;

                        break;
                    }
                }
            });
        }

        /// <summary>
        /// Returns true only when the folder exists and a file can be created in it, and shows a
        /// message box in each failing case.
        /// </summary>
        private static bool FilePathCheck(string outFile)
        {
            if (string.IsNullOrEmpty(outFile) || !System.IO.Directory.Exists(Path.GetDirectoryName(outFile)))
            {
                System.Windows.Forms.MessageBox.Show(LanguageManager.Instance["PathPromptTip"],
                    LanguageManager.Instance["popupTips"],
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                return false;
            }

            bool bCanWrite = false;
            try
            {
                // Probe: a file with a random name, a 1-byte buffer and DeleteOnClose is removed
                // as soon as it is disposed. Any exception counts as not writable.
                using (File.Create(
                    Path.Combine(Path.GetDirectoryName(outFile), Path.GetRandomFileName()),
                    1,
                    FileOptions.DeleteOnClose))
                {
                    //先测试文件路径是否可用
                }
                bCanWrite = true;
            }
            catch (Exception)
            {
                   //error information
                    string errMsg = "Export path error."+ Path.GetDirectoryName(outFile);
                AnotarLogger.Error(errMsg);
                bCanWrite = false;
            }

            if (!bCanWrite)
            {
                System.Windows.Forms.MessageBox.Show(LanguageManager.Instance["PathNoAuthorityTip"],
                    LanguageManager.Instance["popupTips"],
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Appends "(n)" before the extension until the name is free. Example: C:\Out\a.mp4 exists,
        /// so a(1).mp4 is tried, then a(2).mp4. After 99 tries the last candidate is returned
        /// whether or not it exists. A path with no '.' throws in Remove once the file exists, and
        /// both callers swallow that.
        /// </summary>
        private static string FileNameCheck(string outFile)
        {
            int i = 1;
            string newOutFile = outFile;
            while (File.Exists(newOutFile) && i < 100)
            {
                string extension = Path.GetExtension(outFile);
                // Each candidate is built from the original path, so the suffixes never stack up
                // like a(1)(2).
                newOutFile = outFile.Remove(outFile.LastIndexOf('.')) + string.Format("({0})", i) + extension;
                i++;
            }
            return newOutFile;
        }

        /// <summary>
        /// Records the export click only for package type "2".
        /// </summary>
        private static void UploadBehavior()
        {
            if (Globals.ConfigFiles.PackageType == "2")
            {
                BehaviorHelper.FunctionUsing.SetData("export_click", "1");
            }
        }

        /// <summary>
        /// Adds a watermark to the export when the product is not activated
        /// </summary>
        private static void CheckTrialLimit(ConvertTask task)
        {
            // Only unactivated or NotSafe installs with a non-zero resolution get a watermark.
            // Activated installs get an empty rectangle and path. An unactivated audio export
            // leaves both fields as they were.
            if (task != null)
            {
                if (!ViewModelLocator.Instance.Passport.IsActivated || App.NotSafe)
                {
                    if (task.out_reso_w > 0 && task.out_reso_h > 0)
                    {
                        try
                        {
                            //Add waterMark
                            Uri uri;

                            //Get resource file based on cultural
                            if (Zenvitor.VideoEditor.Localization.Helper.LanguageManager.Instance.Current?.LongName?.ToLowerInvariant() == "chinesesimplified")
                            {
                                // The watermark image is chosen by the UI language name.
                                uri = new Uri("pack://application:,,,/Resources/play-waterMark.png");
                            }
                            else
                            {
                                uri = new Uri("pack://application:,,,/Resources/play-waterMark-us.png");
                            }

                            // A missing resource gives a null stream and no watermark. Any
                            // exception while drawing is logged and the export goes on without
                            // one.
                            var bitMapStreamInfo = Application.GetResourceStream(uri);
                            Stream stream = bitMapStreamInfo?.Stream;
                            if (stream != null)
                            {
                                BitmapFrame logo = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.None);

                                // The strip is as wide as the output video and as tall as the
                                // logo.
                                int w = task.out_reso_w;
                                int h = (int)logo.Height;
                                // gradient background
                                DrawingVisual drawingVisual = new DrawingVisual();
                                using (DrawingContext drawingContext = drawingVisual.RenderOpen())
                                {

                                    // The gradient runs from opaque black at the left middle to
                                    // transparent at the bottom right, and the logo is drawn at
                                    // the top left.
                                    Brush fill = new LinearGradientBrush() { StartPoint = new Point(1, 1), EndPoint = new Point(0, 0.5), GradientStops = new GradientStopCollection() { new GradientStop() { Offset = 0, Color = Color.FromArgb(0, 0, 0, 0), }, new GradientStop() { Offset = 1, Color = Color.FromArgb(255, 0, 0, 0), } } };
                                    drawingContext.DrawRectangle(fill, new System.Windows.Media.Pen(Brushes.Transparent, 0), new Rect(0, 0, w, logo.PixelHeight));
                                    drawingContext.DrawImage(logo, new Rect(0, 0, logo.PixelWidth, logo.PixelHeight));
                                    drawingContext.Close();
                                }

                                RenderTargetBitmap bmp = new RenderTargetBitmap(w, h, 96.0, 96.0, PixelFormats.Default);
                                bmp.Render(drawingVisual);
                                // Path.GetTempFileName creates an empty file in the temp folder.
                                // Only its name is reused for the PNG written to ResourceDir.
                                var filePath = Path.Combine(App.ResourceDir, Path.GetFileName(Path.GetTempFileName()) + ".png");

                                using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
                                {
                                    PngBitmapEncoder pngBitmapEncoder = new PngBitmapEncoder();
                                    pngBitmapEncoder.Frames.Add(BitmapFrame.Create(bmp));
                                    pngBitmapEncoder.Save(fileStream);
                                }
                                int width = bmp.PixelWidth;
                                int height = bmp.PixelHeight;
                                // The rectangle sits at the origin with the bitmap's pixel size,
                                // for example 1920x60 for a 1920-wide output and a 60-pixel logo
                                // at 96 DPI.
                                task.Water_rect = new System.Drawing.Rectangle(0, 0, width, height);
                                task.warter_img_path = filePath;
                            }

                        }
                        catch (Exception ex)
                        {
                             string temB = "CheckTrialLimit";
                            string temA = "" + temB;
                            AnotarLogger.Fatal(temA, ex);
                        }
                    }
                }
                else
                {
                    task.Water_rect = new System.Drawing.Rectangle(0, 0, 0, 0);
                    task.warter_img_path = "";
                }
            }         
        }

        /// <summary>
        /// Returns true only for a logged-in user. Without native common support it opens the
        /// purchase page, and otherwise it offers the account dialog once before showing a notice.
        /// </summary>
        public async Task<bool> JudgeLogin()
        {
            if (!ViewModelLocator.Instance.Passport.IsUseNativeCommon) {
                Zenvitor.CommUtilities.Native.Utils.OpenPurcheUrl (Urls.Instance.ShowMoreUpload);
                return false;
            }
            if (!ViewModelLocator.Instance.Passport.IsLogin)
            {
                await ViewModelLocator.Instance.Passport.ShowAccountCommand.Execute ();
            }
            if (!ViewModelLocator.Instance.Passport.IsLogin)
            {
                Zenvitor.VideoEditor.View.DialogContainer deleteDialog = new View.DialogContainer (new System.Windows.Controls.TextBlock () { Width = 560, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Text = LanguageManager.Instance["LoginToUploadShowMore"], HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }, LanguageManager.Instance["popupTips"], "Pop/pop-outport"){ DialogButton = DialogButton.OK, Width = 682, Height = 268};
                await DialogHostHelper.Show (deleteDialog);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs the same checks as JudgeLogin for an existing file. With isUpload false it returns
        /// right after them.
        /// </summary>
        public async Task<bool> UploadFile(string path, bool isUpload = true)
        {
            if (!File.Exists(path)) {
                return false;
            }
            if (!ViewModelLocator.Instance.Passport.IsUseNativeCommon) {
                Zenvitor.CommUtilities.Native.Utils.OpenPurcheUrl (Urls.Instance.ShowMoreUpload);
                return false;
            }
            if (!ViewModelLocator.Instance.Passport.IsLogin)
            {
                await ViewModelLocator.Instance.Passport.ShowAccountCommand.Execute ();
            }
            if (!ViewModelLocator.Instance.Passport.IsLogin)
            {
                Zenvitor.VideoEditor.View.DialogContainer deleteDialog = new View.DialogContainer (new System.Windows.Controls.TextBlock () { Width = 560, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Text = LanguageManager.Instance["LoginToUploadShowMore"], HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }, LanguageManager.Instance["popupTips"], "Pop/pop-outport"){ DialogButton = DialogButton.OK, Width = 682, Height = 268};
                await DialogHostHelper.Show (deleteDialog);
                return false;
            }
            if (!isUpload) return true;
            // Only the Cancel button makes this false. The result is read after the dialog closes.
            bool isSuccess = true;

            var tokenSource = new CancellationTokenSource();
            var uploadVm = new VideoUploadViewModel(path, "0", "0");
            var recCloudView = new DialogContainer(uploadVm, "保存至云端", "Pop/converting") { DialogButton = DialogButton.Cancel, Height = 290};
            await DialogHostHelper.Show(recCloudView, (sender, args) =>
            {
                uploadVm.Completed = () =>
                {
                    // Completion may arrive off the UI thread, so the button is switched through
                    // the dispatcher: Close when a play URL exists, OK otherwise.
                    Application.Current.Dispatcher.Invoke(() => recCloudView.DialogButton = uploadVm.VideoPlayUrl != "" ? DialogButton.Close : DialogButton.OK);
                };
                // Not awaited, so the opened handler returns while the upload runs.
                uploadVm.UploadStart();
            }, (sender, args) =>
            {
                string actionName = Convert.ToString(args.Parameter);
                switch (actionName)
                {
                    case "Cancel":
                        uploadVm.StopCommand.Execute(null);
                        tokenSource.Cancel();
                        isSuccess = false;
                        break;
                    case "OpenLink":
                        uploadVm.URLCommand.Execute("Open");
                        uploadVm.IsCancel = true;
                        tokenSource.Cancel();
                        break;
                    case "CopyLink":
                        uploadVm.URLCommand.Execute("Copy");
                        uploadVm.IsCancel = true;
                        tokenSource.Cancel();
                        break;
                }
            });
            return isSuccess;
        }

        /// <summary>
        /// Checks isPublish on the calling thread, then deletes on a background task after an
        /// optional delay. Callers pass no path, so File.Exists("") is false and the whole Upload
        /// folder is deleted recursively. Deletion errors are ignored.
        /// </summary>
        private static void DelPunlishFiles(bool isSleep = false, int sleepTime = 1200, string filePath = "")
        {
            if (isPublish)
            {
                //Delete the previous temporary file after a successful release.
                Task.Factory.StartNew(() => {
                    if (isSleep)
                    {
                        Thread.Sleep(sleepTime);
                    }
                    if (File.Exists(filePath))
                    {
                        try
                        {
                            File.Delete(filePath);
                        }catch(Exception)
                        {

                        }
                    }
                    if (filePath == "")
                    {
                        string dir = Path.Combine(App.AppdataDir, "Upload");
                        if (System.IO.Directory.Exists(dir))
                        {
                            //Delete the folder in case there are multiple temporary files in the folder because the release failed, not deleted successfully.
                            try
                            {
                                System.IO.DirectoryInfo di = new DirectoryInfo(dir);
                                di.Delete(true);
                            }
                            catch (Exception)
                            {

                            }
                        }
                    }

                });
            }
        }


        /// <summary>
        /// Shows the subtitle success dialog. OpenDir and SeeFile keep it open and only act when
        /// the file exists. Any other parameter lets it close.
        /// </summary>
        private async Task<object> ExportSubtitle(string outFile)
        {
            SubtitleExport export = new SubtitleExport();
            string extraInfo = LanguageManager.Instance["export_successful"];
            return await DialogHostHelper.Show(new DialogContainer(export, extraInfo, "Pop/pop-outport")
            {
                DialogButton = DialogButton.OpenFolder,
                Width = 682,
                Height = 268
            }, (sender, args) =>
            {

            }, async (sender, args) =>
            {
                switch (Convert.ToString(args.Parameter))
                {
                    case "OpenDir"://
                        {
                            args.Cancel();
                            if (File.Exists(outFile))
                            {
                                await CommonObservable.Instance.CommandOpenFolder.Execute(outFile);
                            }

                            break;
                        }
                    // Opens the subtitle file in Notepad.
                    case "SeeFile"://
                        {
                            args.Cancel();
                            if (File.Exists(outFile))
                            {
                                System.Diagnostics.Process.Start("notepad.exe",outFile);
                            }

                            break;
                        }
                    default:
                        break;
                }
            });
        }
    }
}
