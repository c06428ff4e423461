using Zenvitor.VideoEditor.Model.Track;

namespace Zenvitor.VideoEditor.Model.Export
{
    /// <summary>
    /// The clips to export and the folder to export them to.
    /// </summary>
    internal class ExportParam
    {
        public TrackItem[] Items { get; set; }

        public string ExportPath { get; set; }
    }
}
