/*
 * Keeps the application's user settings in two INI files, Config.ini and WXMedia.ini, under the
 * user's app-data folder. The static constructor sets default values and makes sure both files
 * exist. The Config and ConfigWXMedia getters parse each file once, on first use. Load then copies
 * values from Config into typed static properties, falling back to defaults when a key is missing
 * or cannot be parsed. Each property setter writes its new value back into the in-memory IniData,
 * but nothing reaches disk until Save or SaveWXMedia runs. Load must run before the properties are
 * read, because until then most of them hold only constructor defaults or null.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Media;
using Zenvitor.CommUtilities;
using Zenvitor.CommUtilities.Native;
using Zenvitor.VideoEditor.Controls;
using IniParser;
using IniParser.Model;
using Xceed.Wpf.Toolkit;

namespace Zenvitor.VideoEditor.Globals
{
    static class ConfigFiles
    {
        /// <summary>
        /// Holds the part of Main/Version before the first '(' (for example "3.2.1(123)" gives
        /// "3.2.1"), or an empty string when the key is absent or blank. Only Load sets it.
        /// </summary>
        public static string AppVersion { get; private set; } = "";
        /// <summary>
        /// Full paths to the two INI files. They are set once in the static constructor from the
        /// user app-data folder.
        /// </summary>
        private static readonly string ConfigFile;
        private static readonly string WXMediaConfigFile;

        /// <summary>
        /// Starts true and is replaced by Load. Load does not write it back into Config, so it has
        /// no effect on the file unless some other code writes the key.
        /// </summary>
        public static bool IsNotDefaultProxy { get; private set; } = true;

        /// <summary>
        /// Lazily filled caches of the parsed files. They are null until the matching getter runs
        /// for the first time.
        /// </summary>
        private static IniData _config;
        private static IniData _configWXMedia;

        /// <summary>
        /// Assigns backing fields directly, not properties, because every property setter writes
        /// into Config. Going through the setters would parse Config.ini during type
        /// initialization, before the file is known to exist.
        /// </summary>
        static ConfigFiles()
        {
            useToAllNoMoreTip = false;
            networkTestTime = 15;
            backgroundColor = 0;
            backgroundSelect = 0;
            h264Profile = "high";
            RecentColors = new List<ColorItem>();

            try
            {
                var userDataFolder = Zenvitor.CommUtilities.Native.Config.UserAppDataPath;
                ConfigFile = Path.Combine(userDataFolder, "Config.ini");
                WXMediaConfigFile = Path.Combine(userDataFolder, "WXMedia.ini");
                // Creates an empty file if none exists, so the first ReadFile has a file to open.
                // Dispose releases the handle that File.Create returns at once, so later reads and
                // writes are not blocked by it.
                if (!File.Exists(ConfigFile))
                {
                    File.Create(ConfigFile).Dispose();
                }
                if (!File.Exists(WXMediaConfigFile))
                {
                    File.Create(WXMediaConfigFile).Dispose();
                }
            }
            catch (Exception e)
            {
                // Any failure here, such as an unusable app-data path, is shown to the user in a
                // message box and then ignored.
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Parses Config.ini on first access and returns the same IniData on every later call. If
        /// the file cannot be read or parsed, an empty IniData is used instead, so a later Save
        /// writes out only the keys set after that point.
        /// </summary>
        public static IniData Config
        {
            // Synchronized on a static accessor locks on the type, so two threads that call the
            // getter at the same time cannot both parse the file and replace each other's cache.
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                if (_config == null)
                {
                    IniData data;
                    try
                    {
                        var parser = new FileIniDataParser();
                        data = parser.ReadFile(ConfigFile, Encoding.Default);
                    }
                    catch
                    {
                        data = new IniData();
                    }
                    // With an empty spacer, keys are written as "key=value" with no spaces around
                    // the equals sign.
                    data.Configuration.AssigmentSpacer = string.Empty;
                    _config = data;
                }
                return _config;
            }
        }
        /// <summary>
        /// Same lazy, locked, fall-back-to-empty loading as Config, but for WXMedia.ini. Its cache
        /// is separate, so each file is parsed at most once.
        /// </summary>
        public static IniData ConfigWXMedia
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                if (_configWXMedia == null)
                {
                    IniData data;
                    try
                    {
                        var parser = new FileIniDataParser();
                        data = parser.ReadFile(WXMediaConfigFile, Encoding.Default);
                    }
                    catch
                    {
                        data = new IniData();
                    }
                    data.Configuration.AssigmentSpacer = string.Empty;
                    _configWXMedia = data;
                }
                return _configWXMedia;
            }
        }

        /// <summary>
        /// Reads every setting from Config into its static property. A missing key gives null from
        /// the indexer, which the ?? operators and the catch blocks turn into defaults. Because
        /// most values are assigned through setters, the resolved values are also written back into
        /// Config. Call Save afterwards to persist them.
        /// </summary>
        public static void Load()
        {
            // Makes sure the Main section is present before its keys are read and before the
            // Language and ShouldShowGuide setters write into it.
            Config?.Sections?.AddSection("Main");

            var version = Config?["Main"]?["Version"] ?? "";
            // Keeps only the text before the first '('. A blank or missing value gives an empty
            // version instead.
            AppVersion = string.IsNullOrWhiteSpace(version) ? "" : version.Substring(0, version.IndexOf('('));
            AppType = Config?["Main"]?["AppType"] ?? "v1";
            PurchaseType = Config?["Main"]?["PurchaseType"] ?? "0";
            PackageType = Config?["Main"]?["PackageType"] ?? "0";
            Language = Config?["Main"]?["Language"] ?? "English";
            ShouldShowGuide = Config?["Main"]["ShouldShowGuide"] ?? "True";
            // Each section is added before its keys are read, so the setters that follow have a
            // section to write into.
            Config?.Sections?.AddSection("System");
            IsRunning = Config?["System"]?["IsRunning"] ?? "False";

            Config?.Sections?.AddSection("Extra");
            // No default is given here, so IsVip stays null when the key is absent.
            IsVip = Config?["Extra"]?["IsVIP"];

            Config?.Sections?.AddSection("Record");
            RecAudioStronger = Config?["Record"]?["AudioStronger"] ?? "False";
            RecAudioQuality = Config?["Record"]["AudioQuality"];
            RecOutputDir = Config?["Record"]["RecOutputDir"];
            BackgroundPictureOriginal = Config?["Main"]["BackgroundPictureOriginal"];
            try
            {
                // bool.Parse accepts "True" or "False" in any letter case. A missing key falls
                // back to "True" through the ?? operator, and a malformed value falls back to true
                // in the catch block.
                IsNotDefaultProxy = bool.Parse(Config?["Main"]["IsNotDefaultProxy"] ?? "True");
            }
            catch (Exception)
            {
                IsNotDefaultProxy = true;
            }
            
            // Runs after the try/catch, so EasyHttp always gets a resolved true or false value.
            EasyHttp.IsNotDefaultProxy = IsNotDefaultProxy;
            
            try
            {
                // int.Parse throws on a null or non-numeric value, for example when the key has
                // never been written, and the catch block then uses 0.
                BackgroundColor = int.Parse(Config?["Main"]["BackgroundColor"]);
            }
            catch (Exception)
            {
                BackgroundColor = 0;
            }
            try
            {
                BackgroundSelect = int.Parse(Config?["Main"]["BackgroundSelect"]);
            }
            catch (Exception)
            {
                BackgroundSelect = 0;
            }
            try
            {
                // bool.Parse(null) throws, so a fresh Config.ini gives true here. The setter then
                // stores "True" back into the Record section.
                IsFirstRecordVoice = bool.Parse(Config?["Record"]["IsFirstRecordVoice"]);
            }
            catch (Exception)
            {
                IsFirstRecordVoice = true;
            }

            try
            {
                IsReacodingMute = bool.Parse(Config?["Record"]["IsReacodingMute"]);
            }
            catch (Exception)
            {
                IsReacodingMute = true;
            }

            try
            {
                // This value can be overridden further down when NetworkTestTime cannot be parsed,
                // so these two steps must stay in this order.
                IsMandCnRegion = bool.Parse(Config?["Main"]["IsMandCnRegion"]);
            }
            catch (Exception)
            {
                IsMandCnRegion = false;
            }
            
            try
            {
                // A missing NetworkTestTime usually means Config.ini is fresh. In that case the
                // default of 15 is used, and a ChineseSimplified language also forces
                // IsMandCnRegion to true, replacing whatever was parsed just above.
                NetworkTestTime = int.Parse(Config?["Main"]["NetworkTestTime"]);
            }
            catch (Exception)
            {
                NetworkTestTime = 15;
                if (Language == "ChineseSimplified")
                {
                    IsMandCnRegion = true;
                }                
            }
            try
            {
                // Falls back to 128 when AudioBitrate is missing or non-numeric.
                RecAudioBitrate = int.Parse(Config?["Record"]?["AudioBitrate"]);
            }
            catch (Exception)
            {
                RecAudioBitrate = 128;
            }

            try
            {
                UseToAllNoMoreTip = bool.Parse(Config?["Convert"]["UseToAllNoMoreTip"]);
            }
            catch (Exception)
            {
                UseToAllNoMoreTip = false;
            }
            // These string settings use ?? defaults instead of try/catch, because they need no
            // parsing.
            H264Profile = Config?["Convert"]["H264Profile"] ?? "high";
            SubtitleStyle169Name = Config?["Subtitle"]?["SubtitleStyle169Name"] ?? "";
            SubtitleStyle43Name = Config?["Subtitle"]?["SubtitleStyle43Name"] ?? "";
            SubtitleStyle11Name = Config?["Subtitle"]?["SubtitleStyle11Name"] ?? "";
            SubtitleStyle916Name = Config?["Subtitle"]?["SubtitleStyle916Name"] ?? "";

            KwaiLoginId = Config?["ThirdPart"]["KwaiLoginId"] ?? "";
            AudioConvertToLanguage = Config?["AudioTextConverter"]["AudioConvertToLanguage"] ?? "";
            VoiceLanguage = Config?["AudioTextConverter"]["VoiceLanguage"] ?? "";
            try
            {
                // The defaults differ between the two fallback paths. A missing key reads as "1"
                // and gives 1, while a present but non-numeric value such as "fast" lands in the
                // catch block and gives 0.
                VoiceSpeed = int.Parse(Config?["AudioTextConverter"]["VoiceSpeed"] ?? "1");
            }
            catch (Exception)
            {
                VoiceSpeed = 0;
            }

            try
            {
                VoiceType = int.Parse(Config?["AudioTextConverter"]["VoiceType"] ?? "0");
            }
            catch (Exception)
            {
                VoiceType = 0;
            }

            try
            {
                IsFirstConvertAudioToText = bool.Parse(Config?["AudioTextConverter"]["IsFirstConvertAudioToText"]);
            }
            catch (Exception)
            {
                IsFirstConvertAudioToText = true;
            }

            try
            {
                // A missing key parses as 0 through the "0" fallback, and a malformed value also
                // gives 0.
                TextToAudioDontAskMore = int.Parse(Config?["AudioTextConverter"]["TextToAudioDontAskMore"] ?? "0");
            }
            catch (Exception)
            {
                TextToAudioDontAskMore = 0;
            }

            try
            {
                UseTestEndPoint = bool.Parse(Config?["Main"]["UseTestEndPoint"]);
            }
            catch (Exception)
            {
                UseTestEndPoint = false;
            }

            try
            {
                HasOpenedAiTools = bool.Parse(Config?["Main"]["HasOpenedAiTools"]);
            }
            catch (Exception)
            {
                HasOpenedAiTools = false;
            }

            // RecentColorsStr is a comma-separated list of HTML colors written by
            // SetRecentColorsStr, for example "#FF0000,#00FF00".
            var recentColorsStr = Config?["Main"]["RecentColorsStr"] ?? "";
            if (!string.IsNullOrWhiteSpace(recentColorsStr))
            {
                // Blank items are dropped first, so ",,#FF0000," gives one entry. Parsed entries
                // are appended to the list created in the static constructor.
                recentColorsStr.Split(',').ToList().Where(o => !string.IsNullOrWhiteSpace(o))
                    .ForEach(item =>
                    {
                        try
                        {
                            var color = ColorUtilities.ToMediaColor(System.Drawing.ColorTranslator.FromHtml(item));
                            RecentColors.Add(new ColorItem(color, item));
                        }
                        catch (Exception)
                        {
                            // This return only leaves the lambda for the current item. An
                            // unparsable color is skipped, and the remaining items are still
                            // processed.
                            return;
                        }
                    });
            }

            // For these two builds, PackageType is forced to "2". It is written into Main directly
            // because the property's setter is private and does not touch Config, and then saved
            // at once.
            if (App.IsDrateVan || App.IsTabao)
            {
                if (PackageType != "2")
                    {
                        PackageType = "2";
                        Config["Main"]["PackageType"] = ConfigFiles.PackageType;
                        Save();
                    }
                }

            // Every Load sets Support_QSV_Encoder to "0" in WXMedia.ini and writes that file,
            // replacing any stored value.
            ConfigWXMedia["Support_QSV_Encoder"]["value"] = "0";
            SaveWXMedia();
        }

        /// <summary>
        /// Writes the whole in-memory Config back to Config.ini with the same Encoding.Default used
        /// for reading. Any write error is swallowed, so the caller gets no sign that the save
        /// failed.
        /// </summary>
        public static void Save()
        {
            try
            {
                var parser = new FileIniDataParser();
                parser.WriteFile(ConfigFile, Config, Encoding.Default);
            }
            catch { }

        }
        /// <summary>
        /// Same as Save, but writes ConfigWXMedia to WXMedia.ini. Errors are swallowed here too.
        /// </summary>
        public static void SaveWXMedia()
        {
            try
            {
                var parser = new FileIniDataParser();
                parser.WriteFile(WXMediaConfigFile, ConfigWXMedia, Encoding.Default);
            }
            catch { }

        }

        /// <summary>
        /// Set only by Load, with defaults "v1", "0" and "0". Their setters do not write to Config,
        /// so PackageType reaches the file only through the explicit write in Load.
        /// </summary>
        public static string AppType { get; private set; }
        public static string PackageType { get; private set; }
        public static string PurchaseType { get; private set; }
        private static string isRunning;
        /// <summary>
        /// Like every persisted property below, the setter updates both the field and the matching
        /// Config key, but only in memory. A value survives a restart only if Save is called
        /// afterwards.
        /// </summary>
        public static string IsRunning
        {
            get { return isRunning; }
            set
            {
                isRunning = value;
                Config["System"]["IsRunning"] = value;
            }
        }
        private static string language;
        public static string Language
        {
            get { return language; }
            set
            {
                language = value;
                Config["Main"]["Language"] = value;
            }
        }
        private static string isVip;
        public static string IsVip
        {
            get { return isVip; }
            set
            {
                isVip = value;
                Config["Extra"]["IsVIP"] = value;
            }
        }

        private static string shouldShowGuide;
        public static string ShouldShowGuide
        {
            get { return shouldShowGuide; }
            set
            {
                shouldShowGuide = value;
                Config["Main"]["ShouldShowGuide"] = value;
            }
        }

        private static string recAudioStronger;
        public static string RecAudioStronger
        {
            get { return recAudioStronger; }
            set
            {
                recAudioStronger = value;
                Config["Record"]["AudioStronger"] = value;
            }
        }

        private static string recOutputDir;
        public static string RecOutputDir
        {
            get { return recOutputDir; }
            set
            {
                recOutputDir = value;
                Config["Record"]["RecOutputDir"] = value;
            }
        }
        private static int recAudioBitrate;
        public static int RecAudioBitrate
        {
            get { return recAudioBitrate; }
            set
            {
                recAudioBitrate = value;
                // Integers are stored as their ToString form, which the int.Parse calls in Load
                // read back.
                Config["Record"]["AudioBitrate"] = value.ToString();
            }
        }
        private static string recAudioQuality;
        public static string RecAudioQuality
        {
            get { return recAudioQuality; }
            set
            {
                recAudioQuality = value;
                Config["Record"]["AudioQuality"] = value;
            }
        }

        private static bool isFirstRecordVoice;
        public static bool IsFirstRecordVoice
        {
            get { return isFirstRecordVoice; }
            set
            {
                isFirstRecordVoice = value;
                // bool.ToString gives "True" or "False", which bool.Parse in Load reads back.
                Config["Record"]["IsFirstRecordVoice"] = value.ToString();
            }
        }
        private static bool isReacodingMute;
        public static bool IsReacodingMute
        {
            get { return isReacodingMute; }
            set
            {
                isReacodingMute = value;
                Config["Record"]["IsReacodingMute"] = value.ToString();
            }
        }
        private static bool isFirstConvertAudioToText;
        public static bool IsFirstConvertAudioToText
        {
            get { return isFirstConvertAudioToText; }
            set
            {
                isFirstConvertAudioToText = value;
                Config["AudioTextConverter"]["IsFirstConvertAudioToText"] = value.ToString();
            }
        }
        /// <summary>
        /// Starts false from the static constructor and is replaced by Load.
        /// </summary>
        private static bool useToAllNoMoreTip;
        public static bool UseToAllNoMoreTip
        {
            get { return useToAllNoMoreTip; }
            set
            {
                useToAllNoMoreTip = value;
                Config["Convert"]["UseToAllNoMoreTip"] = value.ToString();
            }
        }

        /// <summary>
        /// Starts at 15 from the static constructor. Load also uses 15 as its fallback.
        /// </summary>
        private static int networkTestTime;
        public static int NetworkTestTime
        {
            get { return networkTestTime; }
            set
            {
                networkTestTime = value;
                Config["Main"]["NetworkTestTime"] = value.ToString();
            }
        }
        private static int backgroundColor;
        public static int BackgroundColor
        {
            get { return backgroundColor; }
            set
            {
                backgroundColor = value;
                Config["Main"]["BackgroundColor"] = value.ToString();
            }
        }
        private static int backgroundSelect;
        public static int BackgroundSelect
        {
            get { return backgroundSelect; }
            set
            {
                backgroundSelect = value;
                Config["Main"]["BackgroundSelect"] = value.ToString();
            }
        }

        /// <summary>
        /// Persisted under Main, unlike BackgroundPicturePath below.
        /// </summary>
        private static string backgroundPictureOriginal;
        public static string BackgroundPictureOriginal
        {
            get { return backgroundPictureOriginal; }
            set
            {
                backgroundPictureOriginal = value;
                Config["Main"]["BackgroundPictureOriginal"] = value;
            }
        }
        /// <summary>
        /// Kept only in memory. It is never written to Config, so it resets with each run.
        /// </summary>
        public static string BackgroundPicturePath { get; set; }
        private static string h264Profile;
        public static string H264Profile
        {
            get { return h264Profile; }
            set
            {
                h264Profile = value;
                // Starts as "high" from the static constructor, and Load falls back to "high" when
                // the key is missing.
                Config["Convert"]["H264Profile"] = value.ToString();
            }
        }
        /// <summary>
        /// The four subtitle style names are stored as separate keys in the Subtitle section. Each
        /// defaults to an empty string in Load.
        /// </summary>
        private static string subtitleStyle169Name;
        public static string SubtitleStyle169Name
        {
            get { return subtitleStyle169Name; }
            set
            {
                subtitleStyle169Name = value;
                Config["Subtitle"]["SubtitleStyle169Name"] = value;
            }
        }
        private static string subtitleStyle43Name;
        public static string SubtitleStyle43Name
        {
            get { return subtitleStyle43Name; }
            set
            {
                subtitleStyle43Name = value;
                Config["Subtitle"]["SubtitleStyle43Name"] = value;
            }
        }
        private static string subtitleStyle11Name;
        public static string SubtitleStyle11Name
        {
            get { return subtitleStyle11Name; }
            set
            {
                subtitleStyle11Name = value;
                Config["Subtitle"]["SubtitleStyle11Name"] = value;
            }
        }
        private static string subtitleStyle916Name;
        public static string SubtitleStyle916Name
        {
            get { return subtitleStyle916Name; }
            set
            {
                subtitleStyle916Name = value;
                Config["Subtitle"]["SubtitleStyle916Name"] = value;
            }
        }


        private static string kwaiLoginId;
        public static string KwaiLoginId
        {
            get { return kwaiLoginId; }
            set
            {
                kwaiLoginId = value;
                Config["ThirdPart"]["KwaiLoginId"] = value;
            }
        }

        private static string audioConvertToLanguage;
        public static string AudioConvertToLanguage
        {
            get { return audioConvertToLanguage; }
            set
            {
                audioConvertToLanguage = value;
                // Writes into the AudioTextConverter section. Load reads the same section back.
                ConfigFiles.Config["AudioTextConverter"]["AudioConvertToLanguage"] = value;
            }
        }

        private static string voiceLanguage;
        public static string VoiceLanguage
        {
            get { return voiceLanguage; }
            set
            {
                voiceLanguage = value;
                ConfigFiles.Config["AudioTextConverter"]["VoiceLanguage"] = value;
            }
        }

        private static int voiceSpeed;
        public static int VoiceSpeed
        {
            get { return voiceSpeed; }
            set
            {
                voiceSpeed = value;
                // Load gives 1 when this key is missing and 0 when its value is unparsable.
                ConfigFiles.Config["AudioTextConverter"]["VoiceSpeed"] = value.ToString();
            }
        }

        private static int voiceType;
        public static int VoiceType
        {
            get { return voiceType; }
            set
            {
                voiceType = value;
                ConfigFiles.Config["AudioTextConverter"]["VoiceType"] = value.ToString();
            }
        }

        /// <summary>
        /// This backing field is public, so code that assigns it directly skips the setter and
        /// leaves Config unchanged.
        /// </summary>
        public static int textToAudioDontAskMore;
        public static int TextToAudioDontAskMore
        {
            get { return textToAudioDontAskMore; }
            set
            {
                textToAudioDontAskMore = value;
                ConfigFiles.Config["AudioTextConverter"]["TextToAudioDontAskMore"] = value.ToString();
            }
        }

        /// <summary>
        /// Load falls back to false when this key is missing or malformed.
        /// </summary>
        private static bool useTestEndPoint;
        public static bool UseTestEndPoint
        {
            get { return useTestEndPoint; }
            set
            {
                useTestEndPoint = value;
                Config["Main"]["UseTestEndPoint"] = value.ToString();
            }
        }

        private static bool hasOpenedAiTools;
        public static bool HasOpenedAiTools
        {
            get { return hasOpenedAiTools; }
            set
            {
                hasOpenedAiTools = value;
                Config["Main"]["HasOpenedAiTools"] = value.ToString();
            }
        }

        /// <summary>
        /// Besides Load's own parse, Load may also set this to true when NetworkTestTime is missing
        /// and the language is ChineseSimplified.
        /// </summary>
        private static bool isMandCnRegion;
        public static bool IsMandCnRegion
        {
            get { return isMandCnRegion; }
            set
            {
                isMandCnRegion = value;
                Config["Main"]["IsMandCnRegion"] = value.ToString();
            }
        }

        /// <summary>
        /// Filled by Load from Main/RecentColorsStr. Changes to the list reach Config only when
        /// SetRecentColorsStr is called on it.
        /// </summary>
        public static List<ColorItem> RecentColors;

        /// <summary>
        /// Turns each entry's color into an HTML color string through System.Drawing and joins the
        /// strings with commas, the format Load splits. It updates Config in memory only, so call
        /// Save to persist it. An empty list stores an empty string, which Load reads as no colors.
        /// </summary>
        public static void SetRecentColorsStr(this List<ColorItem> recentColors)
        {
            var str = string.Join(",", recentColors.Select(o => System.Drawing.ColorTranslator.ToHtml(ColorUtilities.ToDrawingColor(o.Color.Value))));
            Config["Main"]["RecentColorsStr"] = str;
        }
    }
}
