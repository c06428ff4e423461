/*
 * Declares AVMediaType, stream kinds numbered from -1, and AssContext, a struct laid out for
 * native interop that carries fixed-size path and font byte buffers followed by three float timing
 * values.
 */
using System.Runtime.InteropServices;

namespace Zenvitor.VideoEditor.Helper
{
    public enum AVMediaType
    {
        AVMEDIA_TYPE_UNKNOWN = -1,  //<<! Usually treated as AVMEDIA_TYPE_DATA
        AVMEDIA_TYPE_VIDEO,
        AVMEDIA_TYPE_AUDIO,
        AVMEDIA_TYPE_DATA,          //<<! Opaque data information usually continuous
        AVMEDIA_TYPE_SUBTITLE,
        AVMEDIA_TYPE_ATTACHMENT,    //<<! Opaque data information usually sparse
        AVMEDIA_TYPE_NB
    }

    public struct AssContext
    {
        /// <summary>
        /// Each array must be exactly 260 bytes when marshalled; TimelineBuilder.UTF8ByteValue
        /// produces buffers of that size.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
        public byte[] path;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
        public byte[] font;

        public float offset;
        public float start;
        public float end;
    }
}
