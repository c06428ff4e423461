/*
 * Carries a progress value and a remaining time as two integers.
 */
using System;

namespace Zenvitor.VideoEditor.Helper
{
    public struct ProgressInfo
    {
        public int RemainingTime { get; set; }
        public int Progress { get; set; }
    }
}
