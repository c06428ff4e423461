namespace Zenvitor.Media.FFMpeg
{
    /// <summary>
    /// Concat操作类型， 合并或拼接视频/音频
    /// </summary>
    public enum ConcatType
    {
        /// <summary>
        /// 类型未指定
        /// </summary>
        none = (-1),

        /// <summary>
        /// 音视频均合并
        /// </summary>
        VideoAndAudio = 3,
        /// <summary>
        /// 视频合并
        /// </summary>
        Video = 2,
        /// <summary>
        /// 音频合并
        /// </summary>
        Audio = 1,
    }
}
