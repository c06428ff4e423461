/*
 * Loads UI translation tables and keeps one current language for the app. Tables are parsed from
 * JSON-like text embedded in the assembly's compiled resources, then overlaid with .json or .txt
 * files from the Localization folder next to the executable, merged per short language code. The
 * merged tables fill a reactive list. Each reset of that list, and each new Language value set
 * through ChangeLanguageCommand, re-picks Current. Current then feeds CurrentLanguageChanged,
 * which refreshes indexer bindings and saves the choice to the config. A file watcher reloads the
 * tables when files in that folder change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Threading;
using Zenvitor.CommUtilities.Native;
using Zenvitor.CommUtilities.Native.Unlimited;
using Zenvitor.Infrastructure;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Globals;
using log4net;
using Newtonsoft.Json;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using ServiceStack;
using Unit = System.Reactive.Unit;
using System.Runtime.CompilerServices;
using System.Resources;
using System.Windows;
using Zenvitor.VideoEditor.Infrastructure;

namespace Zenvitor.VideoEditor.Localization.Helper
{
    /// <summary>
    /// Singleton reached through Instance; the first access runs the private constructor, which
    /// loads the tables and wires every pipeline before the indexers are used.
    /// </summary>
    internal class LanguageManager : ReactiveObjectEx
    {
        /// <summary>
        /// Built with ExecutionAndPublication so that concurrent first accesses construct a single
        /// manager.
        /// </summary>
        private static readonly Lazy<LanguageManager> LazyInstance;

        /// <summary>
        /// Prefix that embedded resource keys must start with, compared case-insensitively after
        /// leading slashes and backslashes are trimmed.
        /// </summary>
        private static readonly string ResourceDirectory;

        /// <summary>
        /// Absolute folder scanned for override files; paths reported by the file watcher are
        /// matched against it by substring.
        /// </summary>
        private static readonly string FilesDirectory;

        /// <summary>
        /// Ordinal and case-insensitive, so "Open" and "open" reach the same translation entry.
        /// </summary>
        private static readonly IEqualityComparer<string> KeyComparer;

        /// <summary>
        /// Tables read once from the embedded resources; every reload starts again from this list
        /// before file overrides are applied.
        /// </summary>
        private readonly IReadOnlyList<LanguageInfo> _innerInfos;

        private readonly LanguageInfo _defaultLanguageInfo;

        private readonly string _defaultLanguage;

        /// <summary>
        /// Table used by the single-key indexer; null until the constructor pipeline first emits,
        /// or while no loaded table has items.
        /// </summary>
        [ObservableAsProperty]
        public LanguageInfo Current => _current?.Value;

        private string _currentLanguage;

        /// <summary>
        /// Requested language code: it starts from the authorized or configured language and then
        /// follows each value passed to ChangeLanguageCommand.
        /// </summary>
        [ObservableAsProperty]
        public string Language => _language?.Value;

        private ObservableAsPropertyHelper<LanguageInfo> _current;

        private ObservableAsPropertyHelper<string> _language;

        public static LanguageManager Instance => LazyInstance.Value;

        /// <summary>
        /// Only ever refilled under suppressed notifications, so observers see one reset per reload
        /// instead of one change per item.
        /// </summary>
        private ReactiveList<LanguageInfo> LanguageInfos { get; }

        /// <summary>
        /// Mirrors the last command argument; Current is chosen from Language, not from this
        /// property.
        /// </summary>
        [Reactive]
        [JsonIgnore]
        public string CurrentLanguage
        {
            get { return _currentLanguage; }
            set { this.RaiseAndSetIfChanged(ref _currentLanguage, value); }
        }

        /// <summary>
        /// A BehaviorSubject, so a new subscriber immediately gets the latest snapshot, which
        /// starts as an empty array.
        /// </summary>
        public ISubject<LanguageInfo[]> LanguageInfosChanged { get; }

        /// <summary>
        /// Also a BehaviorSubject; each value it carries triggers an indexer refresh and a config
        /// save.
        /// </summary>
        public ISubject<LanguageInfo> CurrentLanguageChanged { get; }

        /// <summary>
        /// Identity command: whatever string is executed becomes both the new Language and
        /// CurrentLanguage.
        /// </summary>
        public ReactiveCommand<string, string> ChangeLanguageCommand { get; }

        /// <summary>
        /// When Current is null, null items are handed to GetLangValue along with the key.
        /// </summary>
        public string this[string key] => (Current?.Items).GetLangValue(key, null);

        /// <summary>
        /// Looks in the first loaded table that Is(lang), whatever the current language is.
        /// </summary>
        public string this[string key, string lang] => (LanguageInfos.FirstOrDefault(languageInfo => languageInfo.Is(lang))?.Items).GetLangValue(key, lang);

        public IObservable<string> this[string key, bool observable]
        {
            // With false the text is produced once. With true it is recomputed on every
            // CurrentLanguageChanged value, and since that subject replays its latest value, a
            // subscriber gets text at once and again after every switch.
            get { return observable == false ? Observable.Return(this[key]) : CurrentLanguageChanged.Select(lang => this[key]); }
        }

        #region ILog

        private static log4net.ILog AnotarLogger = log4net.LogManager.GetLogger("Zenvitor.VideoEditor.Localization.Helper.LanguageManager");

        #endregion ILog

        static LanguageManager()
        {
            KeyComparer = StringComparer.OrdinalIgnoreCase;
            LazyInstance = new Lazy<LanguageManager>(() => new LanguageManager(), LazyThreadSafetyMode.ExecutionAndPublication);
            ResourceDirectory = "Localization";
            FilesDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Localization");
        }

        /// <summary>
        /// Checks IsValueCreated first, so a shutdown call never constructs a manager just to
        /// dispose it.
        /// </summary>
        public static void Cleanup()
        {
            if (LazyInstance.IsValueCreated)
            {
                Instance.Dispose();
            }
        }

        public static void Save()
        {
            // When launched by Unlimited, the language comes from
            // NativeUnlimited.AuthorizedAppLanguage, so nothing is written back to the config.
            if (!NativeUnlimited.LaunchedByUnlimited)
            {
                try
                {
                    // Stores the long name, e.g. "Portuguese" for the pt table, falling back to
                    // "English" without a Current; failures while saving the config are swallowed.
                    Globals.ConfigFiles.Language = Instance?.Current?.LongName ?? "English";
                    Globals.ConfigFiles.Save();
                }
                catch { }
            }
            
        }

        private LanguageManager()
        {
            // The subjects are created first because the pipelines set up below subscribe into
            // them.
            LanguageInfosChanged = new BehaviorSubject<LanguageInfo[]>(new LanguageInfo[0]).DisposeWith(Disposer);
            CurrentLanguageChanged = new BehaviorSubject<LanguageInfo>(Current).DisposeWith(Disposer);
            // Runs at once for the replayed initial value as well. "Item[]" is the property name
            // WPF bindings watch for indexers, so every binding through this[key] re-reads its
            // text.
            CurrentLanguageChanged.Subscribe(lang =>
            {
                this.RaisePropertyChanged("Item[]");
                Save();
            }).DisposeWith(Disposer);

            ChangeLanguageCommand = ReactiveCommand.Create<string, string>(b => b).DisposeWith(Disposer);

            var languageConfigued = Globals.ConfigFiles.Language;
            // Maps the two Portuguese long names to the short codes "pt" and "br"; any other
            // configured value, e.g. "English", goes to GetLangCode unchanged.
            var listLanguageFiltered = string.Equals(languageConfigued, "Portuguese", StringComparison.OrdinalIgnoreCase) ? "pt" : string.Equals(languageConfigued, "PortugueseBrazil", StringComparison.OrdinalIgnoreCase) ? "br" : languageConfigued;
            // The initial Language is the authorized language when launched by Unlimited,
            // otherwise the mapped config value, falling back to "English"; later values come only
            // from the command.
            _language = ChangeLanguageCommand.Select(o => o).ToPropertyEx(this, localization => localization.Language, Lang.GetLangCode((NativeUnlimited.LaunchedByUnlimited ? NativeUnlimited.AuthorizedAppLanguage : listLanguageFiltered) ?? "English")).DisposeWith(Disposer);
            ChangeLanguageCommand.Subscribe(o =>
            {
                CurrentLanguage = o;
            });

            LanguageInfos = new ReactiveList<LanguageInfo>();
            // Each reset pushes an array snapshot of the list to LanguageInfosChanged until
            // Canceller is cancelled.
            LanguageInfos.ShouldReset.Select(unit => LanguageInfos.ToArray()).Subscribe(LanguageInfosChanged, Canceller.Token);
            // StartWith lets CombineLatest emit before any reset, so Current is computed as soon
            // as Language has a value. For codes other than "br", the candidates from
            // GetLangCodes(language) are tried in order and the first table that Is that code and
            // has items wins. "br" matches only itself, and the fallback is the first table with
            // items. The result is null while either input is null.
            _current = LanguageInfos.ShouldReset.StartWith(Unit.Default).Select(unit => LanguageInfos.ToArray())
                .CombineLatest(this.WhenAnyValue(localization => localization.Language),
                    (infos, language) => infos != null && language != null ? (!string.Equals(language, "br", StringComparison.OrdinalIgnoreCase) ? Lang.GetLangCodes(language) : new[] { language }).Select(lang => infos.FirstOrDefault(info => info.Is(lang) && info.Items != null)).FirstOrDefault(info => info != null) ?? infos.FirstOrDefault(info => info.Items != null) : null)
                .Do(info =>
                {
                    // The property helper does not re-notify an equal value, so when a reload
                    // resolves to the same table, Current is raised by hand to refresh its
                    // bindings.
                    if (info == Current)
                    {
                        this.RaisePropertyChanged(nameof(Current));
                    }
                    else
                    {
                        // On a real switch the app info is updated for the new long name; a blank
                        // long name skips that call.
                        if (!string.IsNullOrWhiteSpace(info?.LongName))
                        {
                            CommNative.UpdateAppInfo(App.GetCommAppInfo(info.LongName));
                        }
                    }
                })
                .ToPropertyEx(this, localization => localization.Current).DisposeWith(Disposer);

            // Forwards every Current value into CurrentLanguageChanged, which drives the refresh
            // and save subscribed above.
            this.WhenAnyValue(localization => localization.Current).Subscribe(CurrentLanguageChanged, Canceller.Token);
            // If no table resolves but an "en" table is loaded, English is requested through the
            // command, which recomputes Current.
            this.WhenAnyValue(localization => localization.Current).Where(info => info == null && LanguageInfos.Any(languageInfo => languageInfo.Is("en"))).Subscribe(async info => { await ChangeLanguageCommand.Execute("en"); }, Canceller.Token);
            //Init LanguageInfos
            _innerInfos = GetInfosFromResource();
            // This first reload produces the reset that lets Current resolve to a real table.
            UpdateInfos();
            try
            {
                // Watches the whole base directory recursively, and OnLanguageFilesChanged narrows
                // events to the Localization folder; if the watcher cannot be created, tables are
                // simply not reloaded.
                var fileSystemWatcher = new FileSystemWatcher(AppDomain.CurrentDomain.BaseDirectory)
                {
                    EnableRaisingEvents = true,
                    IncludeSubdirectories = true
                }.DisposeWith(Disposer);
                // These handlers run on watcher threads; the Synchronized attribute on UpdateInfos
                // makes overlapping reloads run one at a time.
                fileSystemWatcher.Changed += (sender, args) => OnLanguageFilesChanged(args.FullPath);
                fileSystemWatcher.Created += (sender, args) => OnLanguageFilesChanged(args.FullPath);
                fileSystemWatcher.Deleted += (sender, args) => OnLanguageFilesChanged(args.FullPath);
                fileSystemWatcher.Renamed += (sender, args) => OnLanguageFilesChanged(args.FullPath);
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Locks on the instance while rebuilding the list: the embedded tables first, then file
        /// overrides, then the Portuguese fix-up, then one replacement of the list contents.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void UpdateInfos()
        {
            try
            {
                var infos = PatchInfosFromFiles(_innerInfos);
                CheckPortuguese(infos);
                using (LanguageInfos.SuppressChangeNotifications())
                {
                    LanguageInfos.Clear();
                    if (infos != null)
                        if (App.IsLenovo)
                        {
                            LanguageInfos.AddRange(infos.Where(o => o.LongName == "ChineseSimplified"));
                        }
                        else
                        {
                            LanguageInfos.AddRange(infos.OrderBy(info => info.DisplayName));
                        }
                }

            }
            catch (Exception e)
            {
                string logMessage = "Exception occurred in 'Void UpdateInfos()'. ";
                if (AnotarLogger.IsFatalEnabled) AnotarLogger.Fatal(logMessage, e);
                // Logged as fatal and rethrown to whichever caller triggered the reload.
                throw;
            }
        }

        /// <summary>
        /// Saves the language before the base class disposes everything registered with Disposer,
        /// including the subjects and the watcher.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            Save();
            base.Dispose(disposing);
        }

        private void OnLanguageFilesChanged(string file)
        {
            // Substring test on the full path, so a change to any file under the Localization
            // folder triggers a full reload.
            if (Path.GetFullPath(file).Contains(FilesDirectory, StringComparison.OrdinalIgnoreCase))
            {
                UpdateInfos();
            }
        }

        /// <summary>
        /// Like UpdateInfos, but it starts only from the embedded table whose LongName matches;
        /// "pt" and "br" both select "PortugueseBrazil". The override files are still applied, and
        /// they may add further tables.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void UpdateInfo(string langname)
        {
            try
            {
                var infos = PatchInfosFromFiles(_innerInfos.Where(item => item.LongName == (langname == "pt" || langname == "br"? "PortugueseBrazil": langname)));
                CheckPortuguese(infos);
                using (LanguageInfos.SuppressChangeNotifications())
                {
                    LanguageInfos.Clear();
                    if (infos != null)
                    {
                        LanguageInfos.AddRange(infos.OrderBy(info => info.DisplayName));
                    }
                }

            }
            catch (Exception e)
            {
                string logMessage = $"Exception occurred in 'Void UpdateInfo(String)'.  langname '{langname}'";
                if (AnotarLogger.IsFatalEnabled) AnotarLogger.Fatal(logMessage, e);
                throw;
            }
        }

        /// <summary>
        /// Makes sure that whenever a "pt" table exists a "br" table exists too, with items copied
        /// from pt. The collection passed in must accept Add.
        /// </summary>
        private static void CheckPortuguese(ICollection<LanguageInfo> languageInfos)
        {
            var ptInfo = languageInfos?.FirstOrDefault(info => info.Is("pt"));
            if (ptInfo != null)
            {
                // 设置“葡萄牙语”LongName
                ptInfo.LongName = "Portuguese";
                if (languageInfos.All(info => !info.Is("br")))
                {
                    // 添加“巴西葡萄牙语”
                    languageInfos.Add(new LanguageInfo
                    {
                        ShortName = "br",
                        LongName = "PortugueseBrazil",
                        Items = ptInfo.Items.DeepClone()
                    });
                }
            }
        }

        /// <summary>
        /// Whole-line comments that start with // after leading whitespace are dropped before
        /// parsing; text after a value on the same line is kept. The text must be a JSON object
        /// mapping short codes to key/value objects. For example, {"EN":{"Open":"Open"}} gives
        /// ShortName "en" with case-insensitive item keys. An entry that fails to build is logged
        /// and skipped, and a null parse yields an empty sequence.
        /// </summary>
        private static IEnumerable<LanguageInfo> CreateLanguageInfo(Stream data)
        {
            var builder = new StringBuilder();
            using (var reader = new StreamReader(data))
            {
                while (!reader.EndOfStream)
                {
                    string line = reader.ReadLine() ?? string.Empty;
                    if (!line.TrimStart().StartsWith("//"))
                    {
                        builder.AppendLine(line);
                    }
                }
            }
            // The Select is lazy, but the text is already fully read into the builder, so closing
            // the stream with the reader does not affect later enumeration.
            return builder.ToString().FromJson<IDictionary<string, IDictionary<string, string>>>()?.Select(pair =>
            {
                try
                {
                    return new LanguageInfo
                    {
                        ShortName = pair.Key?.ToLowerInvariant(),
                        Items = new Dictionary<string, string>(pair.Value ?? new Dictionary<string, string>(), KeyComparer)
                    };
                }
                catch (Exception e)
                {
                    string logMessage = $"Create LanguageInfo: {pair.Key}";
                    AnotarLogger.Error(logMessage, e);
                    return null;
                }
            }).Where(info => info != null) ?? new LanguageInfo[0];
        }

        /// <summary>
        /// Opens the compiled bundle named after the assembly plus ".g.resources" and parses each
        /// entry under Localization that ends in .json or .txt. A failing entry is logged and
        /// contributes nothing, and all tables are merged into one list. A missing bundle gives an
        /// empty list; other failures are logged and rethrown.
        /// </summary>
        private static IReadOnlyList<LanguageInfo> GetInfosFromResource()
        {
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                var resourcesName = assembly.GetName().Name + ".g.resources";
                using (var stream = assembly.GetManifestResourceStream(resourcesName))
                {
                    if (stream != null)
                    {
                        using (var reader = new ResourceReader(stream))
                        {
                            return reader.OfType<DictionaryEntry>()
                                    .Where(entry =>
                                    {
                                        try
                                        {
                                            var path = Convert.ToString(entry.Key).TrimStart('\\', '/');
                                            if (!path.StartsWith(ResourceDirectory, StringComparison.OrdinalIgnoreCase))
                                            {
                                                return false;
                                            }
                                            return path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                                                   || path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);
                                        }
                                        catch
                                        {
                                            return false;
                                        }
                                    })
                                    .SelectMany(entry =>
                                    {
                                        if (entry.Value is Stream data)
                                        {
                                            try
                                            {
                                                return CreateLanguageInfo(data);
                                            }
                                            catch (Exception e)
                                            {
                                                string logMessage = $"Get Resource LanguageInfos: {entry.Key}";
                                                if (AnotarLogger.IsErrorEnabled) AnotarLogger.Error(logMessage, e);
                                            }
                                        }
                                        return new LanguageInfo[0];
                                    })
                                    .Where(info => info != null)
                                    .Aggregate(new List<LanguageInfo>(), MergeInfos).AsReadOnly();
                        }
                    }
                }
                return new List<LanguageInfo>().AsReadOnly();

            }
            catch (Exception e)
            {
                string logMessage = "Exception occurred in 'IReadOnlyList<LanguageInfo> GetInfosFromResource()'. ";
                if (AnotarLogger.IsFatalEnabled) AnotarLogger.Fatal(logMessage, e);
                throw;
            }
        }

        /// <summary>
        /// Same parsing and merging as GetInfosFromResource, but it reads .json and .txt files
        /// directly from the Langs folder under the base directory. Any failure, including a
        /// missing folder, is logged and rethrown.
        /// </summary>
        private static IReadOnlyList<LanguageInfo> GetInfosFromResourceNew()
        {
            try
            {
                return Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Langs"))
                        .Where(fileName => fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                                           || fileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                        .SelectMany(entry =>
                        {
                            if (File.OpenRead(entry) is Stream data)
                            {
                                try
                                {
                                    return CreateLanguageInfo(data);
                                }
                                catch (Exception e)
                                {
                                    string logMessage = $"Get Resource LanguageInfos: {entry}";
                                    if (AnotarLogger.IsErrorEnabled) AnotarLogger.Error(logMessage, e);
                                }
                            }
                            return new LanguageInfo[0];
                        })
                        .Where(info => info != null)
                        .Aggregate(new List<LanguageInfo>(), MergeInfos).AsReadOnly();
            }
            catch (Exception e)
            {
                string logMessage = "Exception occurred in 'IReadOnlyList<LanguageInfo> GetInfosFromResourceNew()'. ";
                if (AnotarLogger.IsFatalEnabled) AnotarLogger.Fatal(logMessage, e);
                throw;
            }
        }

        /// <summary>
        /// Overrides are applied to a fresh List copy of innerInfos, with every .json file before
        /// every .txt file. Later files overwrite earlier values whenever MergeInfos pairs their
        /// tables. With no folder or no files, the copy is returned as it is. Enumeration errors
        /// other than a missing folder only produce a warning.
        /// </summary>
        private static IList<LanguageInfo> PatchInfosFromFiles(IEnumerable<LanguageInfo> innerInfos)
        {
            try
            {
                FileInfo[] files = null;
                try
                {
                    var directoryInfo = new DirectoryInfo(FilesDirectory);
                    if (directoryInfo.Exists)
                    {
                        files = directoryInfo.EnumerateFiles("*.json", SearchOption.AllDirectories)
                                .Concat(directoryInfo.EnumerateFiles("*.txt", SearchOption.AllDirectories))
                                .Where(info => File.Exists(info?.FullName)).ToArray();
                    }
                }
                catch (DirectoryNotFoundException)
                {
                    // ignored
                }
                catch (Exception ex)
                {
                    string title = "Get Language Files.";
                    AnotarLogger.Warn($"{title}", ex);
                }
                // A non-empty files array is folded file by file through PatchInfosFromFile, each
                // step returning the list for the next.
                return files.IsNullOrEmpty() ? innerInfos.ToList() : files?.Aggregate(innerInfos.ToList(), PatchInfosFromFile);
            }
            catch (Exception e)
            {
                string logMessage = $"Exception occurred in 'IList<LanguageInfo> PatchInfosFromFiles(IEnumerable<LanguageInfo>)'.  innerInfos '{innerInfos}'";
                if (AnotarLogger.IsFatalEnabled) AnotarLogger.Fatal(logMessage, e);
                throw;
            }
        }

        private static List<LanguageInfo> PatchInfosFromFile(List<LanguageInfo> infos, FileInfo file)
        {
            try
            {
                if (infos != null && file != null && file.Exists)
                {
                    try
                    {
                        // FileShare.ReadWrite lets a file that another program still holds open
                        // for writing be read; any read or parse error leaves infos as they were.
                        using (var stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            return CreateLanguageInfo(stream).Aggregate(infos, MergeInfos);
                        }
                    }
                    catch
                    {
                        // ignored
                    }
                }
                return infos;
            }
            catch (Exception e)
            {
                string logMessage = $"Exception occurred in 'List<LanguageInfo> PatchInfosFromFile(List<LanguageInfo>, FileInfo)'.  infos '{infos}' file '{file}'";
                if (AnotarLogger.IsFatalEnabled) AnotarLogger.Fatal(logMessage, e);
                throw;
            }
        }

        private static List<LanguageInfo> MergeInfos(List<LanguageInfo> list, LanguageInfo info)
        {
            // A null list, or an incoming table without items, leaves the list untouched.
            if (list != null && info?.Items != null)
            {
                // Matching uses the == operator of LanguageInfo.
                var existInfos = list.FindAll(existInfo => existInfo == info);
                if (existInfos.IsEmpty())
                {
                    list.Add(info);
                }
                else
                {
                    // With several matches, the list is rebuilt from the other entries and the
                    // matches are merged back one after another, which collapses them into a
                    // single entry.
                    if (existInfos.Count > 1)
                    {
                        var tInfos = list.FindAll(languageInfo => languageInfo != info);
                        return existInfos.Aggregate(tInfos, MergeInfos);
                    }
                    else
                    {
                        var existInfo = existInfos.Single();
                        var index = list.IndexOf(existInfo);
                        // Bounds check through IsClampNeqR on the index against 0 and list.Count.
                        if (index.IsClampNeqR(0, list.Count))
                        {
                            // An empty target table takes the incoming items as they are.
                            // Otherwise each incoming key overwrites, so existing
                            // {"Open":"Open","Save":"Save"} merged with {"Save":"Store"} gives
                            // {"Open":"Open","Save":"Store"}.
                            if (list[index].Items.IsNullOrEmpty())
                            {
                                list[index].Items = info.Items;

                            }
                            else
                            {
                                info.Items.ForEach(pair => list[index].Items[pair.Key] = pair.Value);
                            }
                        }
                    }
                }
            }
            return list;
        }
    }
}
