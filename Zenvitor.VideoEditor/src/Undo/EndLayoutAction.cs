/*
 * The mirror of BeginLayoutAction: executing it turns layout back on for VideoTrack and lays it
 * out, while undoing it does nothing.
 */
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Track;
using GuiLabs.Undo;

namespace Zenvitor.VideoEditor.Undo
{
    class EndLayoutAction : AbstractAction
    {
        public VideoTrack VideoTrack { get; set; }

        protected override void ExecuteCore()
        {
            VideoTrack.CanLayout = true;
            VideoTrack.Layout();
        }

        protected override void UnExecuteCore()
        {
        }
    }
}
