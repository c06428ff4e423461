namespace Zenvitor.VideoEditor.Helper
{
    /// <summary>
    /// What a player opens: the file, whether it has video, paused or not, and the start position
    /// in microseconds.
    /// </summary>
    public class PlayContext
    {
        public PlayContext(string filename, int videocount, bool? useOutSizeAndParams, bool pause, long initPos, double offsetBottomSlider)
        {
            this.filename = filename;
            this.videocount = videocount;
            this.useOutSizeAndParams = useOutSizeAndParams;
            this.pause = pause;
            this.initPos = initPos;
            this.offsetBottomSlider = offsetBottomSlider;
        }

        public string filename { get; }
        public int videocount { get; }
        public bool? useOutSizeAndParams { get; }
        public bool pause { get; }
        public long initPos { get; }
        public double offsetBottomSlider { get; }
    }
}
