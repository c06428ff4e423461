/*
 * Lists what happens after an export finishes: play a sound, shut the computer down, or do
 * nothing.
 */
using Zenvitor.Media.AVS;
using IniParser;
using IniParser.Parser;
using IniParser.Model;
using Splat;
using System.Windows;
using System.Windows.Controls;
using Zenvitor.VideoEditor.Helper;

namespace Zenvitor.VideoEditor.Model
{
    #region related to export

    /// <summary>
    /// SoundReminder is 0, so a default-initialized FinishAction plays the sound.
    /// </summary>
    internal enum FinishAction
    {
        /// <summary>
        /// 播放声音提醒.
        /// </summary>
        SoundReminder,

        /// <summary>
        /// 关机.
        /// </summary>
        ShutdownComputer,

        /// <summary>
        /// 闲置.
        /// </summary>
        DoDothing
    }
    #endregion related to export
}
