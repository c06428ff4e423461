/*
 * Output format categories. None is last, at value 4, so the default value 0 is Video.
 */
namespace Zenvitor.VideoEditor.Profiles
{
    /// <summary>
    /// 输出格式类型，可视频、音频、设备.
    /// </summary>
    public enum FormatType
    {
        Video,
        Audio,
        Platform,
        Subtitle,
        None
    }
}
