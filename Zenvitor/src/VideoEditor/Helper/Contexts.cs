using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Zenvitor.VideoEditor.Helper
{
    /// <summary>
    /// A rectangle in the 0 to 1 range of its frame.
    /// </summary>
    public struct RECTF
    {
        public float left;
        public float top;
        public float right;
        public float bottom;
    }

    public struct ZoomContext
    {
        public RECTF rect;
        public float start;
        public float end;
    }

    public struct MotionContext
    {
        public IntPtr content;
        public float start;
        public float end;
        public string name;
    }

    public struct TransitionContext
    {
        /// <summary>
        /// Marshalled as an inline 260-byte block. An array shorter than 260 bytes fails to
        /// marshal.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
        public byte[] name;
        /// <summary>
        /// With no MarshalAs attribute this string goes over as a pointer to an ANSI string, not
        /// inline like name.
        /// </summary>
        public string method;
        public float duration;
        public float factor;
    }

    public struct ColorAdjustContext
    {
        public float hue;
        public float sat;
        public float bright;
        public float cont;
        public float highlights;
        public float shadows;
    }

    public struct ChromeKeyContext
    {
        public int color;
        public int darkColor;
        public float threshhold;
        public float blurradius;
    }

    public struct ImageEnhanceContext
    {
        public bool enable;
    }

    public struct PreviewContext
    {
        public int type;
    }

    /// <summary>
    /// A picture-in-picture, overlay or image item: VideoContext without the transition.
    /// </summary>
    public struct SubVideoContext
    {
        public MediaHeader header;
        public RotateFlipType rotateFlip;
        public RECTF crop;
        public RECTF rect;
        /// <summary>
        /// Always 16 entries inline. The array must be allocated with that length before the struct
        /// is marshalled, as must mosaic.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.Struct)]
        public ZoomContext[] zooms;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.Struct)]
        public RECTF[] mosaic;
        public MosaicContext mosaicCtx;
        public MotionContext motion;
        public ColorAdjustContext coloradjust;
        public ChromeKeyContext chromekey;
        public float offset;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
        public byte[] maskpath;
        public RECTF maskrect;
        /// <summary>
        /// Without MarshalAs, bool marshals as a 4-byte Win32 BOOL, not one byte. The same holds
        /// for vfr.
        /// </summary>
        public bool AutoLoop;
        public int splitindex;
    }

    public struct TextVideoContext
    {
        public MediaHeader header;
        public RECTF rect;
    }

    public struct AudioContext
    {
        public MediaHeader header;
        public float offset;
        public int splitindex;
    }

    /// <summary>
    /// Filled by MediaLib.AnalyzeMedia; duration is in microseconds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct MediaInfomation
    {
        public int videocount;
        public int audiocount;
        public int width;
        public int height;
        public int samplerate;
        public int nb_channels;
        public long duration;
        public long vbitrate;
        public long abitrate;
        public double framerate;
        /// <summary>
        /// Inline ANSI buffer of 260 chars. A longer string is cut to 259 characters plus the
        /// terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string acname;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string fname;
        public bool vfr;
        public int rotate;
        public int format;
    }

    /// <summary>
    /// The player's state, filled by MediaLib.GetMediaInfo and passed to RenderCallback.
    /// </summary>
    public struct MediaInfo
    {
        public double Duration;
        public double Position;
        public double FrameRate;
        public int Width;
        public int Height;
        public int Paused;
        public int Volume;
    }

    /// <summary>
    /// A delegate handed to native code must stay referenced for as long as native code may call
    /// it; once it is collected, its pointer is invalid.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int RenderCallback(IntPtr frame, MediaInfo mi);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int CSCallback(IntPtr progress);

    /// <summary>
    /// msg is marshalled from a native ANSI string for each call.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void LogCallback(string msg, int code);
}
