// Stand-in for Zenvitor.Utils.Record (the recorder and its audio devices, not available here): no audio device is found.
using System;

namespace Zenvitor.Utils.Record
{
    /// <summary>
    /// Audio device enumeration and level monitoring. No device is found, so the lists are empty
    /// and no volume is ever reported.
    /// </summary>
    public static class RecAudio
    {
        public static event Action<int> MicrophoneVolumeMonitorValueChanged;

        public static string[] AudioInputs { get; } = new string[0];

        public static AudioDevice[] AudioDevices { get; } = new AudioDevice[0];

        public static string[] OutputFormats { get; } = new string[0];

        public static string[] AudioQualitys { get; } = new string[0];

        public static AudioOption DefaultOptions { get; } = new AudioOption();

        public static void Init()
        {
        }

        public static void StartMonitorDeviceVolume(AudioDevice device)
        {
        }

        public static void StopMonitor()
        {
        }

        public static void SetVoiceActivityDetection(bool enabled)
        {
        }

        public static void VolumeSet(enumAudioDeviceType type, int volume)
        {
        }

        public class AudioOption
        {
            public enumAudioQuality Quality { get; set; } = enumAudioQuality.Medium;
        }
    }
}
