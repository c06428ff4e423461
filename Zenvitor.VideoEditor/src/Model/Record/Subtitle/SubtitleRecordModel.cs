namespace Zenvitor.VideoEditor.Model.Record.Subtitle
{
    /// <summary>
    /// A recording of online subtitles to load into the player.
    /// </summary>
    internal class SubtitleRecordModel
    {
    }
}
