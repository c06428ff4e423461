/*
 * Fills the motion catalogue with one entry per MotionEffectType value. The value's description
 * text is used both as the display name and as the thumbnail file name. The enum value itself is
 * stored as Data.
 */
using System;
using System.IO;
using System.Linq;
using Zenvitor.Media.AVS;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Model;

namespace Zenvitor.VideoEditor.Model
{
    internal class SourceMotion : SoureBase<DescriptionMotion>
    {
        public SourceMotion()
        {
            this.Items.AddRangeOnScheduler((from filter in (MotionEffectType[])Enum.GetValues(typeof(MotionEffectType))
                                            select new DescriptionMotion
                                            {
                                                // A value whose description is "X" gets the
                                                // thumbnail ...\Data\ImageMotion\X.png. The hover
                                                // image is None.png for the value 0 and noborder.png
                                                // for every other value.
                                                Thumbnail = Path.Combine(App.ResourceDir, @"Data\ImageMotion\") + filter.GetDescription() + ".png",
                                                HoverThumbnail = (int)filter == 0 ? Path.Combine(App.ResourceDir, @"Data\ImageMotion\None.png") : Path.Combine(App.ResourceDir, @"Data\ImageMotion\noborder.png"),
                                                AniationThumbnail = Path.Combine(App.ResourceDir, @"Data\ImageMotion\None.png"),
                                                Name = filter.GetDescription(),
                                                Data = filter
                                            }));
        }
    }
}
