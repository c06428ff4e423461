/*
 * Static bridge to the native MediaLib.dll. Private and public P/Invoke declarations sit beside
 * public overloads that encode strings as UTF-8 bytes before calling in. OpenMedia returns a
 * handle that the playback wrappers pass back unchanged. TimelineSet caches the last size and
 * background in static fields so it can skip repeated preview settings. The capture helpers
 * shorten overlong cover paths, and CaptureImages reuses frame images already saved in a
 * directory. ReverseMedia registers a video context and then runs an ffmpeg-style command through
 * FFMpegCommand.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

using System.Drawing;
using System.IO;
namespace Zenvitor.VideoEditor.Helper
{
    public class MediaLib
    {
        /// <summary>
        /// Output size, background color and background picture from the last TimelineSet call that
        /// reached native code. Only TimelineSet reads or writes them.
        /// </summary>
        private static Size outputSize = new Size();
        private static int backbackgroundColor = 0;
        private static string backbackgroundPicture;

        /// <summary>
        /// Public so other code can serialize with it; within this class, only the string overload
        /// of AnalyzeMedia takes it.
        /// </summary>
        public static readonly object FFMpegLock = new object();

        /// <summary>
        /// Native entry points that take byte[] paths receive the UTF-8 bytes produced by the
        /// string overloads below, not strings under the default ANSI marshaling.
        /// </summary>
        [DllImport("MediaLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr AnalyzeMedia(byte[] path);

        [DllImport("MediaLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr BuildIndex(byte[] path);

        [DllImport("MediaLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr BlackSurface();

        [DllImport("MediaLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int FFMpegCommand(Byte[] argv);

        [DllImport("MediaLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetFFMpegState(int argc, [In]string[] argv);

        [DllImport("MediaLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Init(bool debugmode);

        [DllImport("MediaLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Initialize([MarshalAs(UnmanagedType.LPStr)]string company, [MarshalAs(UnmanagedType.LPStr)]string product, bool debugmode);

        /// <summary>
        /// The caller must keep the delegate passed here, and those passed to SetErrorLogCallback
        /// and SetProgressCallback, referenced for as long as native code may call it. The
        /// marshaled function pointer does not keep the delegate alive.
        /// </summary>
        [DllImport("MediaLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetRenderCallback(IntPtr id, RenderCallback callback);

        [DllImport("MediaLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetErrorLogCallback(LogCallback callback);

        /// <summary>
        /// Declared privately with an underscore and an EntryPoint, so public wrappers with the
        /// native name can sit beside them.
        /// </summary>
        [DllImport("MediaLib.dll", EntryPoint = "OpenMedia", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr _OpenMedia(byte[] path, bool audiodisable, bool paused, float seeksecond);

        [DllImport("MediaLib.dll", EntryPoint = "CloseMedia", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _CloseMedia(IntPtr id);

        [DllImport("MediaLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetMediaInfo(IntPtr id, ref MediaInfo mi);

        [DllImport("MediaLib.dll", EntryPoint = "Play", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _Play(IntPtr id);

        [DllImport("MediaLib.dll", EntryPoint = "TogglePause", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _TogglePause(IntPtr id);

        [DllImport("MediaLib.dll", EntryPoint = "Pause", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _Pause(IntPtr id);

        [DllImport("MediaLib.dll", EntryPoint = "Resume", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _Resume(IntPtr id);

        [DllImport("MediaLib.dll", EntryPoint = "SetVolume", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _SetVolume(IntPtr id, [MarshalAs(UnmanagedType.I4)]int value);

        [DllImport("MediaLib.dll", EntryPoint = "Seek", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _Seek(IntPtr id, double second);

        [DllImport("MediaLib.dll", EntryPoint = "NextFrame", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _NextFrame(IntPtr id);

        [DllImport("MediaLib.dll", EntryPoint = "PreFrame", CallingConvention = CallingConvention.Cdecl)]
        private static extern int _PreFrame(IntPtr id);

        [DllImport("MediaLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetConvertState(int state);

        [DllImport("MediaLib.dll", CallingConvention = CallingConvention.Cdecl), Obsolete]
        public static extern void SetParameter(float Saturation, float Hue, float Brightness,
           float Contrast, float Highlights, float Shadows);

        [DllImport("MediaLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetColorAdjustParamenter(ColorAdjustContext context);

        [DllImport("MediaLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetDeLogoParameter(DeLogoContext context);

        [DllImport("MediaLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetChromaParamenter(ChromeKeyContext context);

        [DllImport("MediaLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ResetFilterParamenter();

        [DllImport("MediaLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetImageEnhanceParamenter(ImageEnhanceContext context);

        [DllImport("MediaLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetPreviewParameter(PreviewContext context);

        /// <summary>
        /// Returns an integer duration that the public wrapper divides by 1000.
        /// </summary>
        [DllImport("MediaLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern long GetAssDuration(byte[] path);

        [DllImport("MediaLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetPreviewAss(byte[] path);

        [DllImport("MediaLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetCacheAss(byte[] path);

        [DllImport("MediaLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern SubtitleSize GetAssEventSize(int width, int height, float ts, byte[] name);

        [DllImport("MediaLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern SubtitleSize GetAssPreviewSize(int width, int height, float ts, byte[] name, byte[] path);

        /// <summary>
        /// bgimage has no MarshalAs, so it uses the default ANSI string marshaling of DllImport
        /// rather than the UTF-8 byte paths used elsewhere.
        /// </summary>
        [DllImport("MediaLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr TimelineSetting(int frameRate, int frameWidth, int frameHeight,
                                                    int sampleRate, int channels, int backColor, string bgimage, bool isexport);

        [DllImport("MediaLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetPreviewSize(int width, int height);

        [DllImport("MediaLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SplitAudio(byte[] path, [MarshalAs(UnmanagedType.LPStr)]string pcmname);

        [DllImport("MediaLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetProgressCallback(CSCallback callback);

        [DllImport("MediaLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ImportSource(byte[] clipname);

        /// <summary>
        /// Private byte[] overload reached from both CapturePicture and the public string
        /// CaptureImage; entityCover is sent as a UTF-16 string.
        /// </summary>
        [DllImport("MediaLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr CaptureImage(byte[] filename, float second, [MarshalAs(UnmanagedType.LPWStr)] string entityCover, int height);

        [DllImport("MediaLib.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr CaptureHEIC(string filename, [MarshalAs(UnmanagedType.LPWStr)] string entityCover);

        /// <summary>
        /// The synchronized string overload calls this with only the timestamps still missing on
        /// disk, and size is the length of that array.
        /// </summary>
        [DllImport("MediaLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr CaptureImages(byte[] filename, long[] second, int size, [MarshalAs(UnmanagedType.LPWStr)] string entityCover);


        [DllImport("MediaLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SetRevertVideoContext(VideoContext videoContext);

        [DllImport("MediaLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetRevert(bool flag);

        [DllImport("MediaLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetCrashReportPath([MarshalAs(UnmanagedType.LPWStr)]string path);

        /// <summary>
        /// Holds FFMpegLock across the native call, so concurrent AnalyzeMedia calls run one at a
        /// time.
        /// </summary>
        public static IntPtr AnalyzeMedia(string path)
        {
            lock (FFMpegLock)
            {
                return AnalyzeMedia(System.Text.Encoding.UTF8.GetBytes(path));
            }
        }

        /// <summary>
        /// Unlike AnalyzeMedia, this takes no lock.
        /// </summary>
        public static IntPtr BuildIndex(string path)
        {
            return BuildIndex(System.Text.Encoding.UTF8.GetBytes(path));
        }

        /// <summary>
        /// revert video
        /// </summary>
        public static IntPtr ReverseMedia(string inputPath, string outputPath, float beginTime, float endTime)
        {
            VideoContext videoContext = new VideoContext(true);
            MediaHeader mediaHeader = new MediaHeader();
            mediaHeader.volume = 100;
            mediaHeader.path = inputPath;
            mediaHeader.start = beginTime;
            mediaHeader.end = endTime;
            videoContext.header = mediaHeader;

            // The context must be registered before FFMpegCommand runs. The command's input
            // argument is the literal custom, so inputPath and the time range reach native code
            // only through this context.
            IntPtr intPtr = SetRevertVideoContext(videoContext);

            // Arguments are joined with '|' into one UTF-8 buffer; for example, an output of
            // out.mp4 gives ffmpeg.exe|-i|custom|out.mp4|-y.
            byte[] ffmpegArgs = System.Text.Encoding.UTF8.GetBytes("ffmpeg.exe|-i|custom|" + outputPath + "|-y");
            int ffmpegResult = FFMpegCommand(ffmpegArgs);
            // Switches reverse mode off once the command has returned.
            SetRevert(false);
            return IntPtr.Zero;
        }

        public static IntPtr OpenMedia(string path, bool audiodisable, bool paused, float seeksecond)
        {
            // The caller's path is replaced with the literal custom before encoding, so the path
            // argument never reaches native code.
            path = "custom";
            return _OpenMedia(System.Text.Encoding.UTF8.GetBytes(path), audiodisable, paused, seeksecond);
        }

        /// <summary>
        /// Each wrapper from here to PreFrame forwards the handle from OpenMedia and returns the
        /// native int unchanged.
        /// </summary>
        public static int CloseMedia(IntPtr id)
        {
            return _CloseMedia(id);
        }

        public static int Play(IntPtr id)
        {
            return _Play(id);
        }

        public static int TogglePause(IntPtr id)
        {
            return _TogglePause(id);
        }

        public static int Pause(IntPtr id)
        {
            return _Pause(id);
        }

        public static int Resume(IntPtr id)
        {
            return _Resume(id);
        }

        public static int SetVolume(IntPtr id, int value)
        {
            return _SetVolume(id, value);
        }

        public static int Seek(IntPtr id, double second)
        {
            return _Seek(id, second);
        }

        public static int NextFrame(IntPtr id)
        {
            return _NextFrame(id);
        }

        public static int PreFrame(IntPtr id)
        {
            return _PreFrame(id);
        }

        /// <summary>
        /// Forwards unchanged to the obsolete native SetParameter.
        /// </summary>
        [Obsolete]
        public static void AdjustColor(float Saturation, float Hue, float Brightness,
           float Contrast, float Highlights, float Shadows)
        {
            SetParameter(Saturation, Hue, Brightness, Contrast, Highlights, Shadows);
        }

        public static void SetDeLogoParameter2(DeLogoContext context)
        {
            SetDeLogoParameter(context);
        }

        /// <summary>
        /// Returns seconds rounded to three decimals from the native integer divided by 1000; for
        /// example, 12345 gives 12.345. A blank or nonexistent path gives 0 without calling native
        /// code, and any managed exception gives -1.
        /// </summary>
        public static double GetAssDuration(string path)
        {
            try
            {
                return string.IsNullOrWhiteSpace(path) || !File.Exists(path) ? 0 : Math.Round(GetAssDuration(System.Text.Encoding.UTF8.GetBytes(path)) * 1.0 / 1000, 3);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Both ASS setters encode the path as UTF-8, so a null path throws from GetBytes before
        /// native code is called.
        /// </summary>
        public static void SetPreviewAss(string path)
        {
            SetPreviewAss(System.Text.Encoding.UTF8.GetBytes(path));
        }

        public static void SetCacheAss(string path)
        {
            SetCacheAss(System.Text.Encoding.UTF8.GetBytes(path));
        }

        /// <summary>
        /// Encodes name as UTF-8 and returns the native SubtitleSize by value; GetAssPreviewSize
        /// does the same for both name and path.
        /// </summary>
        public static SubtitleSize GetAssEventSize(int width, int height, float ts, string name)
        {
            return GetAssEventSize(width, height, ts, System.Text.Encoding.UTF8.GetBytes(name));
        }

        public static SubtitleSize GetAssPreviewSize(int width, int height, float ts, string name, string path)
        {
            return GetAssPreviewSize(width, height, ts, System.Text.Encoding.UTF8.GetBytes(name),
                                                        System.Text.Encoding.UTF8.GetBytes(path));
        }

        /// <summary>
        /// For preview calls (isexport false), the native TimelineSetting is skipped when width,
        /// height, background color and image all equal the cached values. Frame rate, sample rate
        /// and channels are not compared. Export calls always reach native code.
        /// </summary>
        public static void TimelineSet(int frameRate, int frameWidth, int frameHeight,
                                       int sampleRate, int channels, int backColor, bool isexport = false, string bgimage = "")
        {
            if (!isexport)
            {
                if (frameWidth == outputSize.Width && frameHeight == outputSize.Height)
                {
                    if (backbackgroundColor == backColor && backbackgroundPicture == bgimage)
                    {
                        return;
                    }
                }
            }

            // The cache is updated before the native call, whatever that call returns.
            backbackgroundColor = backColor;
            backbackgroundPicture = bgimage;
            TimelineSetting(frameRate, frameWidth, frameHeight, sampleRate, channels, backColor, bgimage, isexport);

            // An export at the cached size clears the cached size, so the next preview is sent
            // again. For example, a 1920x1080 preview is cached, a 1920x1080 export empties the
            // cache, and the following 1920x1080 preview no longer matches. Any other call caches
            // the new size.
            if (isexport && frameWidth == outputSize.Width && frameHeight == outputSize.Height)
            {
                outputSize = new Size();
            }
            else
            {
                outputSize = new Size(frameWidth, frameHeight);
            }
        }

        /// <summary>
        /// filename goes as UTF-8 bytes, while pcmname is marshaled as an ANSI string.
        /// </summary>
        public static int MakeSplitAudio(string filename, string pcmname)
        {
            return SplitAudio(System.Text.Encoding.UTF8.GetBytes(filename), pcmname);
        }

        /// <summary>
        /// Shortens entityCover when its full path exceeds 220 characters, then asks native code
        /// for the frame at second. Unlike CaptureImage, it does not return the adjusted path.
        /// </summary>
        public static void CapturePicture(string filename, string entityCover, float second = 1.0f, int height = 0)
        {
            FileInfo fileInfo = new FileInfo(entityCover);
            var path = fileInfo.FullName;
            if (path.Length > 220)
            {
                var dir = fileInfo.DirectoryName;
                var ext = fileInfo.Extension;

                var name = Path.GetFileNameWithoutExtension(path);
                // Keeps 200 minus the directory length minus the extension length characters of
                // the name and adds ~ before the extension. For example, a 150-character directory
                // and .jpg keep 46 characters, giving a 202-character path. If the directory plus
                // extension exceed 200, the count is negative and Substring throws.
                entityCover = Path.Combine(dir, name.Substring(0, 200 - (dir?.Length ?? 0) - ext.Length) + "~" + ext);
            }
            Console.WriteLine("----CapturePicture");
            CaptureImage(System.Text.Encoding.UTF8.GetBytes(filename), second, entityCover, height);
        }

        /// <returns>最终返回的文件名</returns>
        public static string CaptureImage(string filename, float second, string entityCover, int height = 0)
        {
            FileInfo fileInfo = new FileInfo(entityCover);
            var path = fileInfo.FullName;
            if (path.Length > 220)
            {
                var dir = fileInfo.DirectoryName;
                var ext = fileInfo.Extension;

                var name = Path.GetFileNameWithoutExtension(path);
                entityCover = Path.Combine(dir, name.Substring(0, 200 - (dir?.Length ?? 0) - ext.Length) + "~" + ext);
            }
            Console.WriteLine("----CapturePicture:" + height);
            CaptureImage(System.Text.Encoding.UTF8.GetBytes(filename), second, entityCover, height);
            return entityCover;
        }

        /// <summary>
        /// 避免并发导致未知错误，所以使用 Synchronized 标记
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static string[] CaptureImages(string filename, long[] seconds, string dir)
        {
            try
            {
                // Directory creation failures are swallowed; the existence checks below then find
                // no files and request every second.
                System.IO.Directory.CreateDirectory(dir);
            }
            catch
            {
            }

            var missingSeconds = seconds.Where(i => !File.Exists(Path.Combine(dir, $"__{i}.jpg"))).ToArray();

            // The native call is skipped when every image already exists.
            if (missingSeconds.Any())
                CaptureImages(System.Text.Encoding.UTF8.GetBytes(filename), missingSeconds, missingSeconds.Length, Path.Combine(dir, "_"));

            return seconds.Select(f => Path.Combine(dir, $"__{f}.jpg")).ToArray();
        }

        /// <summary>
        /// Builds an AviSynth script that loads plugins and imports SoftWipe.avsi from the avs
        /// folder under the process working directory, then passes it to ImportSource as UTF-8.
        /// Changing the working directory changes where these files are looked up, and lines
        /// starting with # load nothing.
        /// </summary>
        public static void InitImport()
        {
            string avsimport = string.Format(@"
                    LoadPlugin(""{0}\avs\plugins\ChangeHUE.dll"")
                    LoadPlugin(""{0}\avs\plugins\AddGrainC.dll"")
                    LoadPlugin(""{0}\avs\plugins\channelmixer.dll"")
                    LoadPlugin(""{0}\avs\plugins\ColorLooks.dll"")
                    LoadPlugin(""{0}\avs\plugins\EffectsMany.dll"")
                    LoadPlugin(""{0}\avs\plugins\ImageSeq.dll"")
                    LoadPlugin(""{0}\avs\plugins\ImageSequence.dll"")
                    LoadPlugin(""{0}\avs\plugins\Mosaic.dll"")
                    LoadPlugin(""{0}\avs\plugins\Rotate.dll"")
                    LoadPlugin(""{0}\avs\plugins\StaticNoiseC.dll"")
                    #LoadPlugin(""{0}\avs\plugins\TransAll.dll"")
                    LoadPlugin(""{0}\avs\plugins\TTweak.dll"")
                    LoadPlugin(""{0}\avs\plugins\TurnsTile.dll"")
                    LoadPlugin(""{0}\avs\plugins\variableblur.dll"")
                    LoadPlugin(""{0}\avs\plugins\zoom.dll"")
                    #LoadPlugin(""{0}\avs\plugins\Transforms.dll"")
                    LoadPlugin(""{0}\avs\plugins\freeframe.dll"")
                    LoadPlugin(""{0}\avs\plugins\GraMaMa.dll"")
                    LoadPlugin(""{0}\avs\plugins\GScript.dll"")
                    LoadVirtualDubPlugin(""{0}\avs\plugins\BoxBlur.vdf"", ""BoxBlur"")                    
                    #LoadPlugin(""{0}\ffms2.dll"")
                    #Import(""{0}\avs\scripts\util.avs"")
                    Import(""{0}\avs\scripts\SoftWipe.avsi"")
                ", System.Environment.CurrentDirectory);
            ImportSource(System.Text.Encoding.UTF8.GetBytes(avsimport));
        }
    }
}
