using System.Collections.Generic;
using Zenvitor.VideoEditor.Model.Record;
using Zenvitor.VideoEditor.Model.Record.Subtitle;
using Zenvitor.VideoEditor.Model.Track;

namespace Zenvitor.VideoEditor.Infrastructure.Media
{
    /// <summary>
    /// What the player is asked to load; the value travels as an int (InitSourceParam.SourceType).
    /// </summary>
    internal enum SourceType
    {
        Other,
        ImportVideoOrAudioFile,
        LayoutControl,
        LayoutMedia,
        TransitionMedia,
        RecordMediaFile,
        RecordOnlineSubtitle,
        ExportMediaFile
    }

    internal enum RenderMode
    {
        Source,
        Target
    }

    internal class SourceParamBase
    {
        public object Source { get; set; }
    }

    internal class ImportSourceParam : SourceParamBase
    {
        public string[] FilePath { get; set; }
    }

    internal class RecordSourceParam
    {
        public RecordModel Model { get; set; }

        public bool IgnoreVideo { get; set; }
    }

    internal class SubtitleRecordParam
    {
        public SubtitleRecordModel Model { get; set; }
    }

    /// <summary>
    /// A player request that carries the video source it loads.
    /// </summary>
    internal class VideoSourceParam : InitSourceParam
    {
        public VideoSourceParam(string source, double position, bool playing = false)
            : base(source, position, playing)
        {
        }

        public SourceModel Model { get; set; }
    }

    /// <summary>
    /// What the output player shows: the source model, or in Target mode the rendered output.
    /// </summary>
    internal class OutputInfo
    {
        public RenderMode RendarMode { get; set; }

        public SourceModel InputModel { get; set; }

        public SourceModel Source { get; set; }
    }

    internal class ImageTransition
    {
        public string Name { get; set; }
    }

    internal class SourceModel
    {
        public SourceModel(SourceType type)
        {
            Type = type;
        }

        public SourceType Type { get; }

        public object ResourceModel { get; set; }

        public int Index { get; set; }

        public object Thumbnail { get; set; }
    }

    /// <summary>
    /// The media the effect preview shows.
    /// </summary>
    internal static class EffectPlayer
    {
        public static object SourceMedia { get; private set; }

        public static void CallSetSourceMedia(object source)
        {
            SourceMedia = source;
        }
    }

    /// <summary>
    /// Audio clips played beside the main player.
    /// </summary>
    internal class GlobalPlayer
    {
        public static GlobalPlayer Instance { get; } = new GlobalPlayer();

        public List<AudioItem> AudioItems { get; } = new List<AudioItem>();
    }
}
