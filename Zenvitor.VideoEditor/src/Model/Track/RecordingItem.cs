/*
 * Audio item type used for recordings; the parameterless constructor delegates to the constructor
 * that takes a description file.
 */
using Zenvitor.VideoEditor.Infrastructure;

namespace Zenvitor.VideoEditor.Model.Track
{
    internal class RecordingItem : AudioItem
    {
        public RecordingItem() : this(null)
        {
        }
        protected internal RecordingItem([NotNull] DescriptionFileBase descriptionFile) : base(descriptionFile)
        { 
        }
    }
}
