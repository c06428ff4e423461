namespace Zenvitor.VideoEditor.Model.WebServiceModel
{
    /// <summary>
    /// One recognised sentence; times are milliseconds from the start of the audio.
    /// </summary>
    public class SentenfceInfo
    {
        public string Text { get; set; }

        public long BeginTime { get; set; }

        public long EndTime { get; set; }
    }
}
