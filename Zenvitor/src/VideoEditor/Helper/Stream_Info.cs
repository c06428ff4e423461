/*
 * Receives one stream's description from native code: codec type, sample rate, bit rate, frame
 * rate, size and 256-character text fields.
 */
using System.Runtime.InteropServices;
using System;

namespace Zenvitor.VideoEditor.Helper
{
    [Serializable]
    public struct Stream_Info
    {
        public int index;//stream index
        public AVMediaType codec_type;
        public int SampleRate;//audio sample rate
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string channel_layout;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string language;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public byte[] title;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string codec_name;
        public long BitRate;
        public double FrameRate;
        public int width;
        public int height;
        /// <summary>
        /// title arrives as raw bytes and is decoded here as UTF-8 with trailing zeros trimmed; a
        /// null title makes GetString throw.
        /// </summary>
        public string TitleStr
        {
            get { return System.Text.Encoding.UTF8.GetString(title).TrimEnd('\0'); }
        }
    }
}
