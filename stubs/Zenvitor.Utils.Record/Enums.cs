// Stand-in for Zenvitor.Utils.Record (the recorder and its audio devices, not available here): the enums the callers use.
namespace Zenvitor.Utils.Record
{
    public enum enumRecType
    {
        ScreenOnly,
        ScreenAndAudio,
        recAudio,
        recMicrophoneAudio,
        recSystemSound,
        ONLY_SOUND,
        Audio = recAudio
    }

    public enum enumRecStatus
    {
        Idle,
        recRecording,
        recPaused,
        Paused = recPaused
    }

    public enum enumRecStopType
    {
        Manual
    }

    public enum recStopType
    {
        recStopDirectly
    }

    public enum enumErrorCode
    {
        Success = 0,
        DeviceNotFound
    }

    public enum enumAudioDeviceType
    {
        System,
        Microphone
    }

    public enum enumAudioInput
    {
        None,
        System,
        Microphone,
        Both
    }

    public enum enumAudioQuality
    {
        Low,
        Medium,
        High
    }
}
