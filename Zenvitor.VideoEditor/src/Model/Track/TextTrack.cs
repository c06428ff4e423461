/*
 * Text track that turns its text items into subtitle video contexts for a timeline and drives the
 * ASS subtitle preview. ToTimeLine renders each visible, positioned text item and appends the
 * collected contexts to the timeline's sub-video array. The static ToSetTimeLine optionally adds
 * an ASS context built from the cache file for output. It then refreshes the preview according to
 * the shared SubtitleState, resets that state and the preview type, and appends the ASS contexts.
 * Drop renders dragged items and refreshes the preview before the base drop logic runs.
 */
using Zenvitor.VideoEditor.SubtitleEdit;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Threading;
using Newtonsoft.Json;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.ViewModel;
using System.IO;
using ReactiveUI.Fody.Helpers;

namespace Zenvitor.VideoEditor.Model.Track
{
    internal class TextTrack : Track<TextItem>
    {
        /// <summary>
        /// Rebuilt on every ToTimeLine call and excluded from JSON.
        /// </summary>
        [JsonIgnore]
        public List<SubVideoContext> TextVideoContexts;

        [IgnoreDataMember]
        public override TrackType Type
        {
            get { return TrackType.Text; }
        }

        [IgnoreDataMember]
        public override int MaxTrackCount
        {
            get { return 3; }
        }

        [Reactive, JsonIgnore]
        public bool IsVip { get; set; }

        public override TimeLine ToTimeLine(Size size, TimeLine timeLine, bool isTrackMuted = false, bool isOutput = false)
        {
            // A hidden track adds nothing and returns the timeline as passed.
            if (IsHidden) return timeLine;
            // Create or clear the list so it holds only this call's contexts; otherwise contexts
            // from a previous call would be appended again.
            if (TextVideoContexts == null)
            {
                TextVideoContexts = new List<SubVideoContext>();
            }
            else
            {
                TextVideoContexts.Clear();
            }
            try
            {
                // Items with negative TrackLeft are skipped, sorting by left keeps contexts in
                // timeline order, and Distinct drops repeated item references.
                Items.OfType<TextItem>().Where(item => item.TrackLeft.Value >= 0)
                    .OrderBy(item => item.TrackLeft.Value)
                    .Distinct().ToList().ForEach(item =>
                    {
                        // The item's own ToTimeLine fills its TextContexts, which are read right
                        // after.
                        item.ToTimeLine(size, timeLine, isTrackMuted);

                        if (item.TextContexts != null && item.TextContexts.Length > 0)
                        {
                            // Contexts accumulate in item order; items yielding 2 and 3 contexts
                            // give 5.
                            TextVideoContexts = TextVideoContexts.Concat(item.TextContexts.ToList()).ToList();
                        }
                    });
                // Appending lets several text tracks share one SubVideoTrack array; the first
                // track finds it null.
                timeLine.SubVideoTrack = timeLine.SubVideoTrack == null ? 
                    TextVideoContexts.ToArray() : timeLine.SubVideoTrack.Concat(TextVideoContexts.ToArray()).ToArray();
            }
            catch (Exception)
            {
            }
            // Exceptions are swallowed; SubVideoTrack is assigned only after the loop finishes, so
            // a failure leaves it as it was.
            return timeLine;
        }

        public string CacheName { get; set; } = "";

        /// <summary>
        /// 添加文字需要同时设置ass字幕
        /// </summary>
        public static TimeLine ToSetTimeLine(TimeLine timeLine, bool isOutput = false)
        {
            try
            {
                // Stays empty unless output is requested and the cache file exists.
                var assContexts = new List<AssContext>();

                if (isOutput)
                {
                    // Invoke runs synchronously on the UI thread, so assContexts is filled before
                    // the code continues.
                    App.Current.Dispatcher.Invoke((Action)(() =>
                    {
                        //输出
                        AssCommon.SetPreviewAss(false);
                        if (File.Exists(AssCommon.CacheName))
                        {
                            // Path and font go in as UTF-8 byte values; with start and offset zero
                            // the subtitle runs from the timeline start for the ASS file's
                            // duration.
                            var assContext = new AssContext
                            {
                                path = TimelineBuilder.UTF8ByteValue(AssCommon.CacheName),
                                font = TimelineBuilder.UTF8ByteValue(string.Empty),
                                offset = 0,
                                start = 0,
                                end = (float)MediaLib.GetAssDuration(AssCommon.CacheName)
                            };
                            assContexts.Add(assContext);
                        }
                    }));
                }

                // Only the first matching branch runs; the LastPreviewType and TrackHasTextItems
                // checks apply only when SubtitleState is none of the five named states.
                if (AssCommon.SubtitleState == SubtitleEdit.SubtitleState.OpenProject)
                {
                    //工程中的文字预览 
                    App.Current.Dispatcher.Invoke((Action)(() =>
                    {
                        SubtitleSource.Instance.Items.Clear();
                        AssCommon.SetPreviewAss(true, true);
                    }));
                }
                else if (AssCommon.SubtitleState == SubtitleEdit.SubtitleState.Add2)
                {
                    // The as cast yields null when the editing item is not a TextItem.
                    AssCommon.SetPreviewAss(TrackItem.EditingItem.Value as TextItem, false);
                }
                else if (AssCommon.SubtitleState == SubtitleEdit.SubtitleState.VideoTrackMove)
                {
                    SubtitleSource.Instance.SourceRefresh1();
                }
                else if (AssCommon.SubtitleState == SubtitleEdit.SubtitleState.TextAdd)
                {
                    Application.Current.SafeInvoke(() => { AssCommon.SetPreviewAss(false); });
                }
                else if (AssCommon.SubtitleState == SubtitleEdit.SubtitleState.TextMove)
                {
                    Application.Current.SafeInvoke(() => { AssCommon.SetPreviewAss(); });
                }
                else if (AssCommon.LastPreviewType != SubtitleEdit.PreviewType.Full)
                {
                    Application.Current.SafeInvoke(() => { AssCommon.SetPreviewAss(false); });
                }
                else if (!AssCommon.TrackHasTextItems())
                {
                    MediaLib.SetPreviewAss("");
                }
                // Resetting to None means each state set before a call is handled by one call
                // only.
                AssCommon.SubtitleState = SubtitleEdit.SubtitleState.None;
                // Leaving Preview mode also refreshes the designer source before the type is set
                // to Full below.
                if (AssCommon.LastPreviewType == SubtitleEdit.PreviewType.Preview)
                {
                    AssCommon.LastPreviewType = SubtitleEdit.PreviewType.Full;
                    ViewModelLocator.Instance.WindowMain.SetDesignerSource(-1000, true, false);
                }
                AssCommon.LastPreviewType = SubtitleEdit.PreviewType.Full;
                // Appended like SubVideoTrack so each call adds to any existing ASS contexts.
                timeLine.AssTrack = timeLine.AssTrack == null ? assContexts.ToArray() : timeLine.AssTrack.Concat(assContexts.ToArray()).ToArray();
            }
            catch (Exception)
            {
            }
            return timeLine;
        }
        public override void Drop(Point getPosition)
        {
            // Dragged text items are rendered and the preview refreshed before the base class
            // handles the drop.
            DragingTrackItems.OfType<TextItem>().ForEach(o => o.Render());
            AssCommon.SetPreviewAss(false);
            base.Drop(getPosition);
        }
    }
}
