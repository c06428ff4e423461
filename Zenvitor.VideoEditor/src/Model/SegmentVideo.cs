using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using log4net;
using Newtonsoft.Json;
using ReactiveUI.Fody.Helpers;

namespace Zenvitor.VideoEditor.Model
{
    class SegmentVideo : SegmentBase
    {
        /// <summary>
        /// Same centering as in SegmentColorVideo: Data becomes an absolute image path, the pixel
        /// size sets Width/Height and the initial size, and Data is cleared afterward.
        /// </summary>
        protected override void InitSegmentData()
        {
            if (Data == null)
            {
                return;
            }

            string path;
            if (string.IsNullOrWhiteSpace(ZipName))
            {
                path = App.ResourceDir + Data.Replace("pack://siteoforigin:,,,", "").Replace("/", "\\");
            }
            else
            {
                path = Path.Combine(DescriptionText.Folder, ZipName, Data);
            }
            var bitmapFrame = BitmapFrame.Create(new Uri(path, UriKind.Absolute), BitmapCreateOptions.None, BitmapCacheOption.None);
            string s = "Text video absolute path = " + path;
            AnotarLogger.Debug(s);
            Left.Value = Left.Value - (bitmapFrame.PixelWidth / 2);
            Top.Value = Top.Value - bitmapFrame.PixelHeight / 2;

            Width.Value = bitmapFrame.PixelWidth;
            Height.Value = bitmapFrame.PixelHeight;

            InitWidth = bitmapFrame.PixelWidth;
            InitHeight = bitmapFrame.PixelHeight;

            Source = path;
            Angle = null;
            Data = null;
        }

        /// <summary>
        /// Copies the file and color fields from the model and clears Data, so the parameterless
        /// InitSegmentData returns early if called later.
        /// </summary>
        protected override void InitSegmentData(SegmentBaseModel segmentBaseData)
        {
            base.InitSegmentData(segmentBaseData);
            var model = (SegmentVideoModel)segmentBaseData;
            Source = model.Source;
            Video = model.Video;
            FillColor = model.FillColor;
            Data = null;
        }

        private static ILog AnotarLogger = LogManager.GetLogger("Zenvitor.VideoEditor.Model.SegmentVideo");
        public SegmentVideo()
        {
        }
        public SegmentVideo(SegmentBaseModel segmentVideoModel)
        {
            InitSegmentData(segmentVideoModel);
            Init();
        }

        /// <summary>
        /// The getter always reports a zero point. The setter acts only while offset is still the
        /// zero point, shifting Left/Top once. Example: setting (10, 5) first moves Left by 10 and
        /// Top by 5, and later non-zero sets are ignored.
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
        [Reactive]
        public string Source { get; set; }

        public string Video { get; set; }

        /// <summary>
        /// Read by SegmentColorVideo.Init through ColorTranslator.FromHtml, so it is expected to
        /// hold an HTML color string.
        /// </summary>
        public string FillColor { get; set; }
    }
}
