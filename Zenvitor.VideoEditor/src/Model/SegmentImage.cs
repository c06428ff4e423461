/*
 * Positions and sizes an image overlay segment, either from its raw Data string or from a saved
 * model. The parameterless InitSegmentData resolves Data to a file path. A .xaml file is parsed as
 * a vector element for its size and centred on Left/Top. Any other file is read as a bitmap whose
 * pixel size fills in a zero InitWidth/InitHeight, and whose alignment strings shift Left/Top so
 * the given point becomes the chosen edge or centre. The resolved path is then kept in Source and
 * Data is cleared, while the model-based overload copies Source, IsSVG and Motion instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.Media.AVS;
using log4net;
using Newtonsoft.Json;
using Zenvitor.VideoEditor.Helper;

namespace Zenvitor.VideoEditor.Model
{
    /// <summary>
    /// The class of image medium.
    /// </summary>
    internal class SegmentImage : SegmentBase
    {
        private static readonly ILog AnotarLogger = LogManager.GetLogger(typeof(SegmentImage));

        /// <summary>
        /// Works only while Data still holds the raw reference; the method ends by setting Data to
        /// null, so a second call returns at once and leaves the placement as it is.
        /// </summary>
        protected override void InitSegmentData()
        {
            if (Data == null)
            {
                return;
            }
            if (Data.EndsWith(".xaml"))
            {
                // Turns the absolute URI into a backslash path under App.ResourceDir and
                // overwrites Data with it; the path keeps its .xaml ending, which the Source line
                // below relies on.
                Data = App.ResourceDir + new Uri(Data, UriKind.Absolute).LocalPath.Replace("/", "\\");
                // The root of the XAML must be a FrameworkElement or the cast throws; an element
                // without an explicit Width or Height yields NaN, as FrameworkElement defaults to
                // that.
                var element = (FrameworkElement)XamlReader.Parse(File.ReadAllText(Data));
                Width.Value = element.Width;
                Height.Value = element.Height;
                // Left/Top arrive as the centre point: Left 400 with Width 100 becomes 350, so the
                // element is centred on the original point.
                Left.Value = Left.Value - Width.Value / 2;
                Top.Value = Top.Value - Height.Value / 2;
                IsSVG = true;
            }
            else
            {
                // Without ZipName, the pack site-of-origin prefix is stripped and the rest is
                // appended to App.ResourceDir; with ZipName, the file is looked for under
                // DescriptionText.Folder/ZipName.
                string path = string.IsNullOrWhiteSpace(ZipName) ? App.ResourceDir + Data.Replace("pack://siteoforigin:,,,", "").Replace("/", "\\") : Path.Combine(DescriptionText.Folder, ZipName, Data);
                // The frame is used only to read PixelWidth and PixelHeight.
                var bitmapFrame = BitmapFrame.Create(new Uri(path, UriKind.Absolute), BitmapCreateOptions.None, BitmapCacheOption.None);
                AnotarLogger.Debug("Text image absolute path = " + path);
                // A zero InitWidth means no stored size, so the bitmap's pixel width is used; any
                // non-zero value wins over the image size, and the same holds for the height
                // below.
                if (InitWidth == 0)
                {
                    Width.Value = bitmapFrame.PixelWidth;
                }
                else
                {
                    Width.Value = InitWidth;
                }

                if (InitHeight == 0)
                {
                    Height.Value = bitmapFrame.PixelHeight;
                }
                else
                {
                    Height.Value = InitHeight;
                }

                // Turns Left from an anchor point into the left edge: Right subtracts the full
                // width, Left keeps it, and Center or any other value, null included, subtracts
                // half; anchor 500 with width 200 gives 300 for Right and 400 for Center.
                switch (ControlHorizontalAlignment)
                {
                    case "Right":
                        Left.Value = Left.Value - Width.Value;
                        break;
                    case "Center":
                        Left.Value = Left.Value - Width.Value / 2;
                        break;
                    case "Left":
                        break;
                    default:
                        {
                            Left.Value = Left.Value - Width.Value / 2;
                            break;
                        }
                }

                // Same rule vertically: Bottom subtracts the full height, Top keeps the value, and
                // everything else centres.
                switch (ControlVerticalAlignment)
                {
                    case "Top":
                        break;
                    case "Bottom":
                        Top.Value = Top.Value - Height.Value;
                        break;
                    case "Center":
                        Top.Value = Top.Value - Height.Value / 2;
                        break;
                    default:
                        {
                            Top.Value = Top.Value - Height.Value / 2;
                            break;
                        }
                }
            }

            // Stores the final size so the non-zero checks above keep it instead of the bitmap's
            // own size.
            InitWidth = Width.Value;
            InitHeight = Height.Value;
            // Builds the path with the same rule as the bitmap path above.
            // A vector overlay's Data already holds the resolved path.
            Source = Data.EndsWith(".xaml") ? Data : string.IsNullOrWhiteSpace(ZipName) ? App.ResourceDir + Data.Replace("pack://siteoforigin:,,,", "").Replace("/", "\\") : Path.Combine(DescriptionText.Folder, ZipName, Data);

            // A null Data marks the segment as initialised; the check at the top of the method
            // depends on it.
            Data = null;
        }

        /// <summary>
        /// The base call fills the shared fields first; the model is then cast to
        /// SegmentImageModel, so passing any other model type throws.
        /// </summary>
        protected override void InitSegmentData(SegmentBaseModel segmentImageData)
        {
            base.InitSegmentData(segmentImageData);

            var data = (SegmentImageModel)segmentImageData;
            Source = data.Source;
            IsSVG = data.IsSVG;
            // A null or unparsable Motion string leaves type at default(TextWarterMarkMoTionType).
            Enum.TryParse(data.Motion, out TextWarterMarkMoTionType type);
            Motion = type;
            Data = null;
        }

        public SegmentImage(SegmentBaseModel segmentImageModel)
        {
            // The saved values are copied in before Init runs.
            InitSegmentData(segmentImageModel);
            Init();
        }
        public SegmentImage()
        {

        }

        /// <summary>
        /// 文字图片动画列表。
        /// </summary>
        /// <value>The motions.</value>
        [JsonIgnore]
        public static List<DescriptionMotion> Motions { get; } = Enum.GetValues(typeof(TextWarterMarkMoTionType))
                .Cast<TextWarterMarkMoTionType>()
                .Select(filter => new DescriptionMotion(){
                    Thumbnail = Path.Combine(App.ResourceDir, @"Data\Text\SVGMotion\") + filter.GetDescription() + ".png",
                    HoverThumbnail = GetHoverThumb(filter),
                    AniationThumbnail = Path.Combine(App.ResourceDir, @"Data\Text\SVGMotion\default.png"), Name = filter.GetDescription(), Data = filter
                }).ToList();

        /// <summary>
        /// Gets or sets a value indicating whether this instance is svg.
        /// </summary>
        /// <value><c>true</c> if this instance is svg; otherwise, <c>false</c>.</value>
        public bool IsSVG { get; set; }

        /// <summary>
        /// Reads always return the origin point. A set moves Left/Top by the value only while the
        /// stored offset is still the origin, so the first non-zero offset is applied once and
        /// later sets are ignored.
        /// </summary>
        public override Point Offset
        {
            get
            {
                return new Point();
            }
            set
            {
                if (offset == new Point())
                {
                    offset = value;
                    Left.Value += offset.X;
                    Top.Value += offset.Y;
                }
            }
        }

        public override TextWarterMarkMoTionType Motion
        {
            get
            {
                // Maps the selected DescriptionMotion back to its enum value by unboxing Data, and
                // gives None when the property or its selection is null.
                return MotionProperty?.Value != null ? (TextWarterMarkMoTionType)MotionProperty?.Value?.Data : TextWarterMarkMoTionType.None;
            }
            set
            {
                // Picks the matching entry from the static Motions list; a value with no entry
                // stores null, which the getter reads back as None.
                MotionProperty.Value = Motions.FirstOrDefault(motion => motion.Data.Equals(value));
            }
        }

        public string Source { get; set; }

        /// <summary>
        /// Six motion types share the default hover image, and every other type uses noborder.png.
        /// </summary>
        public static string GetHoverThumb(TextWarterMarkMoTionType type)
        {
            switch (type)
            {
                case TextWarterMarkMoTionType.None:
                case TextWarterMarkMoTionType.Fade:
                case TextWarterMarkMoTionType.LeftToRight:
                case TextWarterMarkMoTionType.RightToLeft:
                case TextWarterMarkMoTionType.Bounce:
                case TextWarterMarkMoTionType.RollOut:
                    return Path.Combine(App.ResourceDir, @"Data\Text\SVGMotion\hover\default.png");
                default:
                    return Path.Combine(App.ResourceDir, @"Data\Text\SVGMotion\hover\noborder.png");
            }
        }

        /// <summary>
        /// Widens the overlay to the measured text width and shifts Left so the aligned edge stays
        /// in place: going from 100 to 160 wide moves Left by 30 when centred and by 60 when
        /// right-aligned. Widths of zero or less are ignored, and Height never changes.
        /// </summary>
        public void AdjustLocation(System.Windows.Size textSize)
        {
            if (textSize.Width <= 0)
            {
                return;
            }

            var originWidth = Width.Value;
            Width.Value = textSize.Width;

            switch (ControlHorizontalAlignment)
            {
                case "Right":
                    {
                        Left.Value -= textSize.Width - originWidth;
                        break;
                    }
                case "Center":
                    {
                        Left.Value -= (textSize.Width - originWidth) / 2;
                        break;
                    }
                case "Left":
                    {
                        break;
                    }
                default:
                    {
                        Left.Value -= (textSize.Width - originWidth) / 2;
                        break;
                    }
            }
        }
    }
}
