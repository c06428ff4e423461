/*
 * Holds the observable state of one file conversion: progress, total, file name, failure flag and
 * reason, and whether to show a percent. Both ProgressCallback overloads turn a percentage into a
 * fraction in Progress. One reads it from a native ProgressInfo struct, the other takes an integer
 * directly.
 */
using System;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using ReactiveUI.Fody.Helpers;
using System.Runtime.InteropServices;

namespace Zenvitor.VideoEditor.Model
{
    /// <summary>
    /// FileConverter
    /// </summary>
    public class FileConverter : ReactiveObjectEx
    {
        /// <summary>
        /// Progress
        /// </summary>
        [Reactive]
        public double Progress { get; set; }

        [Reactive]
        public double Total { get; set; }

        [Reactive]
        public string FileName { get; set; }

        [Reactive]
        public bool ConvertFailed { get; set; }

        [Reactive]
        public string FiledReason { get; set; }

        [Reactive]
        public bool IsShowPersent { get; set; }

        public bool IsCancel { get; set; }

        /// <summary>
        /// setp 进度回调
        /// </summary>
        /// <param name="progressPtr"></param>
        /// <returns></returns>
        public int ProgressCallback(IntPtr progressPtr)
        {
            // The pointer must reference memory laid out as ProgressInfo; the copied struct's
            // percentage becomes Progress, and 0 is returned to the caller.
            ProgressInfo progressInfo = (ProgressInfo)Marshal.PtrToStructure(progressPtr, typeof(ProgressInfo));
            Progress = progressInfo.Progress / 100d;
            return 0;
        }

        public void ProgressCallback(Int32 progressInt)
        {
            // The 100d divisor forces floating-point division, so 37 gives 0.37 rather than 0.
            Progress = progressInt / 100d;
        }
    }
}
