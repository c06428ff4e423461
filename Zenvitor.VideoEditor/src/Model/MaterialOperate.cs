/*
 * Actions that can be applied to a chosen material: none, add to track, preview, or preview and
 * play.
 */
namespace Zenvitor.VideoEditor.Model
{
    public enum MaterialOperate
    {
        None,
        AddToTrack,
        Preview,
        PreviewAndPlay
    }
}
