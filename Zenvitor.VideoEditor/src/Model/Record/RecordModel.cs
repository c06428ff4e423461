namespace Zenvitor.VideoEditor.Model.Record
{
    /// <summary>
    /// A finished recording to load into the player.
    /// </summary>
    internal class RecordModel
    {
        public bool IgnoreVideo { get; set; }
    }
}
