/*
 * Declares the native entry points of WXMedia.dll, plus the ConvertState enum. One group works
 * through an ffmpeg parameter handle: WXFfmpegParamCreate makes it, the WXFfmpegParam setters
 * configure it, and the convert and cut calls use it. The same handle is polled with
 * WXFfmpegGetCurrTime, WXFfmpegGetTotalTime and WXFfmpegGetState, then released by
 * WXFfmpegParamDestroy. A second group uses a handle from WXMediaConvertCreate for size estimates
 * and processing, released by WXMediaConvertDestroy. The WXMediaFileEdit functions take no handle.
 * Their rate, break and speed companions are global calls.
 */
using System;
using System.Runtime.InteropServices;

namespace Zenvitor.VideoEditor.Model.WXFFMPEG
{
    internal static class WXConvertLib
    {
        /// <summary>
        /// Every declaration here uses Cdecl. The calling convention must match the native export,
        /// or the stack is left unbalanced after the call.
        /// </summary>
        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void WXDeviceDeinit();

        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void AudioDeviceClose(int bSystem);

        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void WXSetListenWaveLength(int n);

        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WXGetSystemData(IntPtr pData);

        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WXGetMicData(IntPtr pData);

        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr WXFfmpegParamCreate();
        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void WXFfmpegParamDestroy(IntPtr ptr);


        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void WXFfmpegParamSetConvertTime(IntPtr ptr, long ptsStart, long ptsDuration);

        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void WXFfmpegParamAddWMImage(IntPtr ptr, string wszImage, int x, int y, int w, int h);

        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void WXFfmpegParamSetVideoBitrate(IntPtr ptr, string bitrateStr);

        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern long WXFfmpegGetCurrTime(IntPtr ptr);

        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern long WXFfmpegGetTotalTime(IntPtr ptr);

        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WXFfmpegGetState(IntPtr ptr);

        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void WXFfmpegParamSetVideoCodecStr(IntPtr ptr, string codec);

        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void WXFfmpegParamSetAudioCodecStr(IntPtr ptr, string codec);

        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int WXFfmpegConvertVideo(IntPtr ptr,
            string strInput, string strOutput,
            int async);

        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int WXFfmpegCutFile(IntPtr ptr, string strInput, string strOutput, long ptsStart,
                     long ptsDuration, int Fast,
                     int async);

        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int WXFfmpegConvertAudio(IntPtr ptr, string strInput, string strOutput,
                      int async);

        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void WXFfmpegInterrupt(IntPtr ptr);

        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int WXFfmpegConvertVideoFast(
            string strInput, string strOutput);

        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int WXMediaFileAddImage([MarshalAs(UnmanagedType.LPWStr)]string strInput, [MarshalAs(UnmanagedType.LPWStr)]string strOutput, [MarshalAs(UnmanagedType.LPWStr)]string strHead,
                        int time1, [MarshalAs(UnmanagedType.LPWStr)]string strTrail, int time2);

        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int WXMediaFileEdit([MarshalAs(UnmanagedType.LPWStr)]string strInput, [MarshalAs(UnmanagedType.LPWStr)]string strOutput,
                     long ptsStart, long ptsStop,
                     [MarshalAs(UnmanagedType.LPWStr)]string strHead, long ptsHead, [MarshalAs(UnmanagedType.LPWStr)]string strTrail, long ptsTaril, [MarshalAs(UnmanagedType.LPWStr)]string strWaterMark);

        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WXMediaFileEditGetRate();

        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void WXMediaFileEditBreak();

        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int WXMediaFileEdit2([MarshalAs(UnmanagedType.LPWStr)]string strInput, [MarshalAs(UnmanagedType.LPWStr)]string strOutput,
                     long ptsStart, long ptsStop);

        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void WXMediaSetTemp(int bTs);
        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void WXSetSystemSoundType(int i);

        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void WXSetMicSoundType(int i);

        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern IntPtr WXMediaConvertCreate([MarshalAs(UnmanagedType.LPWStr)]string wszFileName);

        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int64 WXMediaConvertGetTargetSize(IntPtr ptr, int mode, int fps);

        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int WXMediaConvertProcess(IntPtr ptr, [MarshalAs(UnmanagedType.LPWStr)]string wszOutFileName, int mode, int fps);


        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int64 WXMediaConvertGetTargetSize2(IntPtr ptr, int oldMode, int fps, int oldBitrate, int newMode);

        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern int WXMediaConvertProcess2(IntPtr ptr, [MarshalAs(UnmanagedType.LPWStr)]string wszOutFileName, int oldMode, int fps, int oldBitrate, int newMode);

        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void WXMediaConvertProcessBreak(IntPtr ptr);

        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WXMediaConvertGetProcess(IntPtr ptr);

        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void WXMediaConvertDestroy(IntPtr ptr);

        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void WXMediaFileEditSetSpeed(int speed);

        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void WXFfmpegParamSetSpeed(IntPtr ptr, int speed);

        [DllImport("WXMedia.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void WXWasapiInit();
    }

    #region 转换状态


    /// <summary>
    /// 转换状态
    /// </summary>
    internal enum ConvertState
    {
        /// <summary>
        /// 初始状态
        /// </summary>
        None = 0,

        /// <summary>
        /// 停止
        /// </summary>
        Stopped = 1,

        /// <summary>
        /// 正在转换
        /// </summary>
        Coverting = 2,

        /// <summary>
        /// 转换完成
        /// </summary>
        Completed = 3,

        /// <summary>
        /// 出错
        /// </summary>
        Errored = 4,

        /// <summary>
        /// 已取消
        /// </summary>
        Canceled = 5,
    }

    #endregion
}
