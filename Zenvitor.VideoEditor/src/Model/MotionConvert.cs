/*
 * Builds fragment shader source for motion effects. A motion enum value is mapped to a file name
 * under Data\Motion\<shader>. That file and common.frag from the same folder are read as UTF-8,
 * and the common text is returned followed by the motion text. VideoImageMotion handles image and
 * video motions; TextMotion handles text watermark motions. In both methods None and any unmapped
 * value resolve to "none.frag", so each shader folder needs that file. File.ReadAllText throws if
 * either file is missing, and nothing here catches it.
 */
using System.IO;
using System.Text;
using Zenvitor.Media.AVS;

namespace Zenvitor.VideoEditor.Model
{
    /// <summary>
    /// 动效转换
    /// </summary>
    internal static class MotionConvert
    {
        /// <summary>
        /// Shared prefix file read before every motion file.
        /// </summary>
        static string common = "common.frag";
        /// <summary>
        /// Computed once at type initialization, so a later change to App.ResourceDir does not
        /// affect it.
        /// </summary>
        private static string BasePath = App.ResourceDir + @"\Data\Motion";
        /// <summary>
        /// 视频图片特效
        /// </summary>
        /// <param name="entityMotion"></param>
        /// <returns></returns>
        public static string VideoImageMotion(MotionEffectType entityMotion,string shader)
        {
            // Example: shader "basic" gives BasePath\basic\common.frag.
            var fileCommon = BasePath + "\\" + shader + "\\" + common;

            // Default used for None and for any value without a case.
            var motionType = "none";
            switch (entityMotion)
            {
                case MotionEffectType.MoveDown:
                    motionType = "move down";
                    break;
                case MotionEffectType.MoveLeft:
                    motionType = "move left";
                    break;
                case MotionEffectType.MoveLeftDown:
                    // Diagonal moves are named by their start corner: moving left and down starts
                    // from the right top.
                    motionType = "move from right top";
                    break;
                case MotionEffectType.MoveLeftUp:
                    motionType = "move from right bottom";
                    break;
                case MotionEffectType.MoveRight:
                    motionType = "move right";
                    break;
                case MotionEffectType.MoveRightDown:
                    motionType = "move from left top";
                    break;
                case MotionEffectType.MoveRightUp:
                    motionType = "move from left bottom";
                    break;
                case MotionEffectType.MoveUp:
                    motionType = "move up";
                    break;
                case MotionEffectType.RotateClock45:
                    motionType = "rotate clock";
                    break;
                case MotionEffectType.RotateCounterClock45:
                    motionType = "rotate counter clock";
                    break;
                case MotionEffectType.ZoomIn:
                    motionType = "zoom in";
                    break;
                case MotionEffectType.ZoomOut:
                    motionType = "zoom out";
                    break;
                case MotionEffectType.None:
                    break;
                default:
                    motionType = "none";
                    break;
            }

            // File names contain spaces. With shader "basic" and ZoomIn this is
            // BasePath\basic\zoom in.frag.
            var fileMotion = BasePath + "\\" + shader + "\\" + motionType + ".frag";
            var textCommon = File.ReadAllText(fileCommon, Encoding.UTF8);
            var textMotion = File.ReadAllText(fileMotion, Encoding.UTF8);
            // Plain concatenation with no separator, so common.frag must end where the motion text
            // can follow directly.
            return textCommon + textMotion;
        }

        /// <summary>
        /// 标题特效
        /// </summary>
        /// <param name="textMotion"></param>
        /// <returns></returns>
        public static string TextMotion(TextWarterMarkMoTionType textMotion, string shader)
        {
            // Same common prefix as VideoImageMotion, so both methods share one common.frag per
            // shader folder.
            var fileCommon = BasePath + "\\" + shader + "\\" + common;

            var motionType = "none";
            switch (textMotion)
            {
                case TextWarterMarkMoTionType.MoveDown:
                    motionType = "move down";
                    break;
                case TextWarterMarkMoTionType.MoveLeft:
                    motionType = "move left";
                    break;
                case TextWarterMarkMoTionType.MoveRight:
                    motionType = "move right";
                    break;
                case TextWarterMarkMoTionType.MoveUp:
                    motionType = "move up";
                    break;
                case TextWarterMarkMoTionType.ZoomIn:
                    motionType = "zoom in";
                    break;
                case TextWarterMarkMoTionType.ZoomOut:
                    motionType = "zoom out";
                    break;
                case TextWarterMarkMoTionType.LeftPartToWhole:
                    motionType = "part left to whole";
                    break;
                case TextWarterMarkMoTionType.DownPartToWhole:
                    motionType = "part down to whole";
                    break;
                case TextWarterMarkMoTionType.RightPartToWhole:
                    motionType = "part right to whole";
                    break;
                case TextWarterMarkMoTionType.UpPartToWhole:
                    motionType = "part up to whole";
                    break;
                case TextWarterMarkMoTionType.DownRoll:
                    motionType = "roll down";
                    break;
                case TextWarterMarkMoTionType.LeftRoll:
                    motionType = "roll left";
                    break;
                case TextWarterMarkMoTionType.RightRoll:
                    motionType = "roll right";
                    break;
                case TextWarterMarkMoTionType.UpRoll:
                    motionType = "roll up";
                    break;
                case TextWarterMarkMoTionType.RotateClock360:
                    motionType = "rotate clock 360";
                    break;
                case TextWarterMarkMoTionType.RotateCounterClock360:
                    motionType = "rotate counter clock 360";
                    break;
                case TextWarterMarkMoTionType.FadeIO:
                    // FadeIO maps to the "fade in" file name.
                    motionType = "fade in";
                    break;
                case TextWarterMarkMoTionType.None:
                    break;
                default:
                    motionType = "none";
                    break;
            }
            // Example: DownRoll with shader "basic" reads BasePath\basic\roll down.frag.
            var fileMotion = BasePath + "\\" + shader + "\\" + motionType + ".frag";
            var textCommon = File.ReadAllText(fileCommon, Encoding.UTF8);
            var textMotionContent = File.ReadAllText(fileMotion, Encoding.UTF8);
            // The common text always comes first, so definitions in common.frag are visible to the
            // motion text.
            return textCommon + textMotionContent;
        }
    }
}
