    /*
     * Static model that starts the recorder library, tracks which system-sound and microphone
     * devices are in use and whether each kind exists, and exposes RecAudio's lists with empty
     * arrays in place of null. InitRecorder initializes Rec, seeds the quality setting, scans
     * devices into the Has flags, picks the default device of each kind and starts volume
     * monitoring on both. InitRecorderAsyc runs that on a task, while RestartRecorder and
     * RecorderDevicesRefresh redo all or part of it; each raises InitializeDone afterwards. The
     * chosen devices live in two static fields, and assigning either property calls
     * RecAudio.StartMonitorDeviceVolume for the new choice.
     */
    using System;
using System.Threading.Tasks;

    using Zenvitor.Utils.Record;
using Zenvitor.VideoEditor.Globals;

namespace Zenvitor.VideoEditor.Model
{
    class AudioDeviceModel
    {
        public enum SupportedRegionMode
        {
            None = 0, Fullscreen, Custom, AroundMouse, FixedSize, Game, Window
        };

        /// <summary>
        /// Null means no custom choice, so the getter falls back to the virtual all-playback
        /// device.
        /// </summary>
        static AudioDevice customUsingSystemSoundDevice = null;

        static AudioDevice customUsingMicrophoneDevice = null;

        public static bool IsInitialized { get; private set; }
        /// <summary>
        /// Starts with an empty handler so raising the event with no subscribers does not throw a
        /// NullReferenceException.
        /// </summary>
        public static event Action InitializeDone = () => { };

        public static bool HasAudioPlaybackDevice { get; private set; }

        public static bool HasAudioRecordingDevice { get; private set; }

        public static string[] AudioInputs
        {
            get { return RecAudio.AudioInputs ?? new string[] { }; }
        }

        public static AudioDevice[] AudioDevices
        {
            get { return RecAudio.AudioDevices ?? new AudioDevice[] { }; }
        }

        public static string[] AudioFileFormats
        {
            get { return RecAudio.OutputFormats ?? new string[] { }; }
        }

        public static string[] AudioQualities
        {
            get { return RecAudio.AudioQualitys ?? new string[] { }; }
        }

        public static AudioDevice UsingSystemSoundDevice
        {
            get
            {
                return customUsingSystemSoundDevice ?? AudioDevice.VirtualAllPlaybackDevice;
            }
            set
            {
                customUsingSystemSoundDevice = value;
                // Passes the property rather than the field, so assigning null monitors the
                // virtual all-playback device instead of null.
                RecAudio.StartMonitorDeviceVolume(UsingSystemSoundDevice);
                AnotarLogger.InfoFormat("Custom set system sound device to {0}.", customUsingSystemSoundDevice?.ToString() ?? "null");
            }
        }

        public static AudioDevice UsingMicrophoneDevice
        {
            get
            {
                return customUsingMicrophoneDevice ?? AudioDevice.VirtualAllRecordingDevice;
            }
            set
            {
                customUsingMicrophoneDevice = value;
                RecAudio.StartMonitorDeviceVolume(UsingMicrophoneDevice);
                AnotarLogger.InfoFormat("Custom set microphone device to {0}.", customUsingMicrophoneDevice?.ToString() ?? "null");
            }
        }

        public static enumAudioQuality UsingAudioQuality
        {
            get
            {
                // Compares the configured string with each enum name; if the stored text matches
                // none, the default quality's name is written back so the next read matches
                // directly.
                foreach (var quality in Enum.GetValues(typeof(enumAudioQuality)) as enumAudioQuality[])
                {
                    if (quality.ToString() == ConfigFiles.RecAudioQuality)
                        return quality;
                }

                ConfigFiles.RecAudioQuality = RecAudio.DefaultOptions.Quality.ToString();
                return RecAudio.DefaultOptions.Quality;
            }
        }

        static log4net.ILog AnotarLogger = log4net.LogManager.GetLogger(typeof(AudioDeviceModel));

        /// <summary>
        /// Returns at once and raises InitializeDone from the task, so handlers may run off the
        /// calling thread; InitRecorder repeats the IsInitialized check when the task runs.
        /// </summary>
        public static void InitRecorderAsyc()
        {
            if (IsInitialized == false)
            {
                AnotarLogger.Info("Init recorder asyc...");
                Task.Factory.StartNew(() =>
                {
                    InitRecorder();
                    InitializeDone();
                });
            }
        }

        /// <summary>
        /// Runs synchronously and raises InitializeDone even when InitRecorder caught an exception
        /// and left IsInitialized false.
        /// </summary>
        public static void RestartRecorder()
        {
            if (IsInitialized == true)
            {
                UninitRecorder();
            }
            InitRecorder();
            InitializeDone();
        }

        /// <summary>
        /// Re-enumerates devices and recomputes the Has flags without releasing Rec or changing the
        /// selected devices.
        /// </summary>
        public static void RecorderDevicesRefresh()
        {
            WXFFMPEG.WXConvertLib.WXWasapiInit();
            RecAudio.Init();
            InitAudioDeviceStatus();
            InitializeDone();
        }

        public static void InitRecorder()
        {
            if (IsInitialized == true)
                return;

            AnotarLogger.Info("Init recorder...");

            try
            {
                // If this throws, IsInitialized stays false, yet the config, device status and
                // monitoring steps below still run.
                Rec.Init(true, true, true, false);
                Rec.SaveStructFile(true);
                IsInitialized = true;
                AnotarLogger.Info("Init recorder Down.");
            }
            catch (Exception ex)
            {
                AnotarLogger.ErrorFormat("Failed to init Rec, {0}.", ex.Message);
            }

            InitRecConfig();
            InitAudioDeviceStatus();
            // An empty GUID selects devices flagged IsDefault; if several of one kind are default,
            // the last one in the list wins.
            InitDevice("");
            RecAudio.StartMonitorDeviceVolume(UsingSystemSoundDevice);
            RecAudio.StartMonitorDeviceVolume(UsingMicrophoneDevice);
        }

        /// <summary>
        /// Monitoring stops first; IsInitialized is cleared only when Release succeeds, so a failed
        /// release leaves RestartRecorder treating it as still initialized.
        /// </summary>
        public static void UninitRecorder()
        {
            RecAudio.StopMonitor();
            try
            {
                Rec.Release();
                IsInitialized = false;
            }
            catch (Exception ex)
            {
                AnotarLogger.ErrorFormat("Failed to release Rec, {0}.", ex.Message);
            }
        }

        public static void InitDevice()
        {// use default device
            // Null makes both getters return the virtual all-devices entries.
            UsingSystemSoundDevice = null;
            UsingMicrophoneDevice = null;
        }

        /// <summary>
        /// A device is taken when its GUID matches, or, with an empty GUID, when it is default;
        /// kinds with no match keep their current selection, and each match goes through the setter
        /// and its monitoring call.
        /// </summary>
        public static void InitDevice(string GUID)
        {
            foreach (var device in AudioDevices)
            {
                // System
                if (device.Type == enumAudioDeviceType.System)
                {
                    if ((GUID != "" && GUID == device.GUID) ||
                        (GUID == "" && device.IsDefault == true))
                    {
                        UsingSystemSoundDevice = device;
                    }
                }
                // Microphone
                else if (device.Type == enumAudioDeviceType.Microphone)
                {
                    if ((GUID != "" && GUID == device.GUID) ||
                        (GUID == "" && device.IsDefault == true))
                    {
                        UsingMicrophoneDevice = device;
                    }
                }
            }
        }

        /// <summary>
        /// Exact, case-sensitive match; any other text, including "system", maps to None.
        /// </summary>
        public static enumAudioInput ConvertAudioInput(string input)
        {
            switch (input)
            {
                case "System": return enumAudioInput.System;
                case "Microphone": return enumAudioInput.Microphone;
                case "Both": return enumAudioInput.Both;
                default: return enumAudioInput.None;
            }
        }

        private static void InitRecConfig()
        {
            // Only an empty value is reseeded here; a non-empty value that names no quality is
            // corrected later by UsingAudioQuality.
            if (Globals.ConfigFiles.RecAudioQuality == "")
            {
                Globals.ConfigFiles.RecAudioQuality = RecAudio.DefaultOptions.Quality.ToString();
            }
        }

        private static void InitAudioDeviceStatus()
        {
            // Both flags are cleared first so a refresh after a device disappears reports it gone;
            // null entries are skipped and the loop stops once both kinds are found.
            HasAudioRecordingDevice = HasAudioPlaybackDevice = false;
            foreach (var device in AudioDevices)
            {
                if (device != null)
                {
                    if (device.Type == enumAudioDeviceType.System)
                    {
                        HasAudioPlaybackDevice = true;
                    }
                    else if (device.Type == enumAudioDeviceType.Microphone)
                    {
                        HasAudioRecordingDevice = true;
                    }
                }

                if (HasAudioPlaybackDevice == true &&
                    HasAudioRecordingDevice == true)
                {
                    break;
                }
            }
        }
    }
}
