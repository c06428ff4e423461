/*
 * Keeps one shared list of subtitle items that mirrors the current project's subtitle track, and
 * provides the commands that edit it from each item's text box. The constructor wires three
 * key-handling commands: a split at the caret, and merges with the next or previous item on Delete
 * or Backspace. Each command changes the track inside RunWithOutUndo, calls SourceRefresh to
 * rebuild Items from the track, and refocuses the text box after a short timer. View is a sorted
 * view over Items, and SubtitleListBox lets the class scroll the on-screen list.
 * InsertSubtitleCommandImpl sizes a new item to the free gap at the playhead and gives it the
 * current subtitle style.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.ViewModel;
using Newtonsoft.Json;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using ReactiveUI;
using ReactiveUI.Events;
using ReactiveUI.Fody.Helpers;
using log4net;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Model.Export;
using System.IO;
using System.Windows.Media.Animation;
using System.Reactive;
using Zenvitor.VideoEditor.View;
using Zenvitor.VideoEditor.SubtitleEdit;

namespace Zenvitor.VideoEditor.Model.Track
{
    /// <summary>
    ///     SubtitleSource
    /// </summary>
    internal class SubtitleSource
    {
        [JsonIgnore]
        public static bool IsSegementStyleChange { get; set; } = true;

        /// <summary>
        /// Backing field for Instance; stays null until the first read of Instance.
        /// </summary>
        private static SubtitleSource _instance;
        /// <summary>
        /// Shared object created on first read. The constructor is public, so other instances can
        /// exist, but SetSubtitlePath and GetCurrentDescriptionStyle always write the default style
        /// through this shared instance.
        /// </summary>
        public static SubtitleSource Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new SubtitleSource();
                }
                return _instance;
            }
        }
        /// <summary>Gets the ProjectCaptionTrack;if null will create.</summary>
        /// <value>The ProjectCaptionTrack.</value>
        [JsonIgnore]
        public SubtitleTrack CurrentTextTrack => OutputMedia.Current.Value.Items.OfType<SubtitleTrack>()
            .FirstOrDefault();

        /// <summary>
        /// Selects the TextItem passed as its parameter; see CurrentSubtitleCommandImpl.
        /// </summary>
        [JsonIgnore]
        public ReactiveUI.ReactiveCommand<object, System.Reactive.Unit> CurrentSubtitleCommand { get; }
        [JsonIgnore]
        public ReactiveUI.ReactiveCommand<object, System.Reactive.Unit> InsertSubtitleCommand { get; }


        /// <summary>
        /// The Reactive attribute makes the Fody weaver raise a property change notification on
        /// every set.
        /// </summary>
        [Reactive,JsonIgnore]
        public TextItem CurrentSubtitleEditor { get; set; }

        /// <summary>
        /// The SubtitleCut, SubtitleDelete and SubtitleBackspace commands come from property
        /// initializers, which run before this body, so they exist when they are subscribed here.
        /// </summary>
        public SubtitleSource()
        {
            CurrentSubtitleCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(CurrentSubtitleCommandImpl);
            InsertSubtitleCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(InsertSubtitleCommandImpl);

            // Splits one subtitle item in two at the caret of the text box passed as the
            // parameter, dividing the duration in proportion to the text length on each side.
            SubtitleCutCommand.Subscribe((obj) =>
            {
                if (obj != null)
                {
                    App.ActionManager.RunWithOutUndo(() => 
                    {
                        var textBox = obj as TextBox;
                        var subtitleItem = textBox.DataContext as SubtitleItem;
                        int caretIndex = textBox.CaretIndex;
                        double _realityDuration = (double)(subtitleItem.Duration.Value);
                        // A split needs text on both sides, so a caret at 0 or at the end only
                        // puts the caret back.
                        if (textBox.CaretIndex > 0 && textBox.CaretIndex < textBox.Text.Length)
                        {
                            BehaviorHelper.FunctionUsing.SetData("text_quick_operate", "Shit_Enter");
                            string _left = textBox.Text.Substring(0, textBox.CaretIndex);
                            string _right = textBox.Text.Substring(textBox.CaretIndex, textBox.Text.Length - textBox.CaretIndex);

                            // Example: text "abcdef", caret 2, duration 4 seconds gives "ab" and
                            // "cdef", left = Round(4 * 2 / 6, 3) = 1.333 and right = 2.667
                            // seconds.
                            double _leftDuration = Math.Round(_realityDuration * (_left.Length * 1d / (_left.Length + _right.Length)), 3);
                            double _rightDtation = _realityDuration - _leftDuration;
                            // A piece under 0.1 second cancels the split. The tip flag goes false
                            // then true, so a change to true occurs even when it was already true.
                            if (_leftDuration < 0.1 || _rightDtation < 0.1)
                            {
                                subtitleItem.IsQuickTipShow = false;
                                subtitleItem.IsQuickTipShow = true;
                                return;
                            }
                            // Seconds times frame rate gives the width in track units. At 25 fps,
                            // 1.333 and 2.667 seconds become 33.325 and 66.675.
                            double _leftTrackWidth = _leftDuration * Convert.ToDouble(Model.Track.TrackBasedObject.FrameRate.Value);
                            double _rightTrackWidth = _rightDtation * Convert.ToDouble(Model.Track.TrackBasedObject.FrameRate.Value);
                            subtitleItem.TrackWidth.Value = _leftTrackWidth;
                            (subtitleItem.DescriptionBase.Value as DescriptionText).Items.OfType<SegmentText>().FirstOrDefault().Text.Value = _left;

                            SubtitleTrack _subtitleTrack = OutputMedia.Current.Value?.Items.OfType<SubtitleTrack>().FirstOrDefault();

                            // A JSON round trip copies the item, style included, so the right half
                            // is a separate object that keeps the same look.
                            SubtitleItem _rightSubtitleItem = subtitleItem.JsonToString().JsonFromString<SubtitleItem>();
                            (_rightSubtitleItem.DescriptionBase.Value as DescriptionText).Items.OfType<SegmentText>().FirstOrDefault().Text.Value = _right;
                            _rightSubtitleItem.TrackLeft.Value = subtitleItem.TrackLeft.Value + _leftTrackWidth;
                            _rightSubtitleItem.TrackWidth.Value = _rightTrackWidth;

                            // The right half starts where the shortened left half now ends, so the
                            // two pieces cover the old span with no gap.
                            _subtitleTrack.AddItemToTrack(_rightSubtitleItem, false, subtitleItem.TrackLeft.Value + _leftTrackWidth);
                            AssCommon.SetPreviewAss(_rightSubtitleItem);
                            SourceRefresh();
                            // The list is rebuilt by SourceRefresh, so the caret is put back 100
                            // ms later on the UI dispatcher, through the item's own text box.
                            Observable.Timer(TimeSpan.FromMilliseconds(100)).ObserveOnUIDispatcher().Subscribe(p=> 
                            {
                                subtitleItem.SubtitleTextBox.Focus();
                                subtitleItem.SubtitleTextBox.CaretIndex = caretIndex;
                            });
                        }
                        else
                        {
                            // Resets the caret at the same index; the text is not changed.
                            textBox.CaretIndex = caretIndex;
                        }
                       
                    
                    });
                }
              
            });

            // Handles Delete. With the caret at the end and nothing selected, it merges the next
            // item into this one. Otherwise it deletes the selection or the character after the
            // caret.
            SubtitleDeleteCommand.Subscribe((obj) => {
                App.ActionManager.RunWithOutUndo(() => 
                {
                    var textBox = obj as TextBox;
                    var subtitleItem = textBox.DataContext as SubtitleItem;
                    int caretIndex = textBox.CaretIndex;

                    // Applies only when the caret is at or past the end of the text and nothing is
                    // selected.
                    if (textBox.CaretIndex >= textBox.Text.Length && textBox.SelectedText.Length==0)
                    {
                        BehaviorHelper.FunctionUsing.SetData("text_quick_operate", "Shit_Delete");
                        SubtitleTrack _subtitleTrack = OutputMedia.Current.Value?.Items.OfType<SubtitleTrack>().FirstOrDefault();
                        // Picks the next item: the one with the smallest TrackLeft that is greater
                        // than this item's TrackLeft.
                        SubtitleItem _rightSubtitleItem = _subtitleTrack.Items.OfType<SubtitleItem>().Where(o => o.TrackLeft.Value > subtitleItem.TrackLeft.Value).OrderBy(o => o.TrackLeft.Value).FirstOrDefault();
                       
                        if (_rightSubtitleItem != null)
                        {
                            var _selfSegmentText = (subtitleItem.DescriptionBase.Value as DescriptionText).Items.OfType<SegmentText>().FirstOrDefault();
                            var _rightSegmentText = (_rightSubtitleItem.DescriptionBase.Value as DescriptionText).Items.OfType<SegmentText>().FirstOrDefault();
                            // Appends the next item's text and adds its width. Any gap between the
                            // two items is not added, so the merged item ends where the two widths
                            // sum to.
                            _selfSegmentText.Text.Value += _rightSegmentText.Text.Value;
                            subtitleItem.TrackWidth.Value += _rightSubtitleItem.TrackWidth.Value;
                            _subtitleTrack.Items.Remove(_rightSubtitleItem);
                            AssCommon.SetPreviewAss(subtitleItem);
                            SourceRefresh();
                            Observable.Timer(TimeSpan.FromMilliseconds(100)).ObserveOnUIDispatcher().Subscribe(p => 
                            {
                                subtitleItem.SubtitleTextBox.Focus();
                                subtitleItem.SubtitleTextBox.CaretIndex = caretIndex;
                            });
                            return;
                        }
                    }
                    else if (textBox.SelectedText.Length>0)
                    {
                        // After removing the selection, the caret goes to where the selection
                        // started.
                        caretIndex = textBox.SelectionStart;
                        textBox.Text = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength);
                    }
                    else
                    {
                        // Removes the one character right after the caret; the caret index stays
                        // the same.
                        textBox.Text = textBox.Text.Remove(textBox.CaretIndex, 1);
                    }
                    textBox.CaretIndex = caretIndex; 
                    
                });
            });
            // Handles Backspace. With the caret at 0 and nothing selected, it merges the previous
            // item into this one. Otherwise it deletes the selection or the character before the
            // caret.
            SubtitleBackspaceCommand.Subscribe((obj) => {
                App.ActionManager.RunWithOutUndo(() => 
                {
                    var textBox = obj as TextBox;
                    var subtitleItem = textBox.DataContext as SubtitleItem;
                    int caretIndex = textBox.CaretIndex;
                    if (textBox.CaretIndex == 0 && textBox.SelectedText.Length == 0)
                    {
                        BehaviorHelper.FunctionUsing.SetData("text_quick_operate", "Backspace");
                        SubtitleTrack _subtitleTrack = OutputMedia.Current.Value?.Items.OfType<SubtitleTrack>().FirstOrDefault();
                        // Picks the previous item: the one with the largest TrackLeft that is less
                        // than this item's TrackLeft.
                        SubtitleItem _leftSubtitleItem = _subtitleTrack.Items.OfType<SubtitleItem>().Where(o => o.TrackLeft.Value < subtitleItem.TrackLeft.Value).OrderByDescending(o => o.TrackLeft.Value).FirstOrDefault();
                        if (_leftSubtitleItem != null)
                        {
                            var _selfSegmentText = (subtitleItem.DescriptionBase.Value as DescriptionText).Items.OfType<SegmentText>().FirstOrDefault();
                            var _leftSegmentText = (_leftSubtitleItem.DescriptionBase.Value as DescriptionText).Items.OfType<SegmentText>().FirstOrDefault();
                            // The caret goes to the join point. If the previous text is "Hi ", the
                            // caret lands at index 3, just before this item's own text.
                            caretIndex = _leftSegmentText.Text.Value.Length;
                            _selfSegmentText.Text.Value = _leftSegmentText.Text.Value + _selfSegmentText.Text.Value;
                            // This item takes over the previous item's start and adds its width.
                            // The previous item is then removed from the track.
                            subtitleItem.TrackLeft.Value = _leftSubtitleItem.TrackLeft.Value;
                            subtitleItem.TrackWidth.Value += _leftSubtitleItem.TrackWidth.Value;
                            _subtitleTrack.Items.Remove(_leftSubtitleItem);
                            AssCommon.SetPreviewAss(subtitleItem);
                            SourceRefresh();
                            subtitleItem.IsSelected.Value = false;
                            Observable.Timer(TimeSpan.FromMilliseconds(100)).ObserveOnUIDispatcher().Subscribe(p => 
                            {
                                subtitleItem.SubtitleTextBox.Focus();
                                subtitleItem.SubtitleTextBox.CaretIndex = caretIndex;
                            });
                            return;
                        }
                    }
                    else if (textBox.SelectedText.Length > 0)
                    {
                        // After removing the selection, the caret goes to where the selection
                        // started.
                        caretIndex = textBox.SelectionStart;
                        textBox.Text = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength);
                    }
                    else
                    {
                        // Removes the character before the caret and moves the caret back one
                        // place.
                        caretIndex = textBox.CaretIndex - 1;
                        textBox.Text = textBox.Text.Remove(textBox.CaretIndex - 1, 1);
                        
                    }
                    textBox.CaretIndex = caretIndex;

                });
            });

            // The default view of Items, sorted by TrackLeftOrder ascending, gives the order of
            // the list whatever order Items was filled in.
            View = CollectionViewSource.GetDefaultView(Items);
            SortDescription sortByTrackLeftOrder = new SortDescription
            {
                PropertyName = "TrackLeftOrder",
                Direction = ListSortDirection.Ascending
            };

            View.SortDescriptions.Add(sortByTrackLeftOrder);
        }
        /// <summary>
        /// Copy of the subtitle track's items; SourceRefresh rebuilds it from the track.
        /// </summary>
        public ReactiveCollection<TrackItem> Items { get; set; } = new ReactiveCollection<TrackItem>();
        [Reactive,JsonIgnore]
        public bool IsListSelected { get; set; } = true;
        [JsonIgnore]
        public string SubtitlePath { get; set; } = Path.Combine(App.ResourceDir, @"avs\text\style\SubtitleStyle1.json");
        [JsonIgnore]
        public string SizeType { get; set; } = "169";
        /// <summary>
        /// Picks the subtitle style file that matches the aspect ratio of the rendering size, with
        /// "169" as the fallback.
        /// </summary>
        public void SetSubtitlePath()
        {
            SizeType = "169";
            var previewSize = OutputMedia.Current.Value.RenderingSize;
        
            if (previewSize.Width > 0 && previewSize.Height > 0)
            {
                // Width divided by height, rounded to 3 places. 1920x1080 gives 1.778, which maps
                // to "169". 1080x1920 gives 0.5625, which Math.Round's default to-even rounding
                // turns into 0.562, which maps to "916".
                var _ratio = Math.Round(previewSize.Width / previewSize.Height, 3);
                switch(_ratio)
                {
                    case 1.778:
                        SizeType = "169";break;
                    case 1.333:
                        SizeType = "43";break;
                    case 0.562:
                        SizeType = "916"; break;
                    case 1:
                        SizeType = "11"; break;
                    case 2.333:
                        SizeType = "219"; break;
                    case 0.75:
                        SizeType = "34"; break;
                    case 0.857:
                        SizeType = "67"; break;
                    default:
                        SizeType = "169";break;
                }
            }
           
            SubtitlePath = Path.Combine(App.ResourceDir, @"avs\text\" + SizeType.ToString() + "Subtitle.json");
            // Clears the cached default style, so GetCurrentDescriptionStyle works it out again
            // for the new size.
            Instance.DefultDescriptionTextStyle = null;
        }
        /// <summary>
        /// Set by callers to force the next SourceRefresh or SubtitleMoveRefresh to run; both clear
        /// it when they run.
        /// </summary>
        [JsonIgnore]
        public static bool IsRefresh { get; set; } = false;
        /// <summary>
        /// Rebuilds Items from the first subtitle track of the current media, then re-sorts the
        /// view.
        /// </summary>
        public void SourceRefresh()
        {
            // Rebuilds when the counts differ, when IsRefresh is set, or when both hold exactly
            // one item, since same counts otherwise skip the rebuild.
            if (Items.Count != OutputMedia.Current.Value.Items.OfType<SubtitleTrack>().FirstOrDefault().Items.Count || IsRefresh
                ||(Items.Count==1 && OutputMedia.Current.Value.Items.OfType<SubtitleTrack>().FirstOrDefault().Items.Count==1))
            {
                IsRefresh = false;
                Items.Clear();
                // Takes a ToList snapshot of the track's items and adds it through the scheduler
                // of the ReactiveProperty collection.
                Items.AddRangeOnScheduler(OutputMedia.Current.Value.Items.OfType<SubtitleTrack>().FirstOrDefault().Items.ToList());
                View.Refresh();
            }
        }
        /// <summary>
        /// Re-sorts the view without rebuilding Items, then redraws the subtitle preview
        /// synchronously on the UI dispatcher.
        /// </summary>
        public void SourceRefresh1()
        {
            View.Refresh();
            Application.Current.Dispatcher.Invoke(() => AssCommon.SetPreviewAss(false, false));
        }
        /// <summary>
        /// Opens the editor for the first selected item of the subtitle track. If nothing is
        /// selected, it passes null to the command.
        /// </summary>
        public void SelectedEdit()
        {
            TrackItem _selectedItem = CurrentTextTrack.Items.FirstOrDefault(o=>o.IsSelected.Value);
            ViewModelLocator.Instance.AreaOperating.EditCommand.Execute(_selectedItem).Subscribe();
        }
        /// <summary>
        /// Only when the editing flyout is open on a SubtitleItem and IsRefresh is set: it re-sorts
        /// the list and scrolls the selected entry into view.
        /// </summary>
        public void SubtitleMoveRefresh()
        {
            if (FlyoutContainer.Instance.IsOpen && IsRefresh && FlyoutContainer.Instance.DataContext is SubtitleItem subtitleItem)
            {
                IsRefresh = false;
                View.Refresh();
                if (SubtitleListBox != null)
                {
                    SubtitleListBox.ScrollIntoView(SubtitleListBox.SelectedItem);
                }
            }
        }
        /// <summary>
        /// UpdateLayout runs before ScrollIntoView, so the list's item containers are up to date
        /// when the scroll target is found.
        /// </summary>
        public void SubtitleRefresh(SubtitleItem subtitleItem)
        {
            if (FlyoutContainer.Instance.IsOpen && FlyoutContainer.Instance.DataContext is SubtitleItem && SubtitleListBox != null && Items.Contains(subtitleItem))
            {
                SubtitleListBox.UpdateLayout();
                SubtitleListBox.ScrollIntoView(subtitleItem);
            }
        }
        /// <summary>
        /// Returns the style for new subtitles: the first item's description if there is one,
        /// otherwise the cached default, otherwise the style read from the default description
        /// file.
        /// </summary>
        public DescriptionBase GetCurrentDescriptionStyle()
        {
            if (Items.Count >= 1)
            {
                // Caches the first item's description even when the return below is skipped. A
                // description that is not a DescriptionText caches null.
                SubtitleSource.Instance.DefultDescriptionTextStyle = Items[0].DescriptionBase.Value as DescriptionText;
                if (Items[0].DescriptionBase.Value != null)
                {
                    return Items[0].DescriptionBase.Value;
                }

            }
            if (SubtitleSource.Instance.DefultDescriptionTextStyle == null)
            {
                return DescriptionText.GetDefultDescriptionFile();
            }
            return SubtitleSource.Instance.DefultDescriptionTextStyle;
        }
        /// <summary>
        /// Set from outside to the list control that shows View; every use checks it for null.
        /// </summary>
        [JsonIgnore]
        public ListBox SubtitleListBox { get; set; }
        [JsonIgnore]
        public DescriptionText DefultDescriptionTextStyle { get; set; }
      
        
        /// <summary>
        /// Inserts an empty subtitle at the playhead, sized to the free gap there, and records
        /// which part of the UI asked for it.
        /// </summary>
        private async Task InsertSubtitleCommandImpl(object observer, CancellationToken token)
        {
            await UIExt.SafeInvokeAsync(Application.Current, new Action(() =>
             {
                // The media duration before the insert; if it changes afterwards, the state is set
                // to AddSubtitle.
                var frontDuration = OutputMedia.Current.Value.Duration.Value;
                AssCommon.SubtitleState = SubtitleEdit.SubtitleState.Switch;
                var strPara = (observer ?? "").ToString();
                switch (strPara)
                {
                    //从编辑器插入字幕
                    case "editor":
                    case "material":
                    case "areaOperate":
                        BehaviorHelper.FunctionUsing.SetData("insert_subtitle_btn", strPara);
                        break;
                    default:
                        break;
                }

                SubtitleTrack textTrack = OutputMedia.Current.Value?.Items.OfType<SubtitleTrack>().FirstOrDefault();
                double pointPosition = ViewModelLocator.Instance.AreaOperating.PointPosition;
                // Keeps the items that cover the playhead or start after it, ordered by start.
                var itemsFromPlayhead = textTrack.Items.Where(o => (o.TrackLeft.Value <= pointPosition && (o.TrackLeft.Value + o.TrackWidth.Value) >= pointPosition) || (o.TrackLeft.Value >= pointPosition)).OrderBy(o => o.TrackLeft.Value).ToList();
                double trackWidth = 0d;
                // Finds the first gap after the playhead. Example: playhead 100, items [50,150)
                // and [200,300). The first item covers 100, so the width stays 0. At i = 1 the gap
                // is 200 - 150 = 50.
                for (int i = 0; i < itemsFromPlayhead.Count; i++)
                {
                    if (i == 0)
                    {
                        if (itemsFromPlayhead[0].TrackLeft.Value > pointPosition)
                        {
                            trackWidth = itemsFromPlayhead[0].TrackLeft.Value - pointPosition;
                        }
                    }
                    else
                    {
                        // The width is set only while still 0; the loop stops at the first
                        // positive width.
                        if (trackWidth == 0)
                        {
                            trackWidth = itemsFromPlayhead[i].TrackLeft.Value - (itemsFromPlayhead[i - 1].TrackLeft.Value + itemsFromPlayhead[i - 1].TrackWidth.Value);
                        }
                        if (trackWidth > 0)
                        { break; }
                    }
                }

                App.ActionManager.RunWithOutUndo(() =>
                {
                    // Copies the current style through a JSON round trip, so changing it below
                    // does not affect the item it came from.
                    DescriptionText defDescStyle = (SubtitleSource.Instance.GetCurrentDescriptionStyle()).JsonToString().JsonFromString<DescriptionText>();
                    for (int i = 0; i < defDescStyle.Items.Count; i++)
                    {
                        if (defDescStyle.Items[i] is SegmentText)
                        {
                            // The alignment point is saved before the resets and applied again
                            // afterwards with CopyMoving.
                            Point _alignmentPoint = ((SegmentText)defDescStyle.Items[i]).AlignmentPoint;
                            var _segmentText = defDescStyle.Items[i] as SegmentText;
                            _segmentText.MotionProperty.Value = null;
                            _segmentText.TrackType = TrackType.Subtitle;
                            _segmentText.Alignment.Value = HorizontalAlignment.Center;
                            _segmentText.Text.Value = "";
                            _segmentText.CopyStyle((SegmentText)defDescStyle.Items[i]);
                            _segmentText.CopyMoving(_alignmentPoint);
                        }
                    }
                    defDescStyle.TrackType = TrackType.Subtitle;
                    var textItem = (SubtitleItem)TrackItem.CreateTrackItem(TrackType.Subtitle, defDescStyle);
                    // Default width is the title time in seconds times the frame rate, for example
                    // 3 s at 25 fps = 75.
                    double defaultTrackWidth = Setting.Instance.TitleTime.TotalSeconds * System.Convert.ToDouble(Model.Track.TrackBasedObject.FrameRate.Value);
                    // The gap width is used only if it is positive and no larger than the default.
                    // In the example above, 50 < 75, so the width is 50.
                    textItem.TrackWidth.Value = ((trackWidth <= 0 || (trackWidth > defaultTrackWidth)) ? defaultTrackWidth : trackWidth);
                    // IsLoadTimeline is false while the item is added and set back to true right
                    // after.
                    OperatingViewModel.IsLoadTimeline = false;
                    textTrack.AddItemToTrack(textItem, ViewModelLocator.Instance.AreaOperating.PointPosition);
                    var _logStr = $"InsertSubtitleCommandImpl  {OutputMedia.Current.Value.Duration.Value} , {frontDuration}";
                    AnotarLogger.Info(_logStr);
                    OperatingViewModel.IsLoadTimeline = true;
                    SourceRefresh();
                    // Clears the cached ASS text before the preview is built again for the new
                    // item.
                    MediaLib.SetCacheAss("");
                    AssCommon.SetPreviewAss(textItem);
                    if (OutputMedia.Current.Value.Duration.Value != frontDuration)
                    {
                        AssCommon.SubtitleState = SubtitleEdit.SubtitleState.AddSubtitle;
                        _logStr = $"InsertSubtitleCommandImpl  SubtitleState.AddSubtitle";
                        AnotarLogger.Info(_logStr);
                    }
                    // Inserts from the material panel or the area opener open the editor at once
                    // with focus. The timeline is located 170 ms later; an "editor" insert locates
                    // it at once.
                    if (strPara == "material" || strPara == "areaOperate")
                    {
                        //当点击文字类型时，获取焦点
                        ViewModelLocator.Instance.AreaOperating.IsSubtitleFouce = true;
                        ViewModelLocator.Instance.AreaOperating.EditCommand.Execute(textItem).Subscribe();
                        Observable.Timer(TimeSpan.FromMilliseconds(170)).ObserveOnUIDispatcher().Subscribe(p =>
                        {
                            MessageBus.Current.SendMessage(new LocateTrackPara(textTrack, textItem), "LocateTrack");
                        });
                    }
                    else
                    {
                        MessageBus.Current.SendMessage(new LocateTrackPara(textTrack, textItem), "LocateTrack");
                    }

                }); GlobalVariable.TrackSizeAdjusting();
            }), token);
        }
        
        /// <summary>
        /// Runs SelectThisCommand on the UI thread. A parameter that is not a TextItem is passed on
        /// as null.
        /// </summary>
        private async Task CurrentSubtitleCommandImpl(object observer, CancellationToken token) => await UIExt.SafeInvokeAsync(Application.Current, new Action(() => {
            TrackItem.SelectThisCommand.Execute(observer as TextItem).Subscribe();
        }), token);

        /// <summary>
        /// After a subtitle is deleted while the editor is open, this moves editing to a neighbour,
        /// or closes the editor when the track is empty.
        /// </summary>
        public void DeleteSubtitleOperate(double selectedTrackLeft)
        {
            if (FlyoutContainer.Instance.IsOpen)
            {
                // With no subtitles left, it stops editing, clears the designer and closes the
                // flyout on the UI thread.
                if (OutputMedia.Current.Value.Items.OfType<SubtitleTrack>().FirstOrDefault().Items.Count() == 0)
                {
                    //取消本次的操作后，还原
                    Application.Current?.SafeInvoke(action =>
                    {
                        ViewModelLocator.Instance.AreaOperating.TryEditing(false);
                        ViewModelLocator.Instance.WindowMain.DesignerSource.Value = null;
                        Zenvitor.VideoEditor.View.FlyoutContainer.Instance.IsOpen = false;
                    });
                    return;
                }
                // First choice is the nearest item that starts before the deleted position. Only
                // if there is none does it take the nearest item that starts after.
                TrackItem _rightTrack = OutputMedia.Current.Value.Items.OfType<SubtitleTrack>().FirstOrDefault().Items.Where(o => o.TrackLeft.Value < selectedTrackLeft).OrderByDescending(o => o.TrackLeft.Value).FirstOrDefault();
                if (_rightTrack != null)
                {
                    ViewModelLocator.Instance.AreaOperating.IsSubtitleFouce = true;
                    ViewModelLocator.Instance.AreaOperating.EditCommand.Execute(_rightTrack).Subscribe();
                    return;
                }
                else
                {
                    _rightTrack= OutputMedia.Current.Value.Items.OfType<SubtitleTrack>().FirstOrDefault().Items.Where(o => o.TrackLeft.Value > selectedTrackLeft).OrderBy(o => o.TrackLeft.Value).FirstOrDefault();
                    if (_rightTrack != null)
                    {
                        ViewModelLocator.Instance.AreaOperating.IsSubtitleFouce = true;
                        ViewModelLocator.Instance.AreaOperating.EditCommand.Execute(_rightTrack).Subscribe();
                    }
                }
            }
        }


        /// <summary>
        /// ReactiveProperty commands; the constructor subscribes to them, and each takes the item's
        /// TextBox as its parameter.
        /// </summary>
        [JsonIgnore]
        public ReactiveCommand<object> SubtitleCutCommand { get; set; } = new ReactiveCommand<object>();
        [JsonIgnore]
        public ReactiveCommand<object> SubtitleDeleteCommand { get; set; } = new ReactiveCommand<object>();
        [JsonIgnore]
        public ReactiveCommand<object> SubtitleBackspaceCommand { get; set; } = new ReactiveCommand<object>();
        /// <summary>
        /// Sorted view over Items, set in the constructor; it raises a change notification when
        /// replaced.
        /// </summary>
        [JsonIgnore, Reactive]
        public  ICollectionView View { get;  set; }

        /// <summary>
        /// Logger for the duration messages written by InsertSubtitleCommandImpl.
        /// </summary>
        private static readonly ILog AnotarLogger = LogManager.GetLogger(typeof(Model.Track.SubtitleSource));
    }
}
