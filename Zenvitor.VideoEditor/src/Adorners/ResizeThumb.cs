/*
 * Lets a thumb resize a designable segment on the canvas. It runs one of two paths, chosen
 * whenever the data context changes. When the segment has no Angle, raw preview mouse events drive
 * MouseDownResizing, which resizes IDesignerEx segments inside their host and can keep the
 * project's aspect ratio. Otherwise Thumb drag events drive Resizing, which rotates the pointer
 * offset into the item's own axes. Both paths measure from a snapshot taken in BeginResize, while
 * an undo transaction and a SizeAdorner stay open until Resized or ResizingItemDragCompleted
 * closes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.SubtitleEdit;
using GuiLabs.Undo;
using MahApps.Metro.Controls;
using ReactiveUI;

namespace Zenvitor.VideoEditor.Adorners
  {
    /// <summary>
    /// Thumb whose VerticalAlignment and HorizontalAlignment pick the edge or corner it drags. Top
    /// and Left flip the sign of the change, so dragging outward always grows the item.
    /// </summary>
    class ResizeThumb : Thumb
    {
        private RotateTransform rotateTransform;
        /// <summary>
        /// Start angle in degrees, reduced modulo 360 in BeginResize; afterwards only its sine and
        /// cosine are read.
        /// </summary>
        private double angle;
        /// <summary>
        /// SizeAdorner shown over designerItem while a resize is in progress; null when none is
        /// attached.
        /// </summary>
        private Adorner adorner;
        private Point transformOrigin;
        /// <summary>
        /// Element taken from DataContext in BeginResize. Resizing does nothing while it is null,
        /// and MouseDownResizing treats null as "snapshot not yet taken".
        /// </summary>
        FrameworkElement designerItem;
        /// <summary>
        /// Visual parent of designerItem; its adorner layer receives the SizeAdorner and is looked
        /// up again to remove it.
        /// </summary>
        private FrameworkElement _host;
        private ScaleTransform scaleTransform;
        /// <summary>
        /// Cached once per resize, so every delta can rotate pointer offsets and correct position
        /// shifts without recomputing trigonometry.
        /// </summary>
        private double sinAngle, cosAngle;

        /// <summary>
        /// Transaction on App.ActionManager kept open for one resize, so the property writes made
        /// during a drag fall inside a single transaction.
        /// </summary>
        private Transaction undoTransaction;

        /// <summary>
        /// Replaced in BeginResize by the items of a Mosaic found as the data context of an
        /// enclosing ListBox; otherwise it keeps its previous list.
        /// </summary>
        private List<IDesigneable> AllSegments = new List<IDesigneable>();

        //视频编辑视图中文字缩放时的比例
        private ScaleTransform scale;

        public ResizeThumb()
        {
            this.DataContextChanged += new DependencyPropertyChangedEventHandler(ResizeThumb_DataContextChanged);
        }

        /// <summary>
        /// Removes all six handlers first, so a context change never leaves both event sets
        /// attached or subscribes twice. Example: a segment whose Angle is null, or a null Segment,
        /// gets the preview-mouse handlers; any non-null Angle, even 0, gets the Thumb drag
        /// handlers.
        /// </summary>
        void ResizeThumb_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
              this.PreviewMouseLeftButtonDown -= MoveThumb_MouseDown;
              this.PreviewMouseMove -= MoveThumb_MouseMove;
              this.PreviewMouseUp -= MoveThumb_MouseUp;
              DragStarted -= ResizeThumb_DragStarted;
              DragDelta -= ResizeThumb_DragDelta;
              DragCompleted -= ResizingItemDragCompleted;
              if (Segment?.Angle == null)
              {
                  this.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(MoveThumb_MouseDown);
                  this.PreviewMouseMove += new MouseEventHandler(MoveThumb_MouseMove);
                  this.PreviewMouseUp += new MouseButtonEventHandler(MoveThumb_MouseUp);
                  return;
              }

            DragStarted += new DragStartedEventHandler(ResizeThumb_DragStarted);
            DragDelta += new DragDeltaEventHandler(ResizeThumb_DragDelta);
            DragCompleted += new DragCompletedEventHandler(ResizingItemDragCompleted);
        }

        private void MoveThumb_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Every press takes a fresh snapshot, because MouseDownResizing measures from the
            // values recorded here.
            BeginResize();
        }

        private void MoveThumb_MouseMove(object sender, MouseEventArgs e)
        {
            // Fires on every preview move; MouseDownResizing itself ignores moves made without the
            // left button held down.
            MouseDownResizing();
        }

        private void MoveThumb_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Resized();
        }


        /// <summary>
        /// Ends a mouse-path resize by closing the undo transaction and removing the adorner.
        /// Unlike ResizingItemDragCompleted, it sends no message and leaves the text resize state
        /// as it is.
        /// </summary>
        void Resized()
        {
            // Null-conditional because a button release can arrive without a preceding
            // BeginResize.
            undoTransaction?.Dispose();
            undoTransaction = null;
            if (adorner != null)
            {
                AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(_host);
                if (adornerLayer != null)
                {
                    adornerLayer.Remove(adorner);
                }

                adorner = null;
            }
        }
    

        void ResizeThumb_DragStarted(object sender, DragStartedEventArgs e)
        {
            BeginResize();
        }

        /// <summary>
        /// Nearest AdornerLayer above the templated parent. All pointer positions are read relative
        /// to it, so the start point and the current point share one coordinate space.
        /// </summary>
        AdornerLayer AdornerLayer { get; set; }

        /// <summary>
        /// Records the state that all later deltas are measured from: the starting rectangle, text
        /// style values, view scale, old scale, position and size, and the pointer position. It
        /// must run before Resizing or MouseDownResizing compute anything.
        /// </summary>
        void BeginResize()
        {
            if (Segment is SegmentText)
            {
                (Segment as SegmentText).IsResizeing = true;
            }
            // Closes any transaction left open by an unfinished earlier resize before a new one is
            // opened.
            undoTransaction?.Dispose();
            undoTransaction = Transaction.Create(App.ActionManager, false);


            designerItem = this.DataContext as FrameworkElement;

            AdornerLayer = this.TemplatedParent.FindVisualAncestorByType<AdornerLayer>();

            // Missing model sizes fall back to the rendered size, and a missing position falls
            // back to 0. Example: a null Width with ActualWidth 320 gives a BeginRect width of
            // 320.
            double ActualHeight = Segment.Height?.Value ?? designerItem.ActualHeight;
            double ActualWidth =  Segment.Width?.Value ?? designerItem.ActualWidth;
            double Left = Segment.Left?.Value ?? 0;
            double Top = Segment.Top?.Value ?? 0;

            BeginRect = new Rect(Left, Top, ActualWidth, ActualHeight);

            BeginSegment=new SegmentBackup();

            // Text segments later scale these four values from this snapshot, so repeated deltas
            // do not compound.
            if (Segment is SegmentText)
            {
                BeginSegment.FrontSize = (Segment as SegmentText).FontSize.Value;
                BeginSegment.StrokeThickness = (Segment as SegmentText).StrokeDataStyle.StrokeThickness.Value;
                BeginSegment.SecondStrokeThickness = (Segment as SegmentText).SecondStrokeDataStyle.StrokeThickness.Value;
                BeginSegment.ShadowDistance = (Segment as SegmentText).ShadowDataStyle.ShadowDistance.Value;
            }

            // Inside a Viewbox, scale becomes the transform on the Viewbox's first visual child,
            // which is the view's zoom; otherwise it is the identity.
            var viewbox = TreeHelper.TryFindParent<Viewbox>(this);
            if (viewbox != null)
            {
                var containerVisual = VisualTreeHelper.GetChild(viewbox, 0) as ContainerVisual;
                scale = containerVisual.Transform as ScaleTransform;
            }
            else
            {
                scale = new ScaleTransform(1, 1);
            }


            var borderContainer = designerItem.FindVisualAncestorByType<ListBox>();
            var mosaic = borderContainer?.DataContext;
            // Only a Mosaic data context on the enclosing ListBox replaces AllSegments.
            if (mosaic is Mosaic)
            {
                AllSegments = (mosaic as Mosaic).Items.Cast<IDesigneable>().ToList(); 
            }

            if (designerItem != null)
            {
                _host = VisualTreeHelper.GetParent(designerItem) as FrameworkElement;

                if (_host != null)
                {
                    // Crop and MosaicItem segments leave transformOrigin at its previous value.
                    if (!(Segment is Crop) && !(Segment is MosaicItem))
                    {
                        transformOrigin = designerItem.RenderTransformOrigin;
                    }

                    // The adorner is attached only when designerItem has a FrameworkElement parent
                    // that has an adorner layer.
                    AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(_host);
                    if (adornerLayer != null)
                    {
                        adorner = new SizeAdorner(designerItem);
                        adornerLayer.Add(adorner);
                    }
                }
            }

            // These read .Value without null checks. ScaleX, ScaleY, Left and Top must be set
            // before a drag starts; a missing Angle counts as 0.
            oldscalex = Segment.ScaleX.Value;
            oldscaley = Segment.ScaleY.Value;
            oldleft = Segment.Left.Value;
            oldtop = Segment.Top.Value;
            // The ScaleRange overloads read their bounds from this watermark.
            oldwatermark = Segment.WaterMark;
            
           
            angle = Segment.Angle?.Value ?? 0;

            // C# % keeps the sign, so the result lies in (-360, 360). Example: -30 stays -30,
            // which has the same sine and cosine as 330.
            angle %= 360;

            // Example: an angle of 90 gives a sine of 1 and a cosine of about 6e-17 rather than
            // exactly 0.
            sinAngle = Math.Sin((Math.PI * angle / 180));
            cosAngle = Math.Cos((Math.PI * angle / 180));

            // When Width or Height is null, oldwidth and oldheight keep the values from the
            // previous resize.
            if (Segment.Width != null)
            {
                oldwidth = Segment.Width.Value;
            }

            if (Segment.Height != null)
            {
                oldheight = Segment.Height.Value;
            }

          
            // Both paths measure the total pointer travel from this point on each event, rather
            // than adding up incremental changes.
            MdPoint = Mouse.GetPosition(AdornerLayer);

          

            // Text segments signal the resize through operateState; ResizingItemDragCompleted sets
            // it back to None.
            if (Segment is SegmentText)
            {
                Segment.operateState.Value = OperateState.Resize;
            }
        }

     


        private Point MdPoint { get;  set; }
       private Rect BeginRect { get; set; }
       private SegmentBackup BeginSegment { get;  set; }
       /// <summary>
       /// Start-of-resize values. MouseDownResizing builds new bounds from them plus the total
       /// pointer offset, so each move overwrites the previous result instead of adding to it.
       /// </summary>
       private double oldscalex;
       private double oldscaley;
       private double oldleft;
       private double oldtop;
       private double oldwidth;
       private double oldheight;
       private WaterMark oldwatermark;

        /// <summary>
        /// Latest pointer position, relative to AdornerLayer; both resize paths write it.
        /// </summary>
        Point point;

      /// <summary>
      /// The DataContext is either the segment itself or a FrameworkElement whose DataContext is
      /// the segment. Anything else, including null, gives null.
      /// </summary>
      public IDesigneable Segment
      {
          get 
          {
              if (this.DataContext is IDesigneable)
              {
                 return this.DataContext as IDesigneable ;
              }
              return (this.DataContext as FrameworkElement)?.DataContext as IDesigneable; 
          }
      }

      
        /// <summary>
        /// The event's own HorizontalChange and VerticalChange are ignored; Resizing reads the
        /// pointer position itself.
        /// </summary>
        private void ResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
             Resizing(e);
        }



        /// <summary>
        /// True when the aspect ratio is to be kept. For a Crop, its IsRatio value decides and
        /// Shift is ignored; for any other segment, holding the left Shift key decides.
        /// </summary>
        private bool Flag =>
            Segment is Crop ? ((Segment as IDesignerEx).IsRatio.Value) : 
            Keyboard.IsKeyDown(Key.LeftShift) ? true : false;

       
        /// <summary>
        /// Output rendering size; its width-to-height ratio is the one kept while Flag holds.
        /// </summary>
        private double ProjectWidth
        {
            get
            {
                return OutputMedia.Current.Value.RenderingSize.Width;
            }
        }

        private double ProjectHeight
        {
            get
            {
                return OutputMedia.Current.Value.RenderingSize.Height;
            }
        }

        /// <summary>
        /// Mouse-path resize for IDesignerEx segments. Bounds come from the old values plus the
        /// pointer offset, clamped to the host (HostWidth, HostHeight) and to at least one
        /// twentieth of it. The vertical edge is handled first, then the horizontal one; with Flag,
        /// each edge sets both dimensions to the project ratio.
        /// </summary>
        void MouseDownResizing()
        {
            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                //为空说明尚未开始改变大小，先开始记录
                if (designerItem == null)
                {
                    // A move after a press that took no snapshot only records one; resizing starts
                    // with the next move.
                    BeginResize();
                    return;
                }

                double verticalChange = 0;
                double horizontalChange = 0;


                if (Segment is Mask && (Segment as Mask).DesignableMediaItem.SelectedDesigneable is Mask)
                {
                    rotateTransform=new RotateTransform((Segment as Mask).DesignableMediaItem.Angle.Value,.5,.5);
                }

                // Segments that are not IDesignerEx are never resized on this path.
                if (Segment is IDesignerEx)
                {
                   
                    point = Mouse.GetPosition(AdornerLayer);
                    verticalChange = point.Y - MdPoint.Y;
                    horizontalChange = point.X - MdPoint.X;

                   
                        var heightOffset = (Segment as IDesignerEx).HostHeight;
                        var widthOffset = (Segment as IDesignerEx).HostWidth;
                    
                    switch (this.VerticalAlignment)
                        {
                            case System.Windows.VerticalAlignment.Top:
                            {
                                // Top edge: the height grows by the upward drag, capped at
                                // oldheight + oldtop so the top stays at or below 0, with a floor
                                // of heightOffset/20. Example: oldheight 100, oldtop 50 and an 80
                                // px drag upward give min(180, 150) = 150, so the top reaches 0.
                                var tempH = Math.Max(Math.Min(oldheight - verticalChange, oldheight + oldtop), heightOffset / 20);
                                if (Flag)
                                {
                                    // Horizontal room for the kept ratio: for a Left thumb, from 0
                                    // to the old right edge; otherwise, from the old left edge to
                                    // the host's width.
                                    var tempW = this.HorizontalAlignment == System.Windows.HorizontalAlignment.Left ? oldleft + oldwidth : widthOffset - oldleft;
                                    // Height is capped so that the ratio-derived width fits that
                                    // room. Example: a 1920x1080 project, tempH 300 and room 400
                                    // give min(300, 225) = 225 and a width of 400.
                                    Segment.Height.Value = Math.Min(tempH, tempW * ProjectHeight / ProjectWidth);
                                    Segment.Width.Value = Segment.Height.Value * ProjectWidth / ProjectHeight;
                                    // Keeps the bottom edge fixed at oldtop + oldheight while the
                                    // top moves.
                                    Segment.Top.Value = oldheight + oldtop - Segment.Height.Value;
                                    // A Left corner also keeps the right edge fixed by moving Left
                                    // by the width gained. Both Left and Right corners return
                                    // here, so the horizontal pass below is skipped for them.
                                    if (this.HorizontalAlignment == System.Windows.HorizontalAlignment.Left)
                                    {
                                        Segment.Left.Value = oldleft - (Segment.Width.Value - oldwidth);
                                        return;
                                    }
                                    if (this.HorizontalAlignment == System.Windows.HorizontalAlignment.Right)
                                    {
                                        return;
                                    }
                                }
                                else
                                {
                                    Segment.Height.Value = tempH;
                                }
                            }

                            break;


                        case System.Windows.VerticalAlignment.Bottom:
                            {
                                // Bottom edge: the height follows the drag, capped so the bottom
                                // stays within heightOffset, with a floor of heightOffset/20; Top
                                // is unchanged. Example: oldtop 900, oldheight 100, heightOffset
                                // 1080 and a 200 px drag give min(300, 180) = 180.
                                var tempH = Math.Max(Math.Min(oldheight + verticalChange, heightOffset - oldtop), heightOffset / 20);
                                if (Flag)
                                {
                                    // On this edge, Flag measures room to the host's right side
                                    // whatever the horizontal alignment is.
                                    var tempW = widthOffset - oldleft;
                                    Segment.Height.Value = Math.Min(tempH, tempW * ProjectHeight / ProjectWidth);
                                    Segment.Width.Value = Segment.Height.Value * ProjectWidth / ProjectHeight;
                                }
                                else
                                {
                                    Segment.Height.Value = tempH;
                                }
                            }

                            break;
                            default:
                            break;
                        }



                    #region 控制起点、终点
                    ScaleRange(this.HorizontalAlignment);
                    #endregion



                        // For a bottom corner, this pass runs after the vertical one. For Left or
                        // Right alignment it overwrites Width, and with Flag also Height.
                        switch (this.HorizontalAlignment)
                        {
                            case System.Windows.HorizontalAlignment.Left:
                            {
                                // Left edge: the width grows as the pointer moves left, capped at
                                // oldwidth + oldleft so Left cannot go below 0, with a floor of
                                // widthOffset/20. Example: oldwidth 200, oldleft 30 and a 50 px
                                // drag left give min(250, 230) = 230, and Left becomes 0.
                                var tempW = Math.Max(Math.Min(oldwidth - horizontalChange, oldwidth + oldleft), widthOffset / 20);
                                if (Flag)
                                {
                                    // With Flag, the height room is measured down from oldtop, so
                                    // the top edge stays where it was.
                                    var tempH = heightOffset - oldtop;
                                    Segment.Width.Value = Math.Min(tempW, tempH * ProjectWidth / ProjectHeight);
                                    Segment.Height.Value = Segment.Width.Value * ProjectHeight / ProjectWidth;
                                }
                                else
                                {
                                    Segment.Width.Value = tempW;
                                }
                                // The right edge stays at oldleft + oldwidth in both the Flag and
                                // non-Flag cases.
                                Segment.Left.Value = oldwidth + oldleft - Segment.Width.Value;
                            }

                                break;

       
                            case System.Windows.HorizontalAlignment.Right:

                                                           {
                            // Right edge: the width follows the drag, capped so the right side
                            // stays within widthOffset, with a floor of widthOffset/20; Left is
                            // unchanged.
                            var tempW = Math.Max(Math.Min(oldwidth + horizontalChange, widthOffset - oldleft), widthOffset / 20);
                            if (Flag)
                            {
                                var tempH = heightOffset - oldtop;
                                Segment.Width.Value = Math.Min(tempW, tempH * ProjectWidth / ProjectHeight);
                                Segment.Height.Value = Segment.Width.Value * ProjectHeight / ProjectWidth;
                            }
                            else
                            {
                                Segment.Width.Value = tempW;
                            }
                        }
                                break;
                            default:
                                break;
                        }
                }
            }
        }

        
        /// <summary>
        /// With Flag, sets voffset from hOffset so that the corner moves along the segment's
        /// current height-to-width ratio. The sign matches for top-left and bottom-right, and is
        /// opposite for the other two corners; for any other alignment, or without Flag, voffset is
        /// left as passed. Example: a 200x100 segment, hOffset 40 and a top-left corner give
        /// voffset 20.
        /// </summary>
        public void RatioAdjust(System.Windows.HorizontalAlignment hAlign, System.Windows.VerticalAlignment vAlign, double hOffset, ref double voffset)
        {

            if (Flag)
            {
                var verticalratio = Segment.Height.Value/ Segment.Width.Value;
                if ((hAlign == System.Windows.HorizontalAlignment.Left && vAlign == System.Windows.VerticalAlignment.Top)
                    || (hAlign == System.Windows.HorizontalAlignment.Right && vAlign == System.Windows.VerticalAlignment.Bottom))
                {
                    voffset = hOffset * verticalratio;     
                }
                else if ((hAlign == System.Windows.HorizontalAlignment.Left && vAlign == System.Windows.VerticalAlignment.Bottom)
                    || (hAlign == System.Windows.HorizontalAlignment.Right && vAlign == System.Windows.VerticalAlignment.Top))
                {
                    voffset = -1 * hOffset * verticalratio;     
                }
               
            }



        } 

        /// <summary>
        /// Drag-path resize. The pointer offset since MdPoint is rotated into the item's axes, made
        /// proportional for corner thumbs, and applied to BeginRect. Text segments turn the height
        /// change into font and style scaling instead of changing their bounds.
        /// </summary>
        void Resizing(DragDeltaEventArgs e)
        {
            if (designerItem != null)
            {
               
                double deltaVertical = 0, deltaHorizontal = 0;
                int HeightTHESHOLD = 20, WidthTHESHOLD = 20;

                double height, width , left, top, VerticalChange, HorizontalChange, heightChange, widthChange;
                height = BeginRect.Height;
                width = BeginRect.Width;
                left = BeginRect.Left ;
                top = BeginRect.Top;

              
                    point = Mouse.GetPosition(AdornerLayer);
                
                VerticalChange = point.Y - MdPoint.Y;
                HorizontalChange = point.X - MdPoint.X;

                // Projects the screen delta onto the item's axes. At 0 degrees heightChange and
                // widthChange equal dy and dx.
                heightChange = VerticalChange * cosAngle - HorizontalChange * sinAngle;
                widthChange = HorizontalChange * cosAngle + VerticalChange * sinAngle;

                // Edge thumbs (either alignment Center) change one axis freely; only the sign is
                // flipped for Top and Left so that outward drags are positive.
                if (VerticalAlignment == VerticalAlignment.Center || HorizontalAlignment == HorizontalAlignment.Center)
                {
                    if (VerticalAlignment == VerticalAlignment.Top)
                        heightChange = -heightChange;
                    if (HorizontalAlignment == HorizontalAlignment.Left)
                        widthChange = -widthChange;
                }
                else
                {
                    // Corner thumbs keep the starting ratio: each change becomes a fraction of its
                    // starting size, and the larger fraction drives both axes. Example: BeginRect
                    // 200x100 and a bottom-right drag with widthChange 40 and heightChange 10 give
                    // fractions 0.2 and 0.1, so heightChange becomes 20 and the box grows to
                    // 240x120.
                    var widthRatio = widthChange / BeginRect.Width;
                    var heightRatio = heightChange / BeginRect.Height;
                    if (VerticalAlignment == VerticalAlignment.Top)
                    {
                        heightRatio = -heightRatio;
                        heightChange = -heightChange;
                    }
                    if (HorizontalAlignment == HorizontalAlignment.Left)
                    {
                        widthRatio = -widthRatio;
                        widthChange = -widthChange;
                    }

                    if (widthRatio > heightRatio)
                    {
                        heightChange = widthRatio * BeginRect.Height;
                    }
                    else
                    {
                        widthChange = heightRatio * BeginRect.Width;
                    }
                }

                // Text segments scale from the height alone. Their width, position and scale
                // values are left as they are, and the handler returns early.
                if (Segment is SegmentText)
                {
                    switch (this.VerticalAlignment)
                    {
                        case System.Windows.VerticalAlignment.Top:
                        case System.Windows.VerticalAlignment.Bottom:
                            // Height never drops below HeightTHESHOLD (20): a change that would go
                            // lower is replaced by one that lands exactly on 20.
                            if ((height + heightChange) < HeightTHESHOLD)
                                deltaVertical = HeightTHESHOLD - height;
                            else
                                deltaVertical = heightChange;
                            height += deltaVertical;

                            break;
                        // Side thumbs on text (vertical Center) use half the width change as the
                        // height change.
                        case System.Windows.VerticalAlignment.Center:
                            widthChange = widthChange / 2;
                            if ((height + widthChange) < HeightTHESHOLD)
                                deltaVertical = HeightTHESHOLD - height;
                            else
                                deltaVertical = widthChange;
                            height += deltaVertical;
                            break;
                    }

                    double heightScale = height / BeginRect.Height;

                    //翻转过头时缩放比例为NaN  
                    double s = double.IsNaN(heightScale) || double.IsInfinity(heightScale) ? 1 : heightScale;


                    // Stroke and shadow scale more gently than the font: growth is damped to 2/5
                    // and shrinking to 1/2. Example: s = 2 gives 1.4, and s = 0.5 gives 0.75.
                    double strokeScale;
                    if (s > 1)
                    {
                        strokeScale = 1 + (s - 1) * 2 / 5;
                    }
                    else
                    {
                        strokeScale = 1 - ((1 - s) / 2);
                    }

                    //还原大小     
                    (Segment as SegmentText).FontSize.Value = Math.Round(BeginSegment.FrontSize * ((s)), 0);

                    
                    // Each style value is recomputed from its start snapshot only while that
                    // feature is shown, and rounded to one decimal; the font size is rounded to a
                    // whole number.
                    if ((Segment as SegmentText).StrokeDataStyle.ShowStroke.Value)
                    {
                        (Segment as SegmentText).StrokeDataStyle.StrokeThickness.Value = Math.Round(BeginSegment.StrokeThickness * strokeScale, 1);
                    }
                    if ((Segment as SegmentText).StrokeDataStyle.ShowStroke.Value)
                    {
                        (Segment as SegmentText).StrokeDataStyle.StrokeThickness.Value = Math.Round(BeginSegment.StrokeThickness * strokeScale, 1);
                    }
                    if ((Segment as SegmentText).SecondStrokeDataStyle.ShowStroke.Value)
                    {
                        (Segment as SegmentText).SecondStrokeDataStyle.StrokeThickness.Value = Math.Round(BeginSegment.SecondStrokeThickness * strokeScale, 1);
                    }
                    if ((Segment as SegmentText).ShadowDataStyle.ShowShadow.Value)
                    {
                        (Segment as SegmentText).ShadowDataStyle.ShadowDistance.Value = Math.Round(BeginSegment.ShadowDistance * strokeScale, 1);
                    }
                    AssCommon.SetIDesigneableCacheAss(Segment);

                    e.Handled = true;
                    return;

                }


                System.Console.WriteLine(string.Format("\nVerticalChange:{0}\nHorizontalChange:{1}", VerticalChange, HorizontalChange));
                switch (this.VerticalAlignment)
                {
                    case System.Windows.VerticalAlignment.Top:
                        // A shrink below HeightTHESHOLD is replaced by a change that takes
                        // BeginRect's height down to exactly 20.
                        if ((height + heightChange) < HeightTHESHOLD)
                            deltaVertical = -(BeginRect.Height - HeightTHESHOLD);
                        else
                            deltaVertical = heightChange;

                        // A negative change is limited to roomAbove, the distance of the scaled top
                        // edge from the host's top, with the scale applied about the centre.
                        if ((Segment is IDesignerEx) &&  deltaVertical<0)
                        {
                            var roomAbove = Segment.Top.Value - designerItem.ActualHeight * (Segment.ScaleY.Value - 1) / 2;
                            deltaVertical = deltaVertical >-roomAbove ? deltaVertical: (-roomAbove);
                        }

                        height += deltaVertical;
                        // Splits the change around the centre and rotates it, so the opposite edge
                        // stays in place on screen. At 0 degrees Top moves by -deltaVertical and
                        // Left is unchanged; at 90 degrees Top moves by -deltaVertical/2 and Left
                        // by +deltaVertical/2.
                        top = top - deltaVertical + deltaVertical / 2 - (deltaVertical / 2) * cosAngle;
                        left += (deltaVertical / 2) * sinAngle;

                        break;


                    case System.Windows.VerticalAlignment.Bottom:
                        if ((height + heightChange) < HeightTHESHOLD)
                            deltaVertical = -(BeginRect.Height - HeightTHESHOLD);
                        else
                            deltaVertical = heightChange;

                        if ((Segment is IDesignerEx))
                        {

                            // roomBelow is the space between the scaled bottom edge and the host's
                            // height.
                            var roomBelow = (Segment as IDesignerEx).HostHeight- (designerItem.ActualHeight * (Segment.ScaleY.Value + 1) / 2 + Segment.Top.Value);
                            deltaVertical = deltaVertical <-roomBelow ? -roomBelow : deltaVertical;
                        }

                        height += deltaVertical;


                        // At 0 degrees Top and Left are unchanged; at 90 degrees both move by
                        // -deltaVertical/2.
                        top = top - (deltaVertical / 2) + (deltaVertical / 2) * cosAngle;
                        left -= (deltaVertical / 2) * sinAngle;
                        break;
                        
                    default:
                        break;
                }
                switch (this.HorizontalAlignment)
                {
                    case System.Windows.HorizontalAlignment.Left:
                        // The same floor of 20 applies to the width.
                        if ((width + widthChange) < WidthTHESHOLD)
                            deltaHorizontal = -(BeginRect.Width - WidthTHESHOLD);
                        else
                            deltaHorizontal = widthChange;
                        if ((Segment is IDesignerEx))
                        {
                            if (deltaHorizontal < 0)
                            {
                                // roomLeft is the scaled left edge's distance from the host's left
                                // side.
                                var roomLeft = Segment.Left.Value - designerItem.ActualWidth * (Segment.ScaleX.Value - 1) / 2;
                                deltaHorizontal = deltaHorizontal > -roomLeft ? deltaHorizontal : (-roomLeft);
                            }
                        }

                        width += deltaHorizontal;
                        // At 0 degrees Left moves by -deltaHorizontal and Top is unchanged; at 90
                        // degrees both move by -deltaHorizontal/2.
                        left = left - deltaHorizontal + deltaHorizontal / 2 - (deltaHorizontal / 2) * cosAngle;
                        top -= (deltaHorizontal / 2) * sinAngle;
                        break;

                    case System.Windows.HorizontalAlignment.Right:
                        if ((width + widthChange) < WidthTHESHOLD)
                            deltaHorizontal = -(BeginRect.Width - WidthTHESHOLD);
                        else
                            deltaHorizontal = widthChange;

                        if (Segment is IDesignerEx)
                        {
                             // roomRight is the space between the scaled right edge and the host's
                             // width.
                             var roomRight = (Segment as IDesignerEx).HostWidth - (designerItem.ActualWidth * (Segment.ScaleX.Value + 1) / 2 + Segment.Left.Value);
                            deltaHorizontal = deltaHorizontal < -roomRight ? -roomRight : deltaHorizontal;
                        }

                        width += deltaHorizontal;
                        // At 0 degrees Left and Top are unchanged; at 90 degrees Left moves by
                        // -deltaHorizontal/2 and Top by +deltaHorizontal/2.
                        left = left - deltaHorizontal / 2 + (deltaHorizontal / 2) * cosAngle;
                        top += (deltaHorizontal / 2) * sinAngle;
                        break;
                    default:
                        break;
                }
                // All four bounds are written even for edge thumbs, so the model always matches
                // the computed rectangle.
                Segment.Height.Value =  height;
                Segment.Width.Value= width;
                Segment.Left.Value= left;
                Segment.Top.Value= top;

                // Scale is measured against InitHeight and InitWidth; a zero there would give NaN
                // or infinity, and the code writes 1 in that case.
                double scaleY = Segment.Height.Value / Segment.InitHeight;
                Segment.ScaleY.Value = double.IsNaN(scaleY)|| double.IsInfinity(scaleY) ? 1 : scaleY;
                double scaleX = Segment.Width.Value/ Segment.InitWidth;
                Segment.ScaleX.Value = double.IsNaN(scaleX) || double.IsInfinity(scaleX)? 1 : scaleX;

            }
            // Handled is set even when designerItem is null and nothing changed.
            e.Handled = true;
        }

        /// <summary>
        /// Ends a drag-path resize. It closes the undo transaction, clears the text resize state,
        /// removes the adorner, may send EditOnTrack, and then passes the segment to
        /// SetIDesigneablePreviewAss.
        /// </summary>
        void ResizingItemDragCompleted(object sender, DragCompletedEventArgs e)
        {
            //Record action END
            undoTransaction.Dispose();
            undoTransaction = null;

            if (Segment is SegmentText)
            {
                Segment.operateState.Value = OperateState.None;
                (Segment as SegmentText).IsResizeing = false;
            }

            if (adorner != null)
            {
                AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(_host);
                if (adornerLayer != null)
                {
                    adornerLayer.Remove(adorner);
                }

                adorner = null;
            }

            // EditOnTrack, with a null InitSourceParam, is sent only when the editing item is a
            // MediaExtensionItem other than a VideoTextItem and its state is not Mosaic.
            if (TrackItem.EditingItem.Value is MediaExtensionItem && !(TrackItem.EditingItem.Value is VideoTextItem)
                && TrackItem.EditingItem.Value.State.Value != EditState.Mosaic)
            {
                MessageBus.Current.SendMessage((InitSourceParam)null, "EditOnTrack");
            }
            AssCommon.SetIDesigneablePreviewAss(Segment);


        }

        /// <summary>
        /// The lower bound is always 0.1. The upper bound is the fraction of the current width up
        /// to the watermark's Right (Left thumb) or beyond its Left (Right thumb). Example: width
        /// 200 and watermark Left 50 with a Right thumb give (0.1, 0.75).
        /// </summary>
        public Tuple<double,double> ScaleRange(System.Windows.HorizontalAlignment alignment)
        {
            switch(alignment)
            {
                case  System.Windows.HorizontalAlignment.Left:
                    return new Tuple<double, double>(0.1, (oldwatermark.Right / Segment.Width.Value));
                case System.Windows.HorizontalAlignment.Right:
                    return new Tuple<double, double>(0.1, ((1 - oldwatermark.Left / Segment.Width.Value)));   
                default:
                    return new Tuple<double, double>(0.1, 1);
            }
        }

        /// <summary>
        /// Vertical counterpart, using the watermark's Bottom or Top against the current Height.
        /// </summary>
        public Tuple<double, double> ScaleRange(System.Windows.VerticalAlignment alignment)
        {
            switch (alignment)
            {
                case System.Windows.VerticalAlignment.Top:
                    return new Tuple<double, double>(0.1, (oldwatermark.Bottom / Segment.Height.Value));
                case System.Windows.VerticalAlignment.Bottom:
                    return new Tuple<double, double>(0.1, ((1 - oldwatermark.Top / Segment.Height.Value)));
                default:
                    return new Tuple<double, double>(0.1, 1);

            }
        }
    }


    /// <summary>
    /// Text style values captured in BeginResize, so that every delta scales from the start of the
    /// resize rather than from the previous delta's result.
    /// </summary>
    class SegmentBackup
    {
        public double FrontSize { get; set; }

        public double StrokeThickness { get; set; }

        public double SecondStrokeThickness { get; set; }

        public double ShadowDistance { get; set; }

    }
  }
