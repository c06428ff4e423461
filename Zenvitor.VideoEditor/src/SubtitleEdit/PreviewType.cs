/*
 * Preview modes of the subtitle editor, with None as the default value 0.
 */
namespace Zenvitor.VideoEditor.SubtitleEdit
{
    public enum PreviewType
    {
        None,
        Single,
        Full,
        Preview
    }
}
