// Stand-in for Zenvitor.Utils.Record (the recorder and its audio devices, not available here): no device, so a start fails.
using System;
using System.Drawing;
using System.Threading;

namespace Zenvitor.Utils.Record
{
    /// <summary>
    /// The recording engine. No capture device exists here: the status stays Idle, Start returns
    /// DeviceNotFound and no recording event is ever raised.
    /// </summary>
    public static class Rec
    {
        public static event Action<string> onStart;
        public static event Action<string, long, long> onRecording;
        public static event Action<string, enumErrorCode, string> onError;
        public static event Action<string, enumRecStopType, string, long> onStopping;
        public static event Action<string, enumRecStopType, string> onStopped;
        public static event Action<string, long> onPaused;
        public static event Action<string> onResume;
        public static event Action<string, int, string, string, string> onProcessing;
        public static event Action<string, MediaInfo> onCompleted;

        public static Option Options { get; } = new Option();

        public static enumRecStatus Status { get; private set; } = enumRecStatus.Idle;

        public static void Init(bool audio, bool video, bool webcam, bool game)
        {
        }

        public static void SaveStructFile(bool save)
        {
        }

        public static void Release()
        {
        }

        public static enumErrorCode Start() => enumErrorCode.DeviceNotFound;

        public static void Pause()
        {
        }

        public static void Resume()
        {
        }

        public static void Stop(recStopType stopType)
        {
        }

        public static void Cancel()
        {
        }

        public class Option
        {
            public string OutputFile { get; set; }
            public bool SetTemp { get; set; }
            public enumRecType RecordType { get; set; }
            public Rectangle RecordRect { get; set; }
            public enumRecStopType StopType { get; set; }
            public long StopForDuration { get; set; }
            public ThreadPriority Priority { get; set; }

            public string AudioFormat { get; set; }
            public enumAudioInput AudioInput { get; set; }
            public enumAudioQuality AudioQuality { get; set; }
            public int AudioBitrate { get; set; }
            public AudioDevice AudioSystemDevice { get; set; }
            public int AudioSystemLevel { get; set; }
            public AudioDevice AudioMicrophoneDevice { get; set; }
            public int AudioMicrophoneLevel { get; set; }
            public bool AudioMicrophoneBoost { get; set; }
            public bool AudioMicrophoneDenoise { get; set; }

            public string VideoCodec { get; set; }
            public int VideoBitrate { get; set; }
            public int VideoFramerate { get; set; }
            public string WebcamDevice { get; set; }
            public IntPtr WindowHandleToRecord { get; set; }
            public string FullScreenDevice { get; set; }
            public MouseOption MouseOptions { get; } = new MouseOption();
            public bool HideScreenSaver { get; set; }
            public bool HideDesktop { get; set; }
            public bool HideTaskBar { get; set; }
            public bool PlaySoundTip { get; set; }
            public bool GameLostAutoStop { get; set; }

            public string WatermarkText { get; set; }
            public Font WatermarkTextFont { get; set; }
            public Point WatermarkTextPosition { get; set; }
            public string WatermarkImage { get; set; }
            public Rectangle WatermarkImageBounds { get; set; }
        }

        public class MouseOption
        {
            public bool Enable { get; set; }
            public bool AnimateMouseButtons { get; set; }
            public bool AnimateMouseClicks { get; set; }
            public int AnimationDuration { get; set; }
            public Color LeftClickAnimationColor { get; set; }
            public Color RightClickAnimationColor { get; set; }
            public double ClickAnimationOpacity { get; set; }
            public int MouseAnimationRadius { get; set; }
            public bool ShowMouseHotSpot { get; set; }
            public Color MouseHotSpotColor { get; set; }
            public double MouseHotSpotOpacity { get; set; }
            public int MouseSpotRadius { get; set; }
        }
    }

    /// <summary>
    /// Text or image shown over a recorded game; there is no game recording here.
    /// </summary>
    public static class RecGame
    {
        public static void SetGameShowingImageText(Image image, string text, int x, int y, Font font, int color, int width, int height)
        {
        }
    }
}
