// Stand-in for Zenvitor.Utils.Record (the recorder and its audio devices, not available here): an audio device entry.
namespace Zenvitor.Utils.Record
{
    /// <summary>
    /// One playback or recording device. Only the two virtual "all devices" entries exist here,
    /// since no real device is enumerated.
    /// </summary>
    public class AudioDevice
    {
        public static AudioDevice VirtualAllPlaybackDevice { get; } = new AudioDevice("All playback devices", enumAudioDeviceType.System);

        public static AudioDevice VirtualAllRecordingDevice { get; } = new AudioDevice("All recording devices", enumAudioDeviceType.Microphone);

        private AudioDevice(string name, enumAudioDeviceType type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; }

        public enumAudioDeviceType Type { get; }

        public string GUID { get; } = "";

        public bool IsDefault { get; }

        public override string ToString() => Name;
    }

    /// <summary>
    /// What the recorder reports about a finished recording; never produced here.
    /// </summary>
    public class MediaInfo
    {
    }
}
