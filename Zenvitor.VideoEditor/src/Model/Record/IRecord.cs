/*
 * Declares IRecord, the contract for a recorder. It groups capability flags, Option settings,
 * toolbar and gripper control, output format and screen device, and a trial flag and screenshot
 * callback. RecordCreateType names what is being recorded.
 */
using System;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using static Zenvitor.Utils.Record.Rec;
using Reactive.Bindings;

namespace Zenvitor.VideoEditor.Model.Record
{
    internal interface IRecord
    {
        Option RecOptions { get; }
        bool SupportEdit { get; }
        bool SupportScreenshot { get; }
        bool SupportZoom { get; }
        bool SupportSpotLight { get; }

        bool HasMovingGripper { get; }

        bool IntersectInterface { get; }

        bool NeedShowHotkeyReminder { get; }

        /// <summary>
        /// Starts the recording. What the bool result reports depends on the implementer.
        /// </summary>
        bool DoRecording();

        void ShowToolbar(bool show);

        void HideMovingGripper();

        bool RunInBackground { get; set; }

        /// <summary>
        ///     录制类型
        /// </summary>
        RecordCreateType CreateType { get; set; }

        bool ResotoreInterface { get; set; }


        string FileFormat { get; set; }

        string ScreenDevice { get; set; }

        object Tag { get; set; }

        // 标识试用版限制
        bool IsTrialLimited { get; set; }

        // 截图回调
        Action NotifyScreenshotSuccessHandler { get; set; }

        /// <summary>
        /// Takes integer x and y coordinates for the new region location.
        /// </summary>
        void MoveRecRegionToLocation(int x, int y);
    }

    #region 录制类型枚举

    internal enum RecordCreateType
    {
        /// <summary>
        /// Unknown is value 0, the default of any RecordCreateType field that has not been set.
        /// </summary>
        Unknown,
        // 视频录制
        Video,
        // 音频录制
        Audio,
        //录制摄像头
        Camera,
        Task,
        // 跟随鼠标录制
        Follow
    }

    #endregion
}
