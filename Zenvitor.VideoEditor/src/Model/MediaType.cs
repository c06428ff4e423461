/*
 * Kinds of media and media-related entries, such as DLC import and export, webcam and text.
 */
namespace Zenvitor.VideoEditor.Model
{
    public enum MediaType
    {
        None,
        Image,
        Audio,
        Video,
        All,
        DebugSvgImage,
        Ass,
        ImportDlc,
        ExportDlc,
        DownloadDlc,
        WebCamera,
        Text,
        /// <summary>
        /// Unknown reuses value 0, so Unknown and None compare equal and can't both be case labels
        /// in one switch.
        /// </summary>
        Unknown = None
    }
}
