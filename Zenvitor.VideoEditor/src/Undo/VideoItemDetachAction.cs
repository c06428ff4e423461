/*
 * Detaches a video clip's audio as an undoable step, building a separate AudioItem from the clip
 * and placing it on AudioTrack. Execution first builds the item with undo recording switched off.
 * Then, inside a transaction, it marks the clip's audio as detached and adds the item at the
 * clip's left edge. Undo takes the item off the track and clears the detached mark.
 */
using System.Linq;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Track;
using GuiLabs.Undo;
using Newtonsoft.Json;

namespace Zenvitor.VideoEditor.Undo
{
    class VideoItemDetachAction : AbstractAction
    {
        internal MediaExtensionItem VideoItem { get; set; }

        internal AudioItem AudioItem { get; set; }

        internal AudioTrack AudioTrack { get; set; }

        protected override void ExecuteCore()
        {
            //如果提取的确实有音频
            App.ActionManager.RunWithOutUndo(() =>
            {
                if (VideoItem.HasAudio.Value)
                {
                    // A JSON round trip with TypeNameHandling.All copies the description with its
                    // concrete runtime type, so the audio item gets its own object instead of the
                    // video clip's.
                    var item = (DescriptionBase)Helper.JsonExtension.JsonFromString<object>(VideoItem.DescriptionBase.Value.JsonToString(TypeNameHandling:TypeNameHandling.All));
                    item.TrackType = TrackType.Audio;

                    AudioItem = TrackItem.CreateTrackItem(TrackType.Audio, item) as AudioItem;
                    AudioItem.AudioInfo = (AudioInfo)Helper.JsonExtension.JsonFromString<object>(VideoItem.AudioInfo.JsonToString(TypeNameHandling:TypeNameHandling.All));
                    AudioItem.IsDetached = true;
                    AudioItem.Speed.Value = VideoItem.Speed.Value;
                    AudioItem.TrackWidth.Value = VideoItem.TrackWidth.Value;
                    AudioItem.ClipTimeOffset = VideoItem.ClipTimeOffset;
                    AudioItem.IsVoiceHeighten = VideoItem.IsVoiceHeighten;
                    AudioItem.IsSelected.Value = true;
                    AudioItem.TrackLeft.Value = VideoItem.TrackLeft.Value;
                }
            });


            using (Transaction.Create(App.ActionManager, false))
            {
                //其他部份处理（视频不去掉音频 不需处理）
                VideoItem.AudioDetached.Value = true;
                //如果已经存在音频了

                if (AudioTrack != null && AudioItem != null)
                {
                    // The add is skipped while AudioItem is null, for example when the clip
                    // reported no audio on the first run.
                    AudioTrack.AddItemToTrack(AudioItem, true, VideoItem.TrackLeft.Value, withoutUndo: false);
                }
                
            }
        }

        protected override void UnExecuteCore()
        {
            //如果该audioitem存在于音轨中
            if (AudioTrack != null && AudioTrack.HasChild(AudioItem))
            {
                // The item is removed straight from Items, outside the undo manager.
                AudioTrack.Items.Remove(AudioItem);
            }

            VideoItem.AudioDetached.Value = false;
        }
    }
}
