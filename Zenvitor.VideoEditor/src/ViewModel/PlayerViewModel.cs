/*
 * Drives snapping guides and save-status text for a player canvas. InitPointList must run first to
 * fill the guide coordinates from the canvas size and the other items. CamparePoint or
 * CamparePointWithAngle then shift a dragged rectangle's top-left corner so an edge, midpoint or
 * rotated sample point lands on a guide within 10 units, and publish which guide lines to show and
 * where through the reactive thickness and visibility properties. ClearGuide hides the lines
 * afterward. ShowSaveTip maps a save state to localized status text on the UI dispatcher, and the
 * language handler rebuilds that text when the language changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.Model;
using static Zenvitor.VideoEditor.Services.PlayerService;
using Zenvitor.VideoEditor.SubtitleEdit;
using log4net;
using Newtonsoft.Json;
using ReactiveUI.Fody.Helpers;
using Color = System.Drawing.Color;
using FontFamily = System.Windows.Media.FontFamily;
using Size = System.Windows.Size;
using System.Windows.Media;

namespace Zenvitor.VideoEditor.ViewModel
{
    internal partial class PlayerViewModel : ReactiveObjectEx
    {
        private readonly Size DefaultEmptySize;
        private readonly PlayerServer _playerServer;

        /// <summary>
        /// Read-only; Fody weaves it to report the latest value of an observable pipeline.
        /// </summary>
        [ObservableAsProperty]
        public Size PlayingSize { get; }

        [ReactiveUI.Fody.Helpers.ObservableAsProperty]
        public PlayerServer PlayerServer { get; }

        /// <summary>
        /// Only the top margin is used: it places the horizontal guide line at the snapped Y
        /// coordinate.
        /// </summary>
        [Reactive]
        public Thickness HorizontalLineThickness { get; set; }

        /// <summary>
        /// Only the left margin is used: it places the vertical guide line at the snapped X
        /// coordinate.
        /// </summary>
        [Reactive]
        public Thickness VerticalLineThickness { get; set; }

        [Reactive]
        public bool HorizontalLineVisibility { get; set; }

        [Reactive]
        public bool VerticalLineVisibility { get; set; }

        /// <summary>
        /// Snap targets in canvas units, filled by InitPointList and kept out of JSON along with
        /// the save-status members below.
        /// </summary>
        [JsonIgnore]
        public List<int> HorizontalPointYList { get; set; }
        [JsonIgnore]
        public List<int> VerticalPointXList { get; set; }

        /// <summary>
        /// Canvas size defaults to 1280 by 720 until reassigned.
        /// </summary>
        [Reactive]
        public double PlayWidth { get; set; } = 1280;
        [Reactive]
        public double PlayHeight { get; set; } = 720;

        /// <summary>
        /// 0 means no tip, 1 a fresh save and 2 a recent save with its time; ShowSaveTip maps each
        /// to text.
        /// </summary>
        [JsonIgnore]
        [Reactive]
        public int SaveState { get; set; }
        [Reactive]
        [JsonIgnore]
        public string SaveStateShow { get; set; }

        [Reactive]
        [JsonIgnore]
        public bool IsSaveIconShow { get; set; }

        /// <summary>
        /// Short time text captured when state 2 is shown, reused on a language change so the
        /// displayed time stays the same.
        /// </summary>
        [JsonIgnore]
        public string SaveTime { get; set; }

        /// <summary>
        /// Rebuilds both guide lists from scratch, reusing existing list objects. Canvas edges and
        /// center come first, then each segment's top, middle and bottom and its left, middle and
        /// right, truncated to int; duplicates are kept. For a 1280 by 720 canvas with no segments
        /// the result is Y 0, 360, 720 and X 0, 640, 1280. Always returns true.
        /// </summary>
        public bool InitPointList(List<IDesigneable> segments, Size size)
        {
            HorizontalPointYList = HorizontalPointYList == null ? new List<int>() : HorizontalPointYList;
            VerticalPointXList = VerticalPointXList == null ? new List<int>() : VerticalPointXList;

            HorizontalPointYList.Clear();
            VerticalPointXList.Clear();
            HorizontalPointYList.Add(0);
            VerticalPointXList.Add(0);
            // The cast binds before the division, so a height of 721 gives 721 / 2 = 360 by
            // integer truncation.
            HorizontalPointYList.Add((int)size.Height / 2);
            VerticalPointXList.Add((int)size.Width / 2);
            HorizontalPointYList.Add((int)size.Height);
            VerticalPointXList.Add((int)size.Width);

            segments.ForEach(item =>
            {
                HorizontalPointYList.Add((int)item.Top.Value);
                HorizontalPointYList.Add((int)item.Top.Value+ (int)item.Height.Value / 2);
                HorizontalPointYList.Add((int)item.Top.Value + (int)item.Height.Value);
                VerticalPointXList.Add((int)item.Left.Value);
                VerticalPointXList.Add((int)item.Left.Value + (int)item.Width.Value / 2);
                VerticalPointXList.Add((int)item.Left.Value + (int)item.Width.Value);
            });
            return true;
        }

        /// <summary>
        /// Snaps an unrotated rectangle by its top-left corner. If the lists were never built it
        /// returns the original corner with lineShow false; otherwise lineShow reports whether
        /// either axis snapped.
        /// </summary>
        public Point CamparePoint(Rect itemRect, out bool lineShow)
        {
            Point point = new Point(itemRect.Left, itemRect.Top);

            // Top, middle and bottom edges paired with their offsets from the top, so a matched
            // edge can be turned back into a top coordinate.
            List<double> heightList = new List<double>() { itemRect.Top, itemRect.Top + itemRect.Height / 2, itemRect.Top + itemRect.Height };
            List<double> widthList = new List<double>() { itemRect.Left, itemRect.Left + itemRect.Width / 2, itemRect.Left + itemRect.Width };
            List<double> heightSubtractionList = new List<double>() { 0, itemRect.Height / 2, itemRect.Height };
            List<double> widthSubtractionList = new List<double>() { 0, itemRect.Width / 2, itemRect.Width };

            bool isHasH = false;
            bool isHasV = false;
            if (HorizontalPointYList == null || VerticalPointXList == null)
            {
                lineShow = false;
                return point;
            }
            // The break only leaves the guide scan; a later edge that also matches overwrites the
            // earlier result, so bottom wins over middle and middle over top. Example: top 352 and
            // height 100 against guides 0, 360, 720 snaps the top to 360, giving Y 360 and a line
            // at 360.
            for (int i = 0; i < heightList.Count; i++)
            {
                foreach (var item in HorizontalPointYList)
                {
                    // Tolerance is 10 units either side, inclusive, compared after truncating the
                    // edge to int.
                    if ((int)heightList[i] <= item + 10 && (int)heightList[i] >= item - 10)
                    {
                        isHasH = true;
                        point.Y = item - heightSubtractionList[i];
                        // Thickness is only written on a match; when nothing matches the old value
                        // remains and only the visibility flag below hides the line.
                        HorizontalLineThickness = new Thickness(0, item, 0, 0);
                        break;
                    }
                }
            }

            for (int i = 0; i < widthList.Count; i++)
            {
                foreach (var item in VerticalPointXList)
                {
                    if ((int)widthList[i] <= item + 10 && (int)widthList[i] >= item - 10)
                    {
                        isHasV = true;
                        point.X = item - widthSubtractionList[i];
                        VerticalLineThickness = new Thickness(item, 0, 0, 0);
                        break;
                    }
                }
            }

            HorizontalLineVisibility  = isHasH;
            VerticalLineVisibility = isHasV;
            lineShow = isHasH || isHasV;
            return point;
        }

        /// <summary>
        /// Rotation-aware variant: sample points are rotated around the rectangle's center, and the
        /// corner is shifted by the distance from the matching rotated point to its guide, so the
        /// whole rotated shape moves by the same offset.
        /// </summary>
        public Point CamparePointWithAngle(Rect itemRect, double angle, out bool lineShow)
        {
            Point point = new Point(itemRect.Left, itemRect.Top);
            if (HorizontalPointYList == null || VerticalPointXList == null)
            {
                lineShow = false;
                return point;
            }

            bool isHasH = false;
            bool isHasV = false;
            Point centerPoint = new Point(itemRect.Left + itemRect.Width / 2, itemRect.Top + itemRect.Height / 2);

            List<Point> pointList = new List<Point>();
            // An exact multiple of 360, including zero and negatives since -360 % 360 is 0 in C#,
            // uses only four samples: top-left, left middle, bottom-right and top middle; any
            // other angle uses all four corners and four edge midpoints.
            if (angle % 360 == 0)
            {
                pointList.AddRange(new List<Point>
                {
                    new Point(itemRect.Left,itemRect.Top),
                    new Point(itemRect.Left,itemRect.Top+itemRect.Height / 2),
                    new Point(itemRect.Left+itemRect.Width,itemRect.Top+itemRect.Height),
                    new Point(itemRect.Left + itemRect.Width / 2,itemRect.Top)

                });
            }
            else
            {
                pointList.AddRange(new List<Point>
                {
                    new Point(itemRect.Left,itemRect.Top),
                    new Point(itemRect.Left,itemRect.Top+itemRect.Height / 2),
                    new Point(itemRect.Left,itemRect.Top+itemRect.Height),
                    new Point(itemRect.Left+itemRect.Width,itemRect.Top),
                    new Point(itemRect.Left+itemRect.Width,itemRect.Top+itemRect.Height / 2),
                    new Point(itemRect.Left+itemRect.Width,itemRect.Top+itemRect.Height),
                    new Point(itemRect.Left+itemRect.Width / 2,itemRect.Top),
                    new Point(itemRect.Left+itemRect.Width / 2,itemRect.Top+itemRect.Height)
                });
            }

            List<Point> rotatePointList = pointList.Select(item => AssCommon.GetRotatePoint(item, centerPoint, angle)).ToList();
            // The center is added after rotation because rotating it about itself would not move
            // it.
            rotatePointList.Add(centerPoint);

            // Guides form the outer loop and the flag blocks later matches, so the first guide in
            // list order wins, then the first sample point for that guide.
            foreach (var itemY in HorizontalPointYList)
            {
                foreach (var rotatePoint in rotatePointList)
                {
                    if (!isHasH && (int)rotatePoint.Y <= itemY + 10 && (int)rotatePoint.Y >= itemY - 10)
                    {
                        isHasH = true;
                        point.Y = point.Y + itemY - rotatePoint.Y;
                        HorizontalLineThickness = new Thickness(0, itemY, 0, 0);
                    }
                }
            }

            // Example at angle 0 with left 630, width 100 and X guides 0, 640, 1280: guide 640
            // matches the top-left X 630, so X becomes 630 + 640 - 630 = 640.
            foreach (var itemX in VerticalPointXList)
            {
                foreach (var rotatePoint in rotatePointList)
                {
                    if (!isHasV && (int)rotatePoint.X <= itemX + 10 && (int)rotatePoint.X >= itemX - 10)
                    {
                        isHasV = true;
                        point.X = point.X + itemX - rotatePoint.X;
                        VerticalLineThickness = new Thickness(itemX, 0, 0, 0);
                    }
                }
            }
            HorizontalLineVisibility = isHasH;
            VerticalLineVisibility = isHasV;
            lineShow = isHasH || isHasV;
            return point;
        }

        /// <summary>
        /// Hides both lines without touching their positions or the snap lists.
        /// </summary>
        public void ClearGuide()
        {
            HorizontalLineVisibility = false;
            VerticalLineVisibility = false;
        }

        #region private method

        /// <summary>
        /// Runs on the application dispatcher and does nothing when there is no current
        /// Application.
        /// </summary>
        private void ShowSaveTip(int saveState)
        {
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
              {
                  switch (saveState)
                  {
                      case 0:
                          SaveStateShow = "";
                          IsSaveIconShow = false;
                          break;
                      case 1:
                          IsSaveIconShow = true;
                          SaveStateShow = LanguageManager.Instance["save_success"];
                          // A thread-pool task waits five seconds after the success text appears
                          // and then sets SaveState to 2.
                          Task.Run(() =>
                          {

                              Thread.Sleep(5000);
                              SaveState = 2;
                          });
                          break;
                      case 2:
                          IsSaveIconShow = true;
                          // The time is taken when state 2 is shown, not when the save happened.
                          SaveTime = DateTime.Now.ToShortTimeString();
                          SaveStateShow = $"{LanguageManager.Instance["recently_saved"]} {SaveTime}";
                          break;
                      // Unknown states clear the text but leave the icon flag as it was.
                      default:
                          SaveStateShow = "";
                          break;
                  }
              }));
        }

        /// <summary>
        /// Only state 2 is rebuilt, reusing the stored SaveTime; other states keep their current
        /// text.
        /// </summary>
        private void LanguageManager_LanguageChanged(LanguageInfo lang)
        {
            SaveStateShow = SaveState == 2 ? $"{LanguageManager.Instance["recently_saved"]} {SaveTime}" : SaveStateShow;
        }
        #endregion
    }
}
