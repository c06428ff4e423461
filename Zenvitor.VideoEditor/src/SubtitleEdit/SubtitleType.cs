/*
 * Subtitle file kinds: SRT, ASS and plain text. Srt is the default value 0.
 */
namespace Zenvitor.VideoEditor.SubtitleEdit
{
    public enum SubtitleType
    {
        Srt,
        Ass,
        Txt
    }
}
