/*
 * Represents a subtitle clip on the timeline. It wraps a DescriptionText whose SegmentText items
 * hold the text and its style, and keeps CurrentSegment pointed at the segment being edited.
 * Subscriptions are set up in the constructor, or in OnDeserialized1 for a deserialized item, and
 * watch that segment's style, text and movement as well as the clip's own placement. Style edits
 * are copied to the other segments on the current text track, and the ASS preview cache is rebuilt
 * for the subtitle under the playhead. The commands apply a style template to every subtitle, save
 * the current style, and insert a new subtitle at the playhead sized to fit the free gap there.
 * The static IsReplaceStylng flag is shared by all instances and keeps template application from
 * being replayed through the per-edit style propagation.
 */
using Zenvitor.Media.AVS;
using Zenvitor.VideoEditor.Annotations;
using Zenvitor.VideoEditor.Helper;
using static Zenvitor.VideoEditor.Helper.BehaviorHelper;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.SubtitleEdit;
using Zenvitor.VideoEditor.View;
using Zenvitor.VideoEditor.ViewModel;
using Newtonsoft.Json;
using Reactive.Bindings.Extensions;
using System;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Zenvitor.VideoEditor.Globals;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Zenvitor.VideoEditor.Model.Track
{
    using Reactive.Bindings;
    /// <summary>
    /// A subtitle track item. Its style edits are applied to the other subtitle segments, so all
    /// subtitles on the track keep one look and one horizontal centre.
    /// </summary>
    class SubtitleItem : TextItem
    {
        /// <summary>
        /// The segment whose style and position act as the source for every other subtitle segment.
        /// It follows DescriptionText.Current whenever that reports a non-null item.
        /// </summary>
        [JsonIgnore]
        public ReactiveProperty<SegmentText> CurrentSegment { get; set; } = new ReactiveProperty<SegmentText>();

        /// <summary>
        /// Not marked JsonIgnore, so it is serialized with the item. Render fills it only while it
        /// is blank, so one path is kept across renders.
        /// </summary>
        public string CacheName { get; set; }

        /// <summary>
        /// Is false only while the constructor's IsSelected handler calls SubtitleTextBox.Focus(),
        /// and is true at every other time.
        /// </summary>
        [JsonIgnore]
        public bool IsExecuteSelect { get; set; } = true;

        #region TextTime

        private string _textTime;

        [JsonIgnore]
        [Reactive]
        public string TextTime
        {
            get { return _textTime; }
            set { this.RaiseAndSetIfChanged(ref _textTime, value); }
        }
        #endregion

        #region TrackLeftOrder

        private double _trackLeftOrder;

        [Reactive]
        [JsonIgnore]
        public double TrackLeftOrder
        {
            get { return _trackLeftOrder; }
            set { this.RaiseAndSetIfChanged(ref _trackLeftOrder, value); }
        }
        #endregion
        #region Command
        [JsonIgnore]
        public ReactiveCommand<object, System.Reactive.Unit> InsertSubtitleCommand { get; }
        [JsonIgnore]
        public ReactiveCommand<object, System.Reactive.Unit> ApplyTextStyle { get; }
        /// <summary>
        /// Set by the view. SetStyleListBoxLocation does nothing while it is null.
        /// </summary>
        [JsonIgnore]
        public ListBox StyleListBox { get; set; }
        [JsonIgnore]
        public ReactiveCommand<object, System.Reactive.Unit> SubtitleTextBoxLoadCommand { get; }
        [JsonIgnore]
        public ReactiveCommand<object, System.Reactive.Unit> SaveTemplateCommand { get; }
        /// <summary>
        /// Set by the view. When it is still null at selection time, IsSetTextBoxFouce is raised so
        /// that focus can be applied later.
        /// </summary>
        [JsonIgnore]
        public TextBox SubtitleTextBox { get; set; }

        private TrackItem _currentSubtitleEditor;
        [Reactive]
        [JsonIgnore]
        public TrackItem CurrentSubtitleEditor
        {
            get { return _currentSubtitleEditor; }
            set { this.RaiseAndSetIfChanged(ref _currentSubtitleEditor, value); }
        }

        private bool _isQuickTipShow;

        [Reactive]
        [JsonIgnore]
        public bool IsQuickTipShow
        {
            get { return _isQuickTipShow; }
            set { this.RaiseAndSetIfChanged(ref _isQuickTipShow, value); }
        }

        [JsonIgnore]
        public bool IsSetTextBoxFouce { get; set; }

        [JsonIgnore]
        public static bool IsReplaceStylng { get; set; }

        [JsonIgnore]
        public ICollectionView View { get; set; }
        #endregion

        #region Constructors



        /// <summary>
        /// Passes a null description. CurrentSegment then stays unset until OnDeserialized1 runs.
        /// </summary>
        public SubtitleItem() : this(null) { }

        protected internal SubtitleItem([NotNull] DescriptionBase descriptionBase) : base(descriptionBase)
        {
            // Marks the item and all of its SegmentText items as subtitles, so they are treated as
            // subtitle track content rather than plain text.
            IsSubtitle = true;
            if (descriptionBase != null)
            {
                DescriptionBase.Value.TrackType = TrackType.Subtitle;
                (descriptionBase as DescriptionText).Items.OfType<SegmentText>().ForEach(o=>o.TrackType=TrackType.Subtitle);
            }
            // Each command is registered with Disposer, so disposing the item tears the commands
            // down.
            InsertSubtitleCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(InsertSubtitleCommandImpl).DisposeWith(Disposer);
            ApplyTextStyle = ReactiveUI.ReactiveCommand.CreateFromTask<object>(SubtitleStyleCommandImpl).DisposeWith(Disposer);
            SubtitleTextBoxLoadCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(SubtitleTextBoxLoadCommandImpl).DisposeWith(Disposer);
            SaveTemplateCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(SaveTemplateCommandImpl).DisposeWith(Disposer);

            if (descriptionBase is DescriptionText desc)
            {
                // Keeps CurrentSegment in step with the description's current item. Null
                // notifications are ignored, so the last segment stays selected.
                desc.Current.Subscribe(item =>
                {
                    if (item != null)
                    {
                        CurrentSegment.Value = item as SegmentText;
                    }
                });
                // Falls back to the first SegmentText when Current has not already supplied one.
                if (CurrentSegment.Value==null)
                    CurrentSegment.Value =
                        desc.Items.FirstOrDefault(p => p is SegmentText) as
                            SegmentText;
            }

            
            // Style properties are watched in several groups. A change to any watched value
            // re-runs TextStyleChange, which then decides whether this item is the one being
            // edited. WhenAnyValue also emits once as soon as each chain resolves.
            this.WhenAnyValue(

                o => o.CurrentSegment.Value.FontFamily.Value,
                o => o.CurrentSegment.Value.FontSize.Value,
                o => o.CurrentSegment.Value.SolidBrush.Value,
                o => o.CurrentSegment.Value.IsBold.Value,
                o => o.CurrentSegment.Value.IsItalic.Value,
                o => o.CurrentSegment.Value.IsUnderline.Value,
                o => o.CurrentSegment.Value.TextOpacity.Value)
                .Subscribe(k =>
                {
                    TextStyleChange();
                }).DisposeWith(Disposer);

            this.WhenAnyValue(
                o => o.CurrentSegment.Value.BackgroundDataStyle.BackgroundOpacity.Value,
                o => o.CurrentSegment.Value.BackgroundDataStyle.BackgroundColor.Value,
                o => o.CurrentSegment.Value.TextSpace.Value,
                o => o.CurrentSegment.Value.LineSpace.Value,
                o => o.CurrentSegment.Value.Angle.Value
                )
                .Subscribe(k =>
                {
                    TextStyleChange();
                }).DisposeWith(Disposer);

            this.WhenAnyValue(
                o => o.CurrentSegment.Value.BackgroundDataStyle.ShowBackground.Value,
                o => o.CurrentSegment.Value.ShadowDataStyle.ShowShadow.Value,
                o => o.CurrentSegment.Value.ShadowDataStyle.ShadowDistance.Value,
                o => o.CurrentSegment.Value.ShadowDataStyle.ShadowColor.Value,
                o => o.CurrentSegment.Value.ShadowDataStyle.ShadowFuzzy.Value,
                o => o.CurrentSegment.Value.ShadowDataStyle.ShadowAngle.Value)
                .Subscribe(k =>
                {
                    TextStyleChange();
                }).DisposeWith(Disposer);

            this.WhenAnyValue(
             o => o.CurrentSegment.Value.StrokeDataStyle.ShowStroke.Value,
               o => o.CurrentSegment.Value.StrokeDataStyle.StrokeThickness.Value,
               o => o.CurrentSegment.Value.StrokeDataStyle.Stroke.Value,
               o => o.CurrentSegment.Value.StrokeDataStyle.StrokeOpacity.Value)
               .Subscribe(k =>
               {
                   TextStyleChange();
               }).DisposeWith(Disposer);

            this.WhenAnyValue(
                o => o.CurrentSegment.Value.ShadowDataStyle.ShadowOpacity.Value,
               o => o.CurrentSegment.Value.SecondStrokeDataStyle.ShowStroke.Value,
               o => o.CurrentSegment.Value.SecondStrokeDataStyle.StrokeThickness.Value,
               o => o.CurrentSegment.Value.SecondStrokeDataStyle.Stroke.Value,
               o => o.CurrentSegment.Value.SecondStrokeDataStyle.StrokeOpacity.Value)
                .Subscribe(k =>
                {
                    TextStyleChange();
                }).DisposeWith(Disposer);

            // When a drag of the current segment ends (IsMoving becomes false), every other
            // segment on the current text track takes its horizontal centre and top, and then the
            // ASS preview is refreshed for this item.
            this.WhenAnyValue(x => x.CurrentSegment.Value.IsMoving.Value)
             .Subscribe(moving =>
             {
                 if (!moving)
                 {
                     SubtitleSource.Instance.CurrentTextTrack.Items.ForEach(o =>
                     {
                         (o.DescriptionBase.Value as DescriptionText).Items.OfType<SegmentText>().ForEach(p =>
                         {
                             if (p != CurrentSegment.Value)
                             {
                                 p.AlignmentByHorizonCenter(CurrentSegment.Value.HorizontalCenterPoint);
                                 p.AlignmentByVerticalTop(CurrentSegment.Value.Top.Value);
                             }
                         });
                     });

                     AssCommon.SetPreviewAss(this, true);
                 }
             }).DisposeWith(Disposer);

            // Relays segment text changes as a change of this item's Text property, so bindings on
            // Text refresh. It does nothing while the description is null.
            this.WhenAnyValue(x => x.CurrentSegment.Value.Text.Value)
               .Subscribe(observer =>
               {
                   if (this.DescriptionBase.Value != null)
                   {
                       this.RaisePropertyChanged(nameof(Text));
                   }
               }).DisposeWith(Disposer);
            // On selection this item becomes the current subtitle editor. If the text box exists
            // it is focused immediately; otherwise the focus request is recorded in
            // IsSetTextBoxFouce.
            IsSelected.Subscribe(observer =>
            {
                if (observer)
                {
                    CurrentSubtitleEditor = this;
                    if (SubtitleTextBox != null)
                    {
                        IsExecuteSelect = false;
                        IsSetTextBoxFouce = false;
                        SubtitleTextBox.Focus();
                        IsExecuteSelect = true;
                    }
                    else
                    {
                        IsSetTextBoxFouce = true;
                    }
                }
            });
            (this.WhenAnyValue(observer => observer.TrackLeft.Value,
                observer => observer.TrackWidth.Value))
                .Subscribe(
                    o =>
                    {
                        // TrackLeft and TrackWidth are in frames, and dividing by the frame rate
                        // gives seconds. The last field is the leftover fraction of a second times
                        // the rate, which is a frame number. For example, at 25 fps with TrackLeft
                        // 60 and TrackWidth 40, the start is 2.4 s, giving "00:00:02.10", and the
                        // end is 4.0 s, giving "00:00:04.00".
                        TrackLeftOrder = this.TrackLeft.Value;
                        var rate = Convert.ToDouble(TrackBasedObject.FrameRate.Value);
                        var startPosition = this.TrackLeft.Value/rate;
                        var endPosition = (this.TrackLeft.Value + this.TrackWidth.Value)/rate;
                        TimeSpan start = TimeSpan.FromSeconds(startPosition);
                        TimeSpan end = TimeSpan.FromSeconds(endPosition);
                        string beginTime = $"{(int)start.TotalHours:00}:{start.Minutes:00}:{start.Seconds:00}.{(startPosition - Math.Floor(startPosition)) * rate:00}";
                        string endTime = $"{(int)end.TotalHours:00}:{end.Minutes:00}:{end.Seconds:00}.{(endPosition - Math.Floor(endPosition)) * rate:00}";
                        TextTime = $"{beginTime} {"- "}{endTime}";
                    }).DisposeWith(Disposer);


        }

        [OnDeserialized]
        public void OnDeserialized1(StreamingContext context)
        {
            // The base handler runs first, so DescriptionBase is restored before it is read below.
            base.OnDeserialized(context);
            if (DescriptionBase != null)
            {
                var descriptionText = DescriptionBase.Value as DescriptionText;
                descriptionText.Items.OfType<SegmentText>().ForEach(o => o.TrackType = TrackType.Subtitle);
                // Unlike the constructor, this picks the first SegmentText before subscribing, so
                // a later non-null Current overrides it.
                CurrentSegment.Value = descriptionText.Items.FirstOrDefault(p => p is SegmentText) as SegmentText;
                descriptionText.Current.Subscribe(item =>
                {
                    if (item != null)
                    {
                        CurrentSegment.Value = item as SegmentText;
                    }
                });
            }
        }
        #endregion
        /// <summary>
        /// Acts only when this item is the subtitle editor or the designer's editing item, has a
        /// current segment and a description, and no template is being applied. Several items can
        /// watch the same properties, so the first check keeps the work to the edited item.
        /// </summary>
        private void TextStyleChange()
        {
            var item = SubtitleSource.Instance.CurrentSubtitleEditor;
            if (CurrentSegment.Value != null && (this == SubtitleSource.Instance.CurrentSubtitleEditor ||
                                                 this == TrackItem.TrackDesignerSource.Value?.CurrentEditingItem))
            {
                if (this.DescriptionBase.Value != null && !IsReplaceStylng)
                {
                    // Copies the edited segment's style to every other segment on the current text
                    // track and re-centres them horizontally on it. The edited segment itself is
                    // skipped.
                    SubtitleSource.Instance.CurrentTextTrack.Items.ForEach(o =>
                    {
                        (o.DescriptionBase.Value as DescriptionText).Items.OfType<SegmentText>().ForEach(p =>
                        {
                            if (p != CurrentSegment.Value)
                            {
                                p.CopyStyle(CurrentSegment.Value, false);
                                p.AlignmentByHorizonCenter(CurrentSegment.Value.HorizontalCenterPoint);
                            }
                        });
                    });
                    if (TrackItem.TrackDesignerSource.Value != null && TrackItem.TrackDesignerSource.Value.CurrentEditingItem is SubtitleItem)
                    {
                        AssCommon.IsSubtitleRefresh = true;
                    }
                    // Finds the first subtitle whose span holds the playhead. The start is
                    // inclusive and the end exclusive, so with TrackLeft 100 and TrackWidth 50 it
                    // matches positions 100 to 149. The result is null when no subtitle covers the
                    // playhead.
                    var subtitleAtPlayhead =
                         SubtitleSource.Instance.Items.Where(
                                                    o =>
                                                        o.TrackLeft.Value <= ViewModelLocator.Instance.AreaOperating.PointPosition &&
                                                        o.TrackLeft.Value + o.TrackWidth.Value >
                                                        ViewModelLocator.Instance.AreaOperating.PointPosition).FirstOrDefault();
                    // If the designer is showing that subtitle, the designer's whole cache is
                    // rebuilt; otherwise only that subtitle's cache is rebuilt.
                    if (TrackItem.TrackDesignerSource.Value?.SourceItems.Contains(subtitleAtPlayhead) == true)
                    {
                        AssCommon.SetCacheAss(TrackItem.TrackDesignerSource.Value, false);
                    }
                    else
                    {
                        AssCommon.SetCacheAss2(subtitleAtPlayhead, false, false);
                    }
                }
            }
        }

        /// <summary>
        /// Applies the TextStyle passed as the command parameter to all subtitles on the UI
        /// dispatcher. IsReplaceStylng stays set for the whole change, so the style notifications
        /// raised by the copies do not feed back into TextStyleChange.
        /// </summary>
        private async Task SubtitleStyleCommandImpl(object observer, CancellationToken token)
        {
            await System.Windows.Application.Current.SafeInvokeAsync(() =>
            {
                if (CurrentSegment.Value != null && this.DescriptionBase.Value != null)
                {
                    IsReplaceStylng = true;
                    var selectStyleItem = observer as TextStyle;
                    //选择模板和更换字体会改变这个属性
                    CurrentSegment.Value.SelectedTextStyle.Value =
                        SegmentBase.TextStyles.FirstOrDefault(style => style.Name == selectStyleItem.Name);
                    //选择模板是修改项目样式模板
                    SubtitleSource.Instance.Items.ForEach(o =>
                    {
                        (o.DescriptionBase.Value as DescriptionText).Name = selectStyleItem.Name;
                        (o.DescriptionBase.Value as DescriptionText).Items.OfType<SegmentText>().ForEach(p =>
                        {
                            p.CopyStyle(selectStyleItem, false);
                            // The matching entry in SegmentBase.TextStyles is found by name, so it
                            // is null when no entry has that name.
                            p.SelectedTextStyle.Value =
                                SegmentBase.TextStyles.FirstOrDefault(style => style.Name == selectStyleItem.Name);
                        });
                    });
                    // The default style is created from the current description style when it is
                    // missing, so that it can be restyled below and later read by
                    // InsertSubtitleCommandImpl.
                    if (SubtitleSource.Instance.DefultDescriptionTextStyle == null)
                    {
                        SubtitleSource.Instance.DefultDescriptionTextStyle = SubtitleSource.Instance.GetCurrentDescriptionStyle() as DescriptionText;
                    }
                    SubtitleSource.Instance.DefultDescriptionTextStyle.Items.ForEach(p =>
                    {
                        (p as SegmentText).CopyStyle(selectStyleItem, false);
                        (p as SegmentText).SizeAlignmentAdjust(false);
                        (p as SegmentText).AlignmentByHorizonCenter(CurrentSegment.Value.HorizontalCenterPoint);
                    });
                    var IsRefreshStyle = false;
                    // Stores the chosen style name under the current SizeType: "169", "43", "916"
                    // or "11". Any other value stores nothing. ConfigFiles is saved only when a
                    // stored name actually changed.
                    switch (SubtitleSource.Instance.SizeType)
                    {
                        case "169":
                            if (ConfigFiles.SubtitleStyle169Name != selectStyleItem.Name)
                            {
                                ConfigFiles.SubtitleStyle169Name = selectStyleItem.Name;
                                IsRefreshStyle = true;
                            }
                            break;
                        case "43":
                            if (ConfigFiles.SubtitleStyle43Name != selectStyleItem.Name)
                            {
                                ConfigFiles.SubtitleStyle43Name = selectStyleItem.Name;
                                IsRefreshStyle = true;
                            }
                            break;
                        case "916":
                            if (ConfigFiles.SubtitleStyle916Name != selectStyleItem.Name)
                            {
                                ConfigFiles.SubtitleStyle916Name = selectStyleItem.Name;
                                IsRefreshStyle = true;
                            }
                            break;
                        case "11":
                            if (ConfigFiles.SubtitleStyle11Name != selectStyleItem.Name)
                            {
                                ConfigFiles.SubtitleStyle11Name = selectStyleItem.Name;
                                IsRefreshStyle = true;
                            }
                            break;
                    }
                    if (IsRefreshStyle)
                    {
                        ConfigFiles.Save();
                    }
                    SubtitleSource.Instance.Items.ForEach(o =>
                    {
                        //这个里面要处理折行
                        (o.DescriptionBase.Value as DescriptionText).Items.OfType<SegmentText>().ForEach(p =>
                        {
                            // Runs after all styles and the config are updated, so size and
                            // alignment are computed with the final style.
                            p.SizeAlignmentAdjust(true);
                            p.AlignmentByHorizonCenter(CurrentSegment.Value.HorizontalCenterPoint);
                        });
                    });

                    var subtitleAtPlayhead =
                     SubtitleSource.Instance.Items.Where(
                                                o =>
                                                    o.TrackLeft.Value <= ViewModelLocator.Instance.AreaOperating.PointPosition &&
                                                    o.TrackLeft.Value + o.TrackWidth.Value >
                                                    ViewModelLocator.Instance.AreaOperating.PointPosition).FirstOrDefault();
                    if (TrackItem.TrackDesignerSource.Value?.SourceItems.Contains(subtitleAtPlayhead) == true)
                    {
                        AssCommon.SetCacheAss(TrackItem.TrackDesignerSource.Value, false);
                    }
                    else
                    {
                        AssCommon.SetCacheAss2(subtitleAtPlayhead, false, false);
                    }

                    // This flag is set on every template change, whatever the designer is editing,
                    // unlike in TextStyleChange.
                    AssCommon.IsSubtitleRefresh = true;
                    // The flag is cleared 200 ms later on the UI dispatcher rather than at once,
                    // so notifications that arrive during that window are still suppressed.
                    Observable.Timer(TimeSpan.FromMilliseconds(200)).ObserveOnUIDispatcher().Subscribe(p =>
                    {
                        IsReplaceStylng = false;
                    });
                }
            }, token, DispatcherPriority.Normal);
        }

        private async Task SubtitleTextBoxLoadCommandImpl(object observer, CancellationToken token)
        {
            await System.Windows.Application.Current.SafeInvokeAsync(() =>
            {
                if (observer == null) return;
                var act = observer as System.Windows.Interactivity.InvokeCommandAction;

            }, token, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Saves the current description's style as a template, then selects and scrolls to the
        /// last entry in SegmentBase.SubtitleStyles.
        /// </summary>
        private async Task SaveTemplateCommandImpl(object observer, CancellationToken token)
        {
           await System.Windows.Application.Current.SafeInvokeAsync(() =>
            {
                FunctionUsing.SetData("style_save", "1");

                var StyleName = Guid.NewGuid().ToString();
                (this.DescriptionBase.Value as DescriptionText).SaveStyle();

                SetStyleListBoxLocation();
            }, token, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Inserts a new subtitle at the playhead. Its length fills the first free gap at or after
        /// the playhead, limited to the configured title time.
        /// </summary>
        private async Task InsertSubtitleCommandImpl(object observer, CancellationToken token)
        {
            await System.Windows.Application.Current.SafeInvokeAsync(
                () =>
               {
                   if (this.CurrentSegment.Value == null) return;
                   var subtitleTrack = Model.Export.OutputMedia.Current.Value?.Items.OfType<SubtitleTrack>().FirstOrDefault();
                   var position = ViewModelLocator.Instance.AreaOperating.PointPosition;
                   // Precedence makes this read (covers the playhead) || (starts at or after it).
                   // Since the end test uses >=, a clip ending exactly at the playhead counts as
                   // covering it.
                   var itemsFromPlayhead =
                               subtitleTrack.Items.Where(
                                   o =>
                                       o.TrackLeft.Value <= position &&
                                       o.TrackLeft.Value + o.TrackWidth.Value >= position || o.TrackLeft.Value >= position)
                                   .OrderBy(o => o.TrackLeft.Value).ToList();
                       double trackWidth=0;
                       // If the first clip starts after the playhead, the gap is its start minus
                       // the playhead. Otherwise the gap between consecutive clips is used. For
                       // example, with the playhead at 100, clips [90, width 20] and [150, width
                       // 30] give 150 - 110 = 40. A negative gap from overlapping clips is kept,
                       // so no later gap is measured.
                       for (int i = 0; i < itemsFromPlayhead.Count; i++)
                       {
                           if (i == 0)
                           {
                               if (itemsFromPlayhead[0].TrackLeft.Value > position)
                               {
                                   trackWidth = itemsFromPlayhead[0].TrackLeft.Value - position;
                               }
                           }
                           else
                           {
                               if (trackWidth == 0)
                               {
                                   trackWidth = itemsFromPlayhead[i].TrackLeft.Value - (itemsFromPlayhead[i - 1].TrackLeft.Value + itemsFromPlayhead[i - 1].TrackWidth.Value);
                               }
                               if (trackWidth > 0)
                               {
                                   break;
                               }
                           }
                       }
                       SubtitleItem textItem = null;
                       // Opening a project clears the default style read below; it is taken
                       // from the current style again, as applying a template does.
                       if (SubtitleSource.Instance.DefultDescriptionTextStyle == null)
                       {
                           SubtitleSource.Instance.DefultDescriptionTextStyle = SubtitleSource.Instance.GetCurrentDescriptionStyle() as DescriptionText;
                       }
                       App.ActionManager.RunWithOutUndo(() =>
                       {
                           // The new description is read back from the current style's JSON. Type
                           // names are written so that segment subclasses can be restored.
                           var desc =
                                         SubtitleSource.Instance.GetCurrentDescriptionStyle()
                                             .JsonToString(true, true, Formatting.None, DefaultValueHandling.Ignore, TypeNameHandling.All)
                                             .JsonFromString<DescriptionText>(null, DefaultValueHandling.Ignore);
                           // Counts SegmentText items only, so the n-th text segment here pairs
                           // with the n-th text segment of the default style.
                           int textIndex = 0;
                           for (int i = 0; i < desc.Items.Count; i++)
                           {
                               if (desc.Items[i] is SegmentText)
                               {
                                   (desc.Items[i] as SegmentText).Text.Value = "subtitle";
                                   // This takes the horizontal centre from the default style's
                                   // SegmentText at the same place among the SegmentText items.
                                   // The default style must hold at least as many SegmentText
                                   // items as this one.
                                   var horizonCenter =SubtitleSource.Instance.DefultDescriptionTextStyle.Items.OfType<SegmentText>().ToList()[textIndex++].HorizontalCenterPoint;
                                   (desc.Items[i] as SegmentText).AlignmentByHorizonCenter(horizonCenter);
                                   (desc.Items[i] as SegmentText).Motion = TextWarterMarkMoTionType.None;
                                   (desc.Items[i] as SegmentText).MotionDuration = 0;
                                   (desc.Items[i] as SegmentText).Alignment.Value = HorizontalAlignment.Center;
                               }
                           }

                           desc.TrackType = TrackType.Subtitle;
                           // Built inside RunWithOutUndo. The item is added to the track after
                           // that call.
                           textItem = (SubtitleItem)CreateTrackItem(TrackType.Subtitle, desc);
                           // The default length in frames is the title time in seconds times the
                           // frame rate, for example 3 s at 25 fps gives 75. A gap of zero or
                           // less, or one longer than this, falls back to it. The 40-frame gap
                           // above stays 40.
                           var signgleSectionDuration = Setting.Instance.TitleTime.TotalSeconds *
                                                        Convert.ToDouble(TrackBasedObject.FrameRate.Value);
                           textItem.TrackWidth.Value = trackWidth <= 0 || trackWidth > signgleSectionDuration
                               ? signgleSectionDuration
                               : trackWidth;
                       });

                       // Placed at the playhead, then the subtitle source is refreshed so that the
                       // new item is listed.
                       subtitleTrack.AddItemToTrack(textItem,ViewModelLocator.Instance.AreaOperating.PointPosition);
                       SubtitleSource.Instance.SourceRefresh();
               }, token, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Selects whichever style is last in SegmentBase.SubtitleStyles and scrolls the list box
        /// to it.
        /// </summary>
        public void SetStyleListBoxLocation()
        {
            if (StyleListBox != null)
            {
                var item = SegmentBase.SubtitleStyles.LastOrDefault();
                item.IsSelected.Value = true;
                StyleListBox?.ScrollIntoView(item);
            }
        }

        #region Override

        /// <summary>
        /// A null size means the output's rendering size. Each item is rendered through
        /// Dispatcher.Invoke, which waits for the UI thread, so rendering is finished when the loop
        /// returns.
        /// </summary>
        public override void Render(Size? size = null)
        {
            size = size ?? OutputMedia.Current.Value.RenderingSize;
            if (this.DescriptionBase.Value is DescriptionText desc)
            {
                desc.Items.ForEach(item =>
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        VideoDeisgner.Render(item, size ?? OutputMedia.Current.Value.RenderingSize, true);
                    });
                });
                // A temp .ass path with a new GUID is assigned only once, so later renders reuse
                // the same cache file name.
                if (string.IsNullOrWhiteSpace(CacheName))
                    CacheName = $"{App.TempDir}\\VideoDesigner{Guid.NewGuid().ToString()}.ass";
            }
        }
        public override TimeLine ToTimeLine(Size size, TimeLine timeLine, bool isTrackMuted = false, bool isOutput = false)
        {
            // Always uses a full preview and forwards the muted flag. The output flag is not
            // passed on.
            return GenerateTimeLine(PreviewType.Full, size, timeLine, isTrackMuted);
        }
        #endregion

        #region Methods

        protected TimeLine GenerateTimeLine(PreviewType previewType, Size size, TimeLine timeLine, bool isTrackMuted = false)
        {
            // Every text segment's maximum height is capped 20 below the rendering height, for
            // example 1060 for a 1080-pixel-high output.
            var items = (DescriptionBase.Value as DescriptionText).Items.OfType<SegmentText>();
            items.ForEach(o =>
            {
                o.MaxHeight.Value = OutputMedia.Current.Value.RenderingSize.Height - 20;
            });
            // In any non-default edit state the item clears its text contexts. Both paths hand
            // back the timeline unchanged.
            if (State.Value != default(EditState))
            {
                TextContexts = new SubVideoContext[0];
                return timeLine;
            }
            return timeLine;
        }

        #endregion
    }
}
