/*
 * Passes an editing timeline to the native MediaLib library through P/Invoke, as one array of
 * context structs per track. LoadTimeLine is the main path: between BeginUpdateTimeline and
 * EndUpdateTimeline it sends the video, audio, sub-video, filter, text, overlay and ASS tracks in
 * that order, substituting empty arrays for null tracks. InitTimeline instead sends empty arrays
 * for six tracks and keeps them in the instance's private TimeLine. Init calls the native
 * Initialize, and UTF8ByteValue builds 260-byte buffers such as AssContext's path and font.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace Zenvitor.VideoEditor.Helper
{
    public class TimelineBuilder : IDisposable
    {
        /// <summary>
        /// Initialize and FFMpegCommand marshal their strings as ANSI, use cdecl, and return a raw
        /// native pointer.
        /// </summary>
        [DllImport("MediaLib.dll", EntryPoint = "Initialize", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr Initialize(string company, string product, bool mode);

        [DllImport("MediaLib.dll", EntryPoint = "FFMpegCommand", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr FFMpegCommand(string command);

        #region Dll Import

        /// <summary>
        /// Each track setter receives the marshalled array and its element count; every caller here
        /// passes the array's own Length as that count.
        /// </summary>
        [DllImport("MediaLib.dll", EntryPoint = "SetVideoTrack", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetVideoTrack(
            [MarshalAs(UnmanagedType.LPArray)] VideoContext[] videos, int length);

        [DllImport("MediaLib.dll", EntryPoint = "SetAudioTrack", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetAudioTrack(
            [MarshalAs(UnmanagedType.LPArray)] AudioContext[] audios, int length);

        [DllImport("MediaLib.dll", EntryPoint = "SetFilterTrack", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetFilterTrack(
            [MarshalAs(UnmanagedType.LPArray)] FilterContext[] filters, int length);

        [DllImport("MediaLib.dll", EntryPoint = "SetTextVideoTrack", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetTextVideoTrack(
            [MarshalAs(UnmanagedType.LPArray)] TextVideoContext[] filters, int length);

        [DllImport("MediaLib.dll", EntryPoint = "SetSubVideoTrack", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetSubVideoTrack(
            [MarshalAs(UnmanagedType.LPArray)] SubVideoContext[] filters, int length);

        [DllImport("MediaLib.dll", EntryPoint = "SetOverlayTrack", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetOverlayTrack(
            [MarshalAs(UnmanagedType.LPArray)] SubVideoContext[] overlays, int length);

        [DllImport("MediaLib.dll", EntryPoint = "SetAssTrack", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetAssTrack(
            [MarshalAs(UnmanagedType.LPArray)] AssContext[] asses, int length);

        /// <summary>
        /// These two calls bracket the batch of track updates made in LoadTimeLine.
        /// </summary>
        [DllImport("MediaLib.dll", EntryPoint = "BeginUpdateTimeline")]
        public static extern void BeginUpdateTimeline();

        [DllImport("MediaLib.dll", EntryPoint = "EndUpdateTimeline")]
        public static extern void EndUpdateTimeline();

        #endregion Dll Import

        /// <summary>
        /// Sends empty arrays for six tracks (the ASS track is not sent) and keeps the same arrays
        /// in the instance's TimeLine. Unlike LoadTimeLine, these calls are not wrapped in
        /// BeginUpdateTimeline and EndUpdateTimeline.
        /// </summary>
        public void InitTimeline()
        {
            //VideoTrack
            var videoTrack = new VideoContext[0];
            for (int i = 0; i < videoTrack.Length; i++)
            {
                // motions is indexed modulo its length, so the entries cycle through its four
                // paths; i = 5 picks the second one.
                videoTrack[i].motion.name = motions[i % motions.Length];
            }
            SetVideoTrack(videoTrack, videoTrack.Length);

            //AudioTrack
            var audioTrack = new AudioContext[0];
            SetAudioTrack(audioTrack, audioTrack.Length);

            //SubVideoTrack
            var subVideoTrack = new SubVideoContext[0];
            SetSubVideoTrack(subVideoTrack, subVideoTrack.Length);

            //FilterTrack
            var filterTrack = new FilterContext[0];
            SetFilterTrack(filterTrack, filterTrack.Length);

            //TextVideoTrack
            var textVideoTrack = new TextVideoContext[0];
            SetTextVideoTrack(textVideoTrack, textVideoTrack.Length);

            //OverlayTrack
            var overlayTrack = new SubVideoContext[0];
            SetOverlayTrack(overlayTrack, overlayTrack.Length);

            TimeLine.VideoTrack = videoTrack;
            TimeLine.SubVideoTrack = subVideoTrack;
            TimeLine.FilterTrack = filterTrack;
            TimeLine.AudioTrack = audioTrack;
            TimeLine.TextVideoTrack = textVideoTrack;
            TimeLine.OverlayTrack = overlayTrack;
        }

        /// <summary>
        /// Calls the native Initialize with fixed identification strings and mode false, and
        /// discards the returned pointer.
        /// </summary>
        public void Init()
        {
            Initialize("Zenvitor", "Video Editor Pro", false);
        }
        private static void Log(TimeLine timeline)
      {
      }

        /// <summary>
        /// Static, so it works only on the given timeline and does not touch any instance's
        /// TimeLine. Null tracks become zero-length arrays, so every native setter is still called,
        /// with a valid array and a length of 0.
        /// </summary>
        public static void LoadTimeLine(TimeLine timeline)
        {
            Log(timeline);

            // All seven track setters run between this call and EndUpdateTimeline.
            BeginUpdateTimeline();

            //VideoTrack
            var videoTrack = timeline.VideoTrack ?? new VideoContext[0];
            SetVideoTrack(videoTrack, videoTrack.Length);

            //AudioTrack
            var audioTrack = timeline.AudioTrack ?? new AudioContext[0];
            SetAudioTrack(audioTrack, audioTrack.Length);

            //SubVideoTrack
            var subVideoTrack = timeline.SubVideoTrack ?? new SubVideoContext[0];
            SetSubVideoTrack(subVideoTrack, subVideoTrack.Length);

            //FilterTrack
            var filterTrack = timeline.FilterTrack ?? new FilterContext[0];
            SetFilterTrack(filterTrack, filterTrack.Length);

            //TextVideoTrack
            var textVideoTrack = timeline.TextVideoTrack ?? new TextVideoContext[0];
            SetTextVideoTrack(textVideoTrack, textVideoTrack.Length);

            //OverlayTrack
            var overlayTrack = timeline.OverlayTrack ?? new SubVideoContext[0];
            SetOverlayTrack(overlayTrack, overlayTrack.Length);

            //AssTrack
            var assTrack = timeline.AssTrack ?? new AssContext[0];
            SetAssTrack(assTrack, assTrack.Length);

            EndUpdateTimeline();
        }

        #region Data

        private string[] shaders = new[]
        {
            @"\Data\Trans\Shader\Cross zoom.frag",
            @"\Data\Trans\Shader\Dispersion blur.frag",
            @"\Data\Trans\Shader\Door way.frag",
            @"\Data\Trans\Shader\Flash.frag",
            @"\Data\Trans\Shader\Fly eye.frag",
            @"\Data\Trans\Shader\Morph.frag",
            @"\Data\Trans\Shader\Pixelate.frag",
            @"\Data\Trans\Shader\Swap.frag",
            @"\Data\Trans\Shader\Sweep.frag",
            @"\Data\Trans\Shader\Wave.frag",            
        };

        private string[] motions = new[]
        {
            @"\Data\Filter\Shader\Zoom In.frag",
            @"\Data\Filter\Shader\Zoom Out.frag",
            @"\Data\Filter\Shader\Snowy.frag",
            @"\Data\Filter\Shader\Chromatic Aberration.frag",
        };

        private string[] filters = new[]
        {
            @"\Data\Filter\Shader\Snowy.frag",
            @"\Data\Filter\Shader\Chromatic Aberration.frag",
        };

        #endregion Data

        /// <summary>
        /// Returns true when at least one of six tracks is non-null and holds an element. AssTrack
        /// is not checked, so a timeline whose only entries are ASS entries reports false.
        /// </summary>
        public static bool IfNotEmpty(TimeLine timeLine)
        {
            if ((timeLine.VideoTrack != null && timeLine.VideoTrack.Length > 0)
                || (timeLine.AudioTrack != null && timeLine.AudioTrack.Length > 0)
                || (timeLine.SubVideoTrack != null && timeLine.SubVideoTrack.Length > 0)
                || (timeLine.FilterTrack != null && timeLine.FilterTrack.Length > 0)
                || (timeLine.TextVideoTrack != null && timeLine.TextVideoTrack.Length > 0)
                || (timeLine.OverlayTrack != null && timeLine.OverlayTrack.Length > 0))
            {
                return true;
            }
            return false;
        }

        private TimeLine TimeLine { get; set; } = new TimeLine();

        /// <summary>
        /// Produces a zero-filled 260-byte buffer holding the UTF-8 bytes of the string. "abc"
        /// gives 3 bytes followed by 257 zeros, while a 100-character Chinese path takes 300 bytes.
        /// A string of exactly 260 bytes leaves no trailing zero, and a longer one makes BlockCopy
        /// throw ArgumentException.
        /// </summary>
        public static byte[] UTF8ByteValue(string value)
        {
            byte[] outArray = new byte[260];
            byte[] strArray = Encoding.UTF8.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
            Buffer.BlockCopy(strArray, 0, outArray, 0, strArray.Length);
            return outArray;
        }

        IntPtr ptr;
       
        /// <summary>
        /// FreeHGlobal expects ptr to be either zero or a block obtained from AllocHGlobal.
        /// </summary>
        public void Dispose()
        {
            Marshal.FreeHGlobal(this.ptr);
        }
    }
}
