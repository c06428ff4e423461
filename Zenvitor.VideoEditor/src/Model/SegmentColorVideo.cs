/*
 * A video segment with a fill color, an optional border and an ASS layer number. The parameterless
 * InitSegmentData resolves Data to an image path and centers the segment on its current Left/Top
 * using the image size. The model constructor copies border fields and then calls Init. Init
 * builds FillBrush from FillColor, parses BorderHeavy into a border thickness and subscribes to
 * size and brush changes. Those changes refresh the ASS cache while a text item is being edited.
 * SetFillBrushCommand, wired in CommonInit, opens a color dialog on the UI dispatcher.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using log4net;
using Newtonsoft.Json;
using Reactive.Bindings;
using Newtonsoft.Json.Linq;
using ReactiveUI.Fody.Helpers;
using static Zenvitor.VideoEditor.Infrastructure.Extension.RxExt;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Thickness = System.Windows.Thickness;
using Zenvitor.VideoEditor.Converters;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.SubtitleEdit;
using Size = System.Windows.Size;
using System.Reactive.Linq;
using System.Windows.Threading;
using Reactive.Bindings.Extensions;
using Application = System.Windows.Application;

namespace Zenvitor.VideoEditor.Model
{
    class SegmentColorVideo : SegmentVideo
    {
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
            // The path must be absolute or the Uri constructor throws; only the pixel size is used
            // from the frame.
            var bitmapFrame = BitmapFrame.Create(new Uri(path, UriKind.Absolute), BitmapCreateOptions.None, BitmapCacheOption.None);
            string s = "Text color video absolute path = " + path;
            AnotarLogger.Debug(s);
            // Shifting by half the pixel size makes the previous Left/Top the center. Example:
            // Left 1000 and width 200 give 900. Integer division drops the odd pixel.
            Left.Value = Left.Value - (bitmapFrame.PixelWidth / 2);
            Top.Value = Top.Value - bitmapFrame.PixelHeight / 2;

            Width.Value = bitmapFrame.PixelWidth;
            Height.Value = bitmapFrame.PixelHeight;

            InitWidth = bitmapFrame.PixelWidth;
            InitHeight = bitmapFrame.PixelHeight;

            Source = path;
            Angle = null;
            // Clearing Data makes a later call return at the null check, so the centering shift is
            // applied once.
            Data = null;
        }

        /// <summary>
        /// ASS图层序号
        /// </summary>
        [JsonIgnore]
        public int AssLayer { get; set; }
        /// <summary>
        /// 添加背景色
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<SolidColorBrush> FillBrush { get; set; } = new ReactiveProperty<SolidColorBrush>((SolidColorBrush)SystemNamedBrushes.ColorBrushes[0], ReactivePropertyMode.RaiseLatestValueOnSubscribe | ReactivePropertyMode.DistinctUntilChanged).AddUndoRedo();
        /// <summary>
        /// Kept as text and parsed into BorderThickness in Init.
        /// </summary>
        public string BorderHeavy { get; set; }


        [Reactive]
        public bool HasBorder { get; set; }
        [Reactive]
        public Thickness BorderThickness { get; set; }

        [NonSerialized, JsonIgnore]
        private ColorDialog cdlg;
        [JsonIgnore]
        public ReactiveCommand<string> SetFillBrushCommand { get; set; } = new ReactiveCommand<string>();
        protected override void CommonInit()
        {
            base.CommonInit();
            SetFillBrushCommand.Subscribe(colorType =>
            {
                Application.Current.SafeInvoke(() =>
                {
                    if (cdlg == null)
                    {
                        cdlg = new ColorDialog { FullOpen = true };
                    }
                    if (cdlg.ShowDialog() == DialogResult.OK)
                    {
                        // Only "FillBrush" applies the chosen color; any other value still shows
                        // the dialog but discards the result.
                        if (colorType == "FillBrush")
                        {
                            FillBrush.Value = ConvertSolidBrush(Color.FromRgb(cdlg.Color.R, cdlg.Color.G, cdlg.Color.B));
                            // Alpha is dropped. A color built with FromArgb converts to #RRGGBB,
                            // for example red gives "#FF0000".
                            FillColor = System.Drawing.ColorTranslator.ToHtml(System.Drawing.Color.FromArgb(cdlg.Color.R, cdlg.Color.G, cdlg.Color.B));
                        }
                    }
                    return;
                }, default(System.Threading.CancellationToken), DispatcherPriority.Normal);
            });
        }
        public SegmentColorVideo()
        {
        }
        private static ILog AnotarLogger = LogManager.GetLogger("Zenvitor.VideoEditor.Model.SegmentColorVideo");
        public SegmentColorVideo(SegmentBaseModel segmentColorVideoData) : base(segmentColorVideoData)
        {
            InitSegmentData(segmentColorVideoData);
            Init();
        }
        protected override void InitSegmentData(SegmentBaseModel segmentColorVideoData)
        {
            base.InitSegmentData(segmentColorVideoData);
            var model = (SegmentColorVideoModel)segmentColorVideoData;
            BorderHeavy = model.BorderHeavy;
            HasBorder = model.HasBorder;
            BorderThickness = model.BorderThickness;
        }


        public override void Init()
        {
            base.Init();
            var fill = System.Drawing.ColorTranslator.FromHtml(FillColor);
            // FillColor must be an HTML color string, because FromHtml parses it before the brush
            // is built.
            FillBrush.Value = ConvertSolidBrush(Color.FromRgb(fill.R, fill.G, fill.B));
            if (!string.IsNullOrEmpty(BorderHeavy))
            {
                try
                {
                    // Example: "3" gives a uniform thickness of 3. Non-numeric or out-of-range
                    // text throws, is caught, falls back to 5 and is logged as an error.
                    var thickness = Convert.ToInt32(BorderHeavy);
                    BorderThickness = new Thickness(thickness);
                }
                catch (Exception)
                {
                    BorderThickness = new Thickness(5);
                    string s = "Error in JSON BorderThickness! File source = " + Source;
                    AnotarLogger.Error(s);
                }
            }
            else
            {
                BorderThickness = new Thickness(5);
            }
            // CombineLatest fires once both have values and then on each change of either. The
            // selected value is ignored and serves only as a trigger.
            Height.CombineLatest(Width, (p1, p2) => p2).Subscribe(o =>
            {
                if (TrackItem.EditingItem.Value != null)
                {
                    if (TrackItem.EditingItem.Value is TextItem || TrackItem.EditingItem.Value is VideoTextItem)
                    {
                        if (AssCommon.CanExcuteAss)
                        {
                            AssCommon.SetCacheAss(TrackItem.TrackDesignerSource.Value, false);
                        }
                    }
                }
            });

            // FillBrush was created with RaiseLatestValueOnSubscribe, so this runs immediately and
            // syncs FillColor with the current brush.
            FillBrush.Subscribe(observer =>
            {
                /*这里必须是!=*/
                if (observer != null)
                {
                    FillColor = System.Drawing.ColorTranslator.ToHtml(System.Drawing.Color.FromArgb(FillBrush.Value.Color.R, FillBrush.Value.Color.G, FillBrush.Value.Color.B));
                    if (TrackItem.EditingItem.Value != null)
                    {
                        if (TrackItem.EditingItem.Value is TextItem || TrackItem.EditingItem.Value is VideoTextItem)
                        {
                            if (AssCommon.CanExcuteAss)
                            {
                                AssCommon.SetCacheAss(TrackItem.TrackDesignerSource.Value, false);
                            }
                        }
                    }
                }
            });
        }
    }
}
