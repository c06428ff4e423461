/*
 * Subtitle editor states. Normal is an alias of None at 0, so the two names are interchangeable.
 */
namespace Zenvitor.VideoEditor.SubtitleEdit
{
    public enum SubtitleState
    {
        None,
        Normal = None,
        Add,
        Add2,
        AddSubtitle,
        TextMove,
        TextAdd,
        ToText,
        OpenProject,
        Switch,
        VideoTrackMove
    }
}
