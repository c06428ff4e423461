/*
 * Bit flags describing which stream kinds a media item holds; the composite members OR the single
 * Video, Audio and Subtitle bits together.
 */
using System;

namespace Zenvitor.Media.MediaInfoLib
{
    /// <summary>
    /// 媒体类型位掩码,支持'|''~', '&',toString()
    /// </summary>
    [Flags]
    public enum MediaType
    {
        Non_Media = 0x0,
        Video = 1,
        Audio = 2,
        Subtitle = 4,
        VideoAudio = Video | Audio,
        VideoAudioSubtitle = Video | Audio | Subtitle,
        VideoSubtitle=Video | Subtitle,
        Image = 8,
        AVS = 17,
    }
}
