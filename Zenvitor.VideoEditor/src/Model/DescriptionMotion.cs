/*
 * Describes a motion effect whose animation is a Storyboard taken from application resources under
 * the key Data.ToString().
 */
using System.Windows;
using System.Windows.Media.Animation;
using Newtonsoft.Json;

namespace Zenvitor.VideoEditor.Model
{
    /// <summary>
    /// 动效描述
    /// </summary>
    internal class DescriptionMotion : DescriptionBase
    {
        [JsonIgnore]
        public Storyboard Storyboard
        {
            get
            {
                // A missing or non-Storyboard resource yields a new empty Storyboard on every
                // read; nothing is cached.
                if (Application.Current.Resources[Data.ToString()] is Storyboard sb) return sb;
                return new Storyboard();
            }
        }

        /// <summary>
        /// 悬停封面.
        /// </summary>
        public virtual object HoverThumbnail { get; set; }

        /// <summary>
        /// 动效展示动画.
        /// </summary>
        public virtual object AniationThumbnail { get; set; }
    }
}
