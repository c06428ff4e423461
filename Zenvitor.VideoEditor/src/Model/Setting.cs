/*
 * Keeps the editor's user preferences in one shared instance. The first access loads it from a
 * JSON file in the app data folder, or uses constructor defaults when the file is absent or yields
 * null. Members marked JsonIgnore exist only at run time. Restore copies another Setting's values
 * into this one: it normalizes zero durations, caps transition time, pushes changed durations to
 * BehaviorHelper.MaterialDuration, and then has SettingConfig write its selections back to the
 * global config. Save writes the instance back to the same file, and AddRecent/RemoveRecent keep
 * the recent-files list and its menu in step.
 */
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using Newtonsoft.Json;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Zenvitor.VideoEditor.Model
{
    using Reactive.Bindings;
    [CLSCompliant(false)]
    public class Setting : ReactiveObjectEx
    {
        private static Setting instance;

        /// <summary>
        /// Full path of the JSON file that Instance reads and Save overwrites.
        /// </summary>
        private static string root = App.AppdataDir + "\\Setting.json";

        public enum EnumAspectRatio
        {
            Mode169,
            Mode43,
            Mode916,
            Mode34,
            Mode11
        }

        /// <summary>
        /// The converter lets the wrapped value be stored in JSON in place of the ReactiveProperty
        /// object.
        /// </summary>
        [JsonConverter(typeof(ReactivePropertyConverter))]
        public ReactiveProperty<bool> MinOnClosing
        { get; }


        [JsonConverter(typeof(ReactivePropertyConverter))]
        public ReactiveProperty<double> SaveInterval
        { get; }

        [JsonConverter(typeof(ReactivePropertyConverter))]
        public ReactiveProperty<bool> AutoSave
        { get; }

        [JsonIgnore]
        public double[] SaveIntervals
        { get; }

        [Reactive]
        public EnumAspectRatio DefaultAR
        { get; set; }

        [Reactive]
        public bool DefaultARRemembered
        { get; set; }

        [Reactive]
        public string SaveFolderPath
        { get; set; }

        [Reactive]
        public string ExportSetting
        { get; set; }

        [JsonIgnore]
        public TimeSpan DefaultTimeSpan { get; }

        [Reactive]
        public TimeSpan PhotoTime
        { get; set; }

        [Reactive]
        public TimeSpan TitleTime
        { get; set; }

        [Reactive]
        public TimeSpan TransitionTime
        { get; set; }

        [Reactive]
        public TimeSpan FilterTime
        { get; set; }

        [Reactive]
        public TimeSpan OverlayTime
        { get; set; }


        [JsonIgnore]
        [Reactive]
        public bool IsRecCloudVersion
        { get; set; }

        [JsonIgnore]
        public System.Windows.Controls.TextBox DirTextBox { get; set; }


        [JsonConverter(typeof(ReactivePropertyConverter))]
        public ReactiveProperty<string> RecCloudDir { get; }
        public bool RecAudioNoiseReduction { get; set; }

        public static Setting Instance
        {
            // Synchronized on a static accessor locks on the type, so concurrent first calls still
            // create and load only one instance.
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                if (instance == null)
                {
                    if (File.Exists(root))
                    {
                        instance = File.ReadAllText(root).JsonFromString<Setting>(null, DefaultValueHandling.Ignore);
                    }

                    // Covers both a missing file and a file whose content deserializes to null.
                    if (instance == null)
                    {
                        instance = new Setting();
                    }

                    // Only the shared instance gets this flag; any other Setting, such as one
                    // handed to Restore, keeps it false.
                    instance.RealInstance = true;
                    // Drops remembered paths whose files no longer exist, so stale entries never
                    // reach the recent menu.
                    instance.Recent = instance.Recent.Where(path => File.Exists(path)).ToList();
                }

                return instance;
            }
        }

        //configuration display
        [JsonIgnore]
        public SettingConfig SettingConfig { get; set; } = null;

        public Setting()
        {
            // Four seconds is the fallback duration for photo, filter and overlay items, both here
            // and in Restore.
            DefaultTimeSpan = new TimeSpan(0, 0, 4);
            IsRecCloudVersion = App.IsRecCloudVersion;

            Recent = new List<string>();

            DefaultAR = EnumAspectRatio.Mode169;

            // Choices offered for SaveInterval; the default of 1.0 set below is the first entry.
            SaveIntervals = new double[] { 1.0, 5.0, 15.0, 30.0, 45.0, 1.0 * 60 };

            // DistinctUntilChanged suppresses notifications when the same value is set again, and
            // RaiseLatestValueOnSubscribe hands each new subscriber the current value at once.
            AutoSave = new ReactiveProperty<bool>(true, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);
            SaveInterval = new ReactiveProperty<double>(1.0, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);
            MinOnClosing = new ReactiveProperty<bool>(false, ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);
            PhotoTime = DefaultTimeSpan;
            TitleTime = new TimeSpan(0, 0, 2);
            TransitionTime = new TimeSpan(0, 0, 2);
            FilterTime = DefaultTimeSpan;
            OverlayTime = DefaultTimeSpan;

            // Each construction, including one done while loading, reapplies the stored language
            // and voice choices to the shared SettingConfig.
            SettingConfig = SettingConfig.Instance;
            SettingConfig.RefreshConfig();

            RecAudioNoiseReduction = false;

            RecCloudDir = new ReactiveProperty<string>("", ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);
            // Default folder is Documents\<company>\<product>\RecCloud, built from App values.
            RecCloudDir.Value = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), App.Company, App.Product, "RecCloud");
        }

        //restore back settings
        public void Restore(Setting backSetting)
        {
            MinOnClosing.Value = backSetting.MinOnClosing.Value;

            SaveInterval.Value = backSetting.SaveInterval.Value;

            AutoSave.Value = backSetting.AutoSave.Value;

            DefaultARRemembered = backSetting.DefaultARRemembered;

            DefaultAR = backSetting.DefaultAR;

            // A zero duration in the source is treated as unset and replaced by four seconds; for
            // the title this differs from the two-second constructor default.
            TimeSpan photoTimeLocal = backSetting.PhotoTime == TimeSpan.Zero ? DefaultTimeSpan : backSetting.PhotoTime;
            TimeSpan titleTimeLocal = backSetting.TitleTime == TimeSpan.Zero ? DefaultTimeSpan : backSetting.TitleTime;
            // Transition time falls back to 2 s when zero and is capped at 10 s. For example, 0
            // gives 2 s, 15 s gives 10 s, and 3 s stays 3 s.
            TimeSpan transitionTimeLocal = backSetting.TransitionTime == TimeSpan.Zero ? new TimeSpan(0, 0, 2) :
                backSetting.TransitionTime > new TimeSpan(0, 0, 10) ? new TimeSpan(0, 0, 10) : backSetting.TransitionTime;
            TimeSpan filterTimeLocal = backSetting.FilterTime == TimeSpan.Zero ? DefaultTimeSpan : backSetting.FilterTime;
            TimeSpan overlayTimeLocal = backSetting.OverlayTime == TimeSpan.Zero ? DefaultTimeSpan : backSetting.OverlayTime;

            // Each duration is sent to MaterialDuration only when it actually changes, as whole
            // seconds in text. For example, 4 s becomes "4" under the key for that material type.
            if (PhotoTime != photoTimeLocal)
            {
                BehaviorHelper.MaterialDuration.SetData("PictureDuration", photoTimeLocal.TotalSeconds.ToString());
                PhotoTime = photoTimeLocal;
            }

            if (TitleTime != titleTimeLocal)
            {
                BehaviorHelper.MaterialDuration.SetData("TextDuration", titleTimeLocal.TotalSeconds.ToString());
                TitleTime = titleTimeLocal;
            }

            if (TransitionTime != transitionTimeLocal)
            {
                BehaviorHelper.MaterialDuration.SetData("TransitionDuration", transitionTimeLocal.TotalSeconds.ToString());
                TransitionTime = transitionTimeLocal;
            }

            if (FilterTime != filterTimeLocal)
            {
                BehaviorHelper.MaterialDuration.SetData("FilterDuration", filterTimeLocal.TotalSeconds.ToString());
                FilterTime = filterTimeLocal;
            }

            if (OverlayTime != overlayTimeLocal)
            {
                BehaviorHelper.MaterialDuration.SetData("OverlayDuration", overlayTimeLocal.TotalSeconds.ToString());
                OverlayTime = overlayTimeLocal;
            }

            RecAudioNoiseReduction = backSetting.RecAudioNoiseReduction;
            RecCloudDir.Value = backSetting.RecCloudDir.Value;

            //save configuration display
            SettingConfig.SaveConfig();
        }

        /// <summary>
        /// Ordered oldest first; AddRecent appends the newest path at the end.
        /// </summary>
        public List<string> Recent { get; set; }

        /// <summary>
        /// Any serialization or write failure is swallowed, so a failed save leaves the previous
        /// file in place.
        /// </summary>
        public void Save()
        {
            try
            {
                this.JsonToString(true, true, Formatting.None, DefaultValueHandling.Ignore, TypeNameHandling.All);
                // Members holding default values are omitted, and type names are embedded so the
                // file round-trips through Instance.
                File.WriteAllText(root, this.JsonToString(true, true, Formatting.None, DefaultValueHandling.Ignore, TypeNameHandling.All));
            }
            catch (Exception)
            {
            }
        }

        [JsonIgnore]
        public bool ExitByTray { get; set; }

        [JsonIgnore]
        public bool ForceExit { get; set; }

        [JsonIgnore]
        public bool RealInstance { get; private set; }

        [JsonIgnore]
        public bool SuperMode { get; set; }

        /// <summary>
        /// Paths that do not exist on disk are ignored. An existing entry is moved to the end
        /// instead of duplicated. Trace: with 11 entries, removing none leaves 11 &gt; 10, so the
        /// oldest is dropped before the append, and the list settles at 11.
        /// </summary>
        public void AddRecent(string path)
        {
            if (File.Exists(path))
            {
                Recent.Remove(path);
                if (Recent.Count > 10)
                {
                    Recent.RemoveAt(0);
                }
                Recent.Add(path);

                // Rebuilds the recent-files menu so it reflects the new order.
                MenuManager.Instance.CreateMenusLeftFileRecentOpen();
            }
        }

        public void RemoveRecent(string path)
        {
            // The menu is rebuilt only when something was actually removed.
            if (Recent.Contains(path))
            {
                Recent.Remove(path);
                MenuManager.Instance.CreateMenusLeftFileRecentOpen();
            }
        }
    }
}
