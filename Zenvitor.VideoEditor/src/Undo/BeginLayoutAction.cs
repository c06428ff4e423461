/*
 * An undo step whose execution does nothing and whose undo turns layout back on for VideoTrack and
 * lays the track out again.
 */
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Track;
using GuiLabs.Undo;

namespace Zenvitor.VideoEditor.Undo
{
    class BeginLayoutAction : AbstractAction
    {
        public VideoTrack VideoTrack { get; set; }

        protected override void ExecuteCore()
        {
        }

        protected override void UnExecuteCore()
        {
            VideoTrack.CanLayout = true;
            VideoTrack.Layout();
        }
    }
}
