/*
 * Groups one timeline's per-track context arrays and a background color; SubVideoContext serves
 * both the sub-video and overlay tracks.
 */
namespace Zenvitor.VideoEditor.Helper
{
	public class TimeLine
	{
		public SubVideoContext[] SubVideoTrack { get; set; }
		public VideoContext[] VideoTrack { get; set; }
		public TextVideoContext[] TextVideoTrack { get; set; }
		public FilterContext[] FilterTrack { get; set; }
		public AudioContext[] AudioTrack { get; set; }
		public SubVideoContext[] OverlayTrack { get; set; }
		public AssContext[] AssTrack { get; set; }
		public uint BackColor { get; set; }
	};
}
