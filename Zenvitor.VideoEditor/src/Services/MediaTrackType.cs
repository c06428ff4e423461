namespace Zenvitor.VideoEditor.Services
{
    /// <summary>
    /// Player ids in PlayerService.Servers: the main player (id 1) carries the timeline's audio.
    /// </summary>
    internal static class MediaTrackType
    {
        public const int Audio = 1;
    }
}
