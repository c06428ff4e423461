/*
 * A WPF user control that displays the main window's current designer source and turns left-button
 * drags or clicks into selection of the items drawn on it. Mouse-down records the start point,
 * re-measures and deselects items and captures the mouse; mouse-move resizes the drag rectangle;
 * mouse-up releases capture and calls SetTrackDesign, which hit-tests the rectangle after scaling
 * it into output or item rendering coordinates. Static Render helpers lay out offscreen instances
 * of the same control, measure item bounds through SegmentMeasure and write PNG files. Measured
 * rectangles are kept in the static CacheSize dictionary, which every instance and call shares,
 * keyed by the target file name.
 */
using Zenvitor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.SubtitleEdit;
using Zenvitor.VideoEditor.ViewModel;
using log4net;
using MahApps.Metro.Controls;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace Zenvitor.VideoEditor.View
{
    using Reactive.Bindings;
	/// <summary>
	/// VideoDeisgner.xaml 的交互逻辑
	/// </summary>
	internal partial class VideoDeisgner : UserControl
	{
		/// <summary>
		/// Used by the catch blocks in the static Render and SegmentMeasure helpers.
		/// </summary>
		private static readonly ILog AnotarLogger = LogManager.GetLogger("Zenvitor.VideoEditor.View.VideoDeisgner");
		/// <summary>
		/// Drag start point in this control's coordinates, written on left-button down and read by
		/// the move handler, the up handler and SetTrackDesign.
		/// </summary>
		private Point MdPoint;

		/// <summary>
		/// Left and top of the drag rectangle expressed as a margin; right and bottom are always
		/// zero.
		/// </summary>
		public ReactiveProperty<Thickness> AdonerMargin { get; } = new ReactiveProperty<Thickness>();

		public ReactiveProperty<double> AdonerWidth { get; } = new ReactiveProperty<double>();

		public ReactiveProperty<double> AdonerHeight { get; } = new ReactiveProperty<double>();
		/// <summary>
		/// Release point of the drag; SetTrackDesign overwrites it with the current mouse position.
		/// </summary>
		private Point MUPoint;

		#region PlayerWidth property
		/// <summary>
		/// Defaults to NaN, so the value is unset until a caller assigns one.
		/// </summary>
		public static readonly DependencyProperty PlayerWidthProperty =
			DependencyProperty.Register("PlayerWidth", typeof(double), typeof(VideoDeisgner), new PropertyMetadata(double.NaN));

		public double PlayerWidth
		{
			get
			{
				return (double)GetValue(PlayerWidthProperty);
			}
			set
			{
				SetValue(PlayerWidthProperty, value);
			}
		}
		#endregion



		#region PlayerHeight property
		public static readonly DependencyProperty PlayerHeightProperty =
			DependencyProperty.Register("PlayerHeight", typeof(double), typeof(VideoDeisgner), new PropertyMetadata(double.NaN));

		public double PlayerHeight
		{
			get
			{
				return (double)GetValue(PlayerHeightProperty);
			}
			set
			{
				SetValue(PlayerHeightProperty, value);
			}
		}
		#endregion
		public VideoDeisgner()
		{
			InitializeComponent();
			MouseLeftButtonDown += new MouseButtonEventHandler(VideoDeisgner_MouseLeftButtonDown);
			MouseMove += new MouseEventHandler(VideoDeisgner_MouseMove);
			MouseLeftButtonUp += new MouseButtonEventHandler(VideoDeisgner_MouseLeftButtonUp);
			// Without this, the Focus call in the mouse-down handler could not give this control
			// keyboard focus.
			this.Focusable = true;
		}

		/// <summary>
		/// Acts only between mouse-down and mouse-up, while capture is held. Min and max normalise
		/// the rectangle for any drag direction: a start of (100,80) and a drag to (40,120) give
		/// location (40,80) and size 60x40.
		/// </summary>
		private void VideoDeisgner_MouseMove(object sender, MouseEventArgs e)
		{
			if (IsMouseCaptured)//左键按下拖动过程
			{
				//获取拖出点到容器左上角坐标，即相对于容器左上角的坐标偏移，此偏移会用来设置矩形位置生成矩形。

				Point dragPoint = Mouse.GetPosition(this);//获取数据项容器面板上相对于容器左上角的坐标位置
														//根据原点选择的不同矩形有4种可能性
				Rect rect = new Rect(new Point(Math.Min(MdPoint.X, dragPoint.X), Math.Min(MdPoint.Y, dragPoint.Y)), new Point(Math.Max(MdPoint.X, dragPoint.X), Math.Max(MdPoint.Y, dragPoint.Y)));

				AdonerMargin.Value = new Thickness(rect.Location.X, rect.Location.Y, 0, 0);

				AdonerWidth.Value = rect.Width;
				AdonerHeight.Value = rect.Height;
			}
		}
		/// <summary>
		/// SetTrackDesign runs on every left-button release, even when this control did not hold
		/// capture.
		/// </summary>
		private void VideoDeisgner_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			if (IsMouseCaptured)
			{
				//获取拖出点到容器左上角坐标，即相对于容器左上角的坐标偏移，此偏移会用来设置矩形位置生成矩形。
				MUPoint = Mouse.GetPosition(this);//获取数据项容器面板上相对于容器左上角的坐标位置
														//根据原点选择的不同矩形有4种可能性
				Rect rect = new Rect(new Point(Math.Min(MdPoint.X, MUPoint.X), Math.Min(MdPoint.Y, MUPoint.Y)), new Point(Math.Max(MdPoint.X, MUPoint.X), Math.Max(MdPoint.Y, MUPoint.Y)));

				// Dropping capture makes IsMouseCaptured false, so later mouse moves stop resizing
				// the rectangle.
				ReleaseMouseCapture();
            }
			SetTrackDesign(); 
        }
        /// <summary>
        /// Hit-testing happens only when TrackItem.TrackDesignerSource is null or has no items; the
        /// rectangle is rebuilt from the stored start point and the current mouse position.
        /// </summary>
        public void SetTrackDesign()
        {
            if (TrackItem.TrackDesignerSource.Value == null || TrackItem.TrackDesignerSource.Value?.Items.Count == 0 )
            {
				ViewModelLocator.Instance.WindowMain.SetDesignerSource(-1000, false, false);
				MUPoint = Mouse.GetPosition(this);//获取数据项容器面板上相对于容器左上角的坐标位置
												  //根据原点选择的不同矩形有4种可能性
				Rect rect = new Rect(new Point(Math.Min(MdPoint.X, MUPoint.X), Math.Min(MdPoint.Y, MUPoint.Y)), new Point(Math.Max(MdPoint.X, MUPoint.X), Math.Max(MdPoint.Y, MUPoint.Y)));

                try
                {
                    GetChildDesignItemsInContainer2(rect);
                }
                catch (Exception ex)
                {
                }
            }
            
		}

        /// <summary>
        /// Marks every DescriptionText segment whose WaterMark.Rect meets the rectangle, so several
        /// segments can be selected at once. The rectangle is used in control coordinates with no
        /// scaling.
        /// </summary>
        protected virtual void GetChildDesignItemsInContainer(Rect rect)
		{
			List<FrameworkElement> itemsControl = new List<FrameworkElement>();
			var itemsContainers = TreeHelper.FindChildren<ListBoxItem>(this, false).ToList();//查找容器中的数据项
			Viewbox viewBox = this.FindVisualDescendantByType<Viewbox>();
			if (viewBox == null)
			{
				return;
			}
			var rootVisual = VisualTreeHelper.GetChild(viewBox, 0) as ContainerVisual;
			Transform VisualTransform = rootVisual.Transform;
			var designerSource = ViewModelLocator.Instance.WindowMain.DesignerSource.Value;
			if (designerSource is DescriptionText)
			{
					(designerSource as DescriptionText).Items
						.Where(segment => rect.IntersectsWith(segment.WaterMark.Rect))
						.ForEach(segment => { segment.IsSelected.Value = true; });

			}
		}

		/// <summary>
		/// Single-selection hit test for a TrackDesign source; the first match in a fixed priority
		/// order is selected and the method returns. It does nothing when
		/// TrackItem.IsDesignerSourceClear is set or no Viewbox is present.
		/// </summary>
		protected virtual void GetChildDesignItemsInContainer2(Rect rect)
		{
            if (Zenvitor.VideoEditor.Model.Track.TrackItem.IsDesignerSourceClear)
            {
                return;
            }
            List<FrameworkElement> itemsControl = new List<FrameworkElement>();
			var itemsContainers = TreeHelper.FindChildren<ListBoxItem>(this, false).ToList();//查找容器中的数据项
			Viewbox viewBox = this.FindVisualDescendantByType<Viewbox>();

			if (viewBox == null)
			{
				return;
			}
			var rootVisual = VisualTreeHelper.GetChild(viewBox, 0) as ContainerVisual;
			Transform VisualTransform = rootVisual.Transform;
			var designerSource = ViewModelLocator.Instance.WindowMain.DesignerSource.Value;
			if (designerSource is TrackDesign)
			{
				// Maps control coordinates to output rendering coordinates. For example, a 960x540
				// control and a 1920x1080 output give scale 2, so a drag rect of (100,50,10,10)
				// becomes (200,100,20,20).
				Size renderSize = new Size(this.ActualWidth, this.ActualHeight);
				Size targetSize = OutputMedia.Current.Value.RenderingSize;
				double wScale = targetSize.Width / renderSize.Width;
				double hScale = targetSize.Height / renderSize.Height;

				Rect offsetRect = new Rect()
				{
					X = rect.X * wScale,
					Y = rect.Y * hScale,
					Width = rect.Width * wScale,
					Height = rect.Height * hScale
				};




				// A second scale based on TrackItem.ItemRenderingSize; non-text segments and
				// DesignableMediaItem watermarks are compared in this space.
				var itemRenderSize = TrackItem.ItemRenderingSize.Value;
				double itemWScale = itemRenderSize.Width / renderSize.Width;
				double itemHScale = itemRenderSize.Height / renderSize.Height;

				Rect itemoffsetRect = new Rect()
				{
					X = rect.X * itemWScale,
					Y = rect.Y * itemHScale,
					Width = rect.Width * itemWScale,
					Height = rect.Height * itemHScale
				};



				var trackDesign = designerSource as TrackDesign;
				// Order is text segments (output scale), then other segments (item scale), then
				// DesignableMediaItem (item scale), then VideoTrackBaseItem (output scale); where
				// items overlap, the earlier group wins.
				foreach (var item in trackDesign.Items.OfType<SegmentText>())
				{
					if (item != null && offsetRect.IntersectsWith(item.WaterMark.Rect))
					{
						// The segment is mapped to its owning track item, which is then selected
						// through the command.
						var trackItem = trackDesign.RelationItems[item];
						var baseitem = AssCommon.GetTextItem(trackItem);
						if (baseitem != null)
						{
							TrackItem.SelectThisCommand.Execute(trackItem).Subscribe();
							(baseitem.DescriptionBase.Value as DescriptionText).Current.Value = item;
							item.IsSelected.Value = true;
							item.IsDesignSelected.Value = true;
							return;
						}
					}
				}
				foreach (var item in trackDesign.Items.OfType<SegmentBase>())
				{
					// Text segments were already tested above against the output-scaled rectangle.
					if (item is SegmentText)
					{
						continue;
					}
					if (item != null && itemoffsetRect.IntersectsWith(item.WaterMark.Rect))
					{
						var trackItem = trackDesign.RelationItems[item];
						var baseitem = AssCommon.GetTextItem(trackItem);
						if (baseitem != null)
						{
							TrackItem.SelectThisCommand.Execute(trackItem).Subscribe();
							(baseitem.DescriptionBase.Value as DescriptionText).Current.Value = item;
							item.IsSelected.Value = true;
							item.IsDesignSelected.Value = true;
							return;
						}
					}
				}
				foreach (var item in trackDesign.Items.OfType<DesignableMediaItem>())
				{
					if (item != null && itemoffsetRect.IntersectsWith(item.WaterMark.Rect))
					{
						TrackItem.SelectThisCommand.Execute(item).Subscribe();
						item.IsSelected.Value = true;
						return;
					}
				}
				foreach (var item in trackDesign.Items.OfType<VideoTrackBaseItem>())
				{
					if (item != null && offsetRect.IntersectsWith(item.WaterMark.Rect))
					{
						TrackItem.SelectThisCommand.Execute(item).Subscribe();
						item.IsSelected.Value = true;
						return;
					}
				}
			}
		}

		/// <summary>
		/// Clears keyboard focus elsewhere and takes it here, then collapses the drag rectangle to
		/// the press point. Before capture starts, the watermark of every segment in the current
		/// source is re-measured from its live container so that later hit tests use up-to-date
		/// layout, and existing selections are cleared.
		/// </summary>
		private void VideoDeisgner_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			Keyboard.ClearFocus();
			this.Focus();
			MdPoint = Mouse.GetPosition(this);
			this.AdonerMargin.Value = new Thickness(MdPoint.X, MdPoint.Y, 0, 0);
			var data = ViewModelLocator.Instance.WindowMain.DesignerSource.Value;
			if (data is DescriptionText)
			{
				(data as DescriptionText).Items.ForEach(segment =>
				{
					// Copies the on-screen bounds of this segment's container into its WaterMark
					// offset and size.
					SegmentMeasure(this, (data as DescriptionText).Items, segment);
				});
				(this.DataContext as DescriptionText)?.ClearSelection();
			}
			if (data is TrackDesign)
			{
				(data as TrackDesign).SourceItems.ForEach(item =>
				{
					// Text-bearing track items are re-measured through their DescriptionText
					// before being deselected.
					if (item is TextItem || item is VideoTextItem)
					{
						var baseitem = item as TrackItem;
						var textItem = AssCommon.GetTextItem(baseitem);
						var descriptionText = textItem.DescriptionBase.Value as DescriptionText;
						descriptionText.Items.ForEach(segment =>
						{
							SegmentMeasure(this, descriptionText.Items, segment);
						});
						descriptionText.ClearSelection();
						baseitem.IsSelected.Value = false;
					}
					else if (item is VideoTextItem)
					{
						var baseitem = item as MediaExtensionItem;
						baseitem.IsSelected.Value = false;
					}
					else if (item is MediaExtensionItem)
					{
						var baseitem = item as MediaExtensionItem;
						baseitem.IsSelected.Value = false;
					}
				});

			}
			if (data is Mosaic)
			{
				(data as Mosaic).Items.ForEach(item =>
				{
					item.IsSelected.Value = false;
				});
			}
			// Capture routes the following move and up events here even when the pointer leaves
			// the control.
			CaptureMouse();
		}
		/// <summary>
		/// Fills an item's WaterMark offset, size and file path for a given render size. Segment
		/// text gets its rectangle straight from its geometry, keyed by a CRC of style JSON, text
		/// and angle. Other items are keyed by OnlyId and a CRC of their serialized value, and are
		/// measured once by laying out an offscreen designer.
		/// </summary>
		public static void Render(IDesigneable item, Size renderSize, bool isSubtitle = false)
		{
			var datasource = item;
			var currentsource = ViewModelLocator.Instance.WindowMain.DesignerSource.Value;
			string cachename = "";
			if (item is SegmentText)
			{
				cachename = App.TempDir + "\\VideoDesigner" + (((item as SegmentText).TextStyle.JsonToString() + (item as SegmentText).Text.Value + (item as SegmentText).Angle.Value).GetCRC()) + "_" + renderSize.Width + "_" + renderSize.Height + ".png";
				var segment = item as SegmentText;
				// Render size relative to output size; for example, 960 over 1920 gives 0.5.
				double RenderScaleWidth = renderSize.Width / OutputMedia.Current.Value.RenderingSize.Width;
				double RenderScaleHeight = renderSize.Height / OutputMedia.Current.Value.RenderingSize.Height;
				if (isSubtitle)
				{
					segment.AssRect = GetSegmentRect(segment, RenderScaleWidth, RenderScaleHeight);
					segment.AssSize = renderSize;
					// While exporting, the text is used as is; otherwise blank text is replaced by
					// the placeholder "subtitle" so the line still has content.
					segment.AssText = TrackItem.IsExporting ? segment.Text.Value : (string.IsNullOrWhiteSpace(segment.Text.Value) ? "subtitle" : segment.Text.Value);
					segment.AssPersent = RenderScaleWidth;
					// Both segment-text branches store the cache entry here, so the ContainsKey
					// check below is false for segment text and the offscreen layout is skipped.
					CacheSize[cachename] = GetSegmentRect(segment, RenderScaleWidth, RenderScaleHeight, segment.Angle.Value);
				}
				else
				{
					CacheSize[cachename] = GetSegmentRect(segment, RenderScaleWidth, RenderScaleHeight, segment.Angle.Value);
				}

			}
			else
			{
				cachename = App.TempDir + "\\VideoDesigner_" + datasource.OnlyId + "_" + (datasource.ValueToString()).GetCRC() + "_" + renderSize.Width + "_" + renderSize.Height + ".png";
			}
			if (!CacheSize.ContainsKey(cachename))
			{
				var descriptionText = ((item as TrackItem)?.DescriptionBase?.Value as DescriptionText);

				Application.Current.SafeInvoke(() =>
				{
					if (!(item is SegmentText))
					{
						// A one-item SoureBase is used as the data context, and Measure, Arrange
						// and UpdateLayout create the item container before SegmentMeasure reads
						// it.
						VideoDeisgner designer = new VideoDeisgner();
						designer.Width = renderSize.Width;
						designer.Height = renderSize.Height;
						var d = new SoureBase<IDesigneable>();
						d.Items.Add(item);
						designer.DataContext = d;
						designer.Measure(renderSize);
						designer.Arrange(new Rect(new Point(0, 0), renderSize));
						designer.UpdateLayout();
						if (!CacheSize.ContainsKey(cachename))
						{
							CacheSize.Add(cachename, SegmentMeasure(designer));
						}
						else
						{
							CacheSize[cachename] = SegmentMeasure(designer);
						}
					}


					// Image and video items skip file rendering; of the remaining items, only
					// SegmentImage reaches SegmentRender.
					if (!(item is FrameImageItem) && !(item is ImageItem) && !(item is VideoItem) && !(item is VideoImageItem))
					{
						try
						{
							if (item is SegmentImage)
							{
								SegmentRender.IsRending.Value = true;
								SegmentRender.Render(item, renderSize, cachename);
							}
						}
						catch (Exception ex)
						{
							string message = $"Render";
							AnotarLogger.Error(message, ex);
						}
						finally
						{
							// The rendering flag is reset even when SegmentRender throws.
							SegmentRender.IsRending.Value = false;
						}
					}
				});
			}
			// When the cached rect is Rect.Empty, the WaterMark keeps its earlier offset and size.
			if (!CacheSize[cachename].IsEmpty)
			{
				item.WaterMark.Offset = CacheSize[cachename].Location;
				item.WaterMark.Size = CacheSize[cachename].Size;
			}
			// FrameImageItem keeps whatever path it already has.
			if (!(item is FrameImageItem))
			{
				item.WaterMark.Path = cachename;
			}
		}

		/// <summary>
		/// Lays out the text offscreen, takes the union of its segment bounds and grows it by 20 on
		/// each side. It renders the whole control at 96 DPI, clips the rect to the bitmap, crops
		/// it and saves an interlaced PNG to path, or to a new temp .png file, then returns that
		/// path. Example: union (100,50,200,40) grows to (80,30,240,80).
		/// </summary>
		public static string Render(DescriptionText text, Size renderSize, string path = null)
		{
			VideoDeisgner designer = new VideoDeisgner();
			designer.Width = renderSize.Width;
			designer.Height = renderSize.Height;
			designer.DataContext = text;
			designer.Measure(renderSize);
			designer.Arrange(new Rect(new Point(0, 0), renderSize));
			designer.UpdateLayout();
			Rect rect = SegmentMeasure(designer);
			rect.Inflate(20, 20);
			//将矩形区域裁出：
			RenderTargetBitmap bmp = new RenderTargetBitmap((int)designer.DesiredSize.Width, (int)designer.DesiredSize.Height, 96, 96, PixelFormats.Default);
			bmp.Render(designer as Visual);
			// Clipping keeps the crop inside the bitmap; a grown rect starting at X = -10 is
			// trimmed to start at 0.
			rect.Intersect(new Rect(0, 0, bmp.PixelWidth, bmp.PixelHeight));
			var cropBitmap = new CroppedBitmap(bmp, new Int32Rect((int)rect.X, (int)rect.Y, (int)rect.Width, (int)rect.Height));
			if (path == null)
			{
				path = PathExt.GetTempFilePath(".png");
			}
			using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
			{
				//png编码器类似gif，同样使用帧序列：
				PngBitmapEncoder encoder = new PngBitmapEncoder();
				encoder.Interlace = PngInterlaceOption.On;
				encoder.Frames.Add(BitmapFrame.Create(cropBitmap));
				encoder.Save(stream);
			}
			return path;
		}
		/// <summary>
		/// Uses the same offscreen layout as Render, but saves the full renderSize bitmap without
		/// measuring or cropping.
		/// </summary>
		public static string RenderAsTemplateThumb(DescriptionText text, Size renderSize, string path = null)
		{
			VideoDeisgner designer = new VideoDeisgner();
			designer.Width = renderSize.Width;
			designer.Height = renderSize.Height;
			designer.DataContext = text;
			designer.Measure(renderSize);
			designer.Arrange(new Rect(new Point(0, 0), renderSize));
			designer.UpdateLayout();
			RenderTargetBitmap bmp = new RenderTargetBitmap((int)renderSize.Width, (int)renderSize.Height, 96, 96, PixelFormats.Default);
			bmp.Render(designer as Visual);
			if (path == null)
			{
				path = PathExt.GetTempFilePath(".png");
			}
			using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
			{
				//png编码器类似gif，同样使用帧序列：
				PngBitmapEncoder encoder = new PngBitmapEncoder();
				encoder.Interlace = PngInterlaceOption.On;
				encoder.Frames.Add(BitmapFrame.Create(bmp));
				encoder.Save(stream);
			}
			return path;
		}
		/// <summary>
		/// Axis-aligned box around the segment rotated about its centre, then scaled. Example: a
		/// 100x50 segment at 90 degrees gives width |cos|*100+|sin|*50 = 50 and height 100, so top
		/// moves up by 25 and left moves right by 25.
		/// </summary>
		public static Rect GetSegmentRect(SegmentText segmentitem, double offsetWidth, double offsetHeight, double angle)
		{
			double cosd = Math.Cos(Math.PI * angle / 180);
			double sind = Math.Sin(Math.PI * angle / 180);
			double width = Math.Abs(cosd * segmentitem.Width.Value) + Math.Abs(sind * segmentitem.Height.Value);
			double height = Math.Abs(sind * segmentitem.Width.Value) + Math.Abs(cosd * segmentitem.Height.Value);
			var top = segmentitem.Top.Value - (height - segmentitem.Height.Value) / 2;
			var left = segmentitem.Left.Value - (width - segmentitem.Width.Value) / 2;
			return new Rect(left * offsetWidth, top * offsetHeight, width * offsetWidth, height * offsetHeight);
		}
		/// <summary>
		/// Shared by all instances and Render calls, keyed by the PNG file name that encodes
		/// content and render size.
		/// </summary>
		private static Dictionary<string, Rect> CacheSize = new Dictionary<string, Rect>();
		/// <summary>
		/// With the angle fixed at 0, cos is 1 and sin is 0, so the top and left adjustments are
		/// zero. Left and top are rounded after scaling with Math.Round's default to-even rule:
		/// Left 101 at scale 0.5 gives 50.5, which rounds to 50. Width and height are the scaled
		/// segment size, clamped at zero.
		/// </summary>
		public static Rect GetSegmentRect(SegmentText segmentitem, double offsetWidth, double offsetHeight)
		{
			double angle = 0;
			double cosd = Math.Cos(Math.PI * angle / 180);
			double sind = Math.Sin(Math.PI * angle / 180);
			var swidth = segmentitem.Width.Value;
			var sheight = segmentitem.Height.Value;
			double width = Math.Abs(cosd * swidth) + Math.Abs(sind * sheight);
			double height = Math.Abs(sind * swidth) + Math.Abs(cosd * sheight);
			var top = segmentitem.Top.Value + (height - sheight) / 2;
			var left = segmentitem.Left.Value + (width - swidth) / 2;
			Rect temp = new Rect(Math.Round(left * offsetWidth, 0), Math.Round(top * offsetHeight), (width * offsetWidth), (height * offsetHeight));
			return new Rect(temp.Left, temp.Top, Math.Max(swidth * offsetWidth, 0), Math.Max(sheight * offsetHeight, 0));
		}
		/// <summary>
		/// Reads the first Grid inside each ListBoxItem container and transforms its bounds into
		/// the designer's coordinates. With an index, it returns that item's bounds; with -1, it
		/// returns the union of all items. It returns 80x60 at the origin when no ListBox exists, a
		/// zero Rect when the list is empty, and, after logging, a zero Rect on any exception.
		/// </summary>
		private static Rect SegmentMeasure(VideoDeisgner present, int index = -1)
		{
			try
			{

				ListBox present_listbox = present.FindVisualDescendantByType<ListBox>();
				if (present_listbox == null)
				{
					return new Rect(new Point(0, 0), new Size(80, 60));

				}
				Rect mainrect = new Rect();
				if (index != -1)
				{
					ListBoxItem present_item_grid = (present_listbox.ItemContainerGenerator.ContainerFromIndex(index)) as ListBoxItem;
					Grid grid = present_item_grid.FindVisualDescendantByType<Grid>();


					// TransformToAncestor includes every transform between the grid and the
					// designer, such as Viewbox scaling.
					return grid.TransformToAncestor(present).TransformBounds(new Rect(new Point(), grid.RenderSize));
				}
				else
				{
					for (int i = 0; i < present_listbox.Items.Count; i++)
					{
						ListBoxItem present_item_grid = (present_listbox.ItemContainerGenerator.ContainerFromIndex(i)) as ListBoxItem;
						Grid grid = present_item_grid.FindVisualDescendantByType<Grid>();
						Rect temp = grid.TransformToAncestor(present).TransformBounds(new Rect(new Point(), grid.RenderSize));
						// The first rect seeds the union, because uniting with the initial zero
						// Rect would stretch the result out to the origin.
						if (i == 0)
						{
							mainrect = temp;
						}
						else
						{
							mainrect.Union(temp);
						}
					}
					return mainrect;
				}
			}
			catch (Exception ex)
			{
				string message = $"SegmentMeasure Error:{ex.ToString()}";
				AnotarLogger.Info(message);
				return default(Rect);
			}
		}
		private static void SegmentMeasure(VideoDeisgner present, IList items, IDesigneable designitem)
		{
			// An item that is not in the list gives index -1, which selects the union-of-all-items
			// path.
			int index = items.IndexOf(designitem);
			Rect rect = SegmentMeasure(present, index);
			designitem.WaterMark.Size = rect.Size;
			designitem.WaterMark.Offset = rect.Location;
		}

		private void Selector_OnSelected(object sender, RoutedEventArgs e)
		{

		}

		private void btnWartmark_Click(object sender, RoutedEventArgs e)
		{
			// Publishes an empty string under the "OperateWartmark" contract; only MessageBus
			// listeners registered for that contract receive it.
			ReactiveUI.MessageBus.Current.SendMessage<string>("","OperateWartmark");
				
		}
	}
}
