/*
 * Declares a class that holds no state or behavior and has only a parameterless constructor.
 */
using GuiLabs.Undo;

namespace Zenvitor.VideoEditor.Undo
{
    class TextToAudioAction
    {
        public TextToAudioAction()
        {
        }
    }
}
