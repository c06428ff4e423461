/*
 * AudioRecord sets up a sound-only recorder: its constructor fixes the record type, and
 * DoRecording refreshes the options, checks the recorder status and starts recording only if that
 * check passes. The two event-argument classes carry the recorder instance to handlers before and
 * after a run. The pre-recording arguments have a writable Cancel flag, and the post-recording
 * arguments have a read-only error flag.
 */
using System;
using System.Windows;
using Zenvitor.Utils.Record;

namespace Zenvitor.VideoEditor.Model.Record
{
    internal class AudioRecord : AbstractRecord
    {
        public AudioRecord()
        {
            // The record type is set in the constructor, so every instance is configured for sound
            // only before DoRecording is first called.
            RecOptions.RecordType = enumRecType.ONLY_SOUND;
            ResotoreInterface = true;
        }

        /// <summary>
        /// The order matters: the options are refreshed first so that the status check sees current
        /// settings. It returns false without starting when the check fails, and otherwise returns
        /// whatever StartRecording reports.
        /// </summary>
        public override bool DoRecording()
        {
            UpdateSelfRecOptions();
            if (!CheckStatusBeforeDoRecording())
                return false;

            return StartRecording();
        }
    }

    #region 事件参数

    /// <summary>
    /// 录制前事件
    /// 包含当前录制类
    /// 含有取消录制标志位
    /// 调用层可以设置标志位来取消本次录制
    /// </summary>
    internal class RecPreEventArgs : EventArgs
    {
        /// <summary>
        /// 当前录制类
        /// </summary>
        public IRecord CurRecord
        {
            get;
            private set;
        }

        /// <summary>
        /// 是否取消录制
        /// </summary>
        public bool Cancel
        {
            get; set;
        }

        public RecPreEventArgs(IRecord curRecord)
        {
            CurRecord = curRecord;
        }
    }

    /// <summary>
    /// 录制后事件
    /// </summary>
    internal class RecPostEventArgs : EventArgs
    {
        /// <summary>
        /// 当前录制类
        /// </summary>
        public IRecord CurRecord
        {
            get;
            private set;
        }

        /// <summary>
        /// 录制的过程中是否出现过错误
        /// </summary>
        public bool Errored
        {
            get;
            private set;
        }

        /// <summary>
        /// errored defaults to false, so a caller reporting a run without errors can leave it out.
        /// </summary>
        public RecPostEventArgs(IRecord curRecord, bool errored = false)
        {
            CurRecord = curRecord;
            Errored = errored;
        }
    }

    #endregion
}
