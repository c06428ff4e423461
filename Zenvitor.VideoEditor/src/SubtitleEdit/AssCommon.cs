/*
 * Turns the timeline's text items into Advanced SubStation Alpha (ASS) script text and hands it to
 * MediaLib. It goes either as a string for the cache of the design being edited, or as a temporary
 * .ass file for the whole-timeline preview. Each SegmentText becomes one Dialogue line, whose
 * override block GetParagraph builds from the font, colour, border, shadow and background
 * settings, plus a position or animation from ToMotionText. ToText wraps the lines in a fixed
 * header with two styles. Static state (CacheName, PrevewCacheName, CanExcuteAss and the
 * motion-preview flag on AreaOperating) links the calls, and items are rendered before their
 * segments are converted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Media;
using log4net;
using ReactiveUI;
using Reactive.Bindings.Extensions;
using Zenvitor.Media.AVS;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.Services;
using Zenvitor.VideoEditor.ViewModel;

namespace Zenvitor.VideoEditor.SubtitleEdit
{

    #region AssCommon

    /// <summary>
    /// Ass通用处理
    /// </summary>
    public static class AssCommon
    {
        #region 属性
        /// <summary>
        /// 最后一个预览类型
        /// </summary>
        private static PreviewType lastPreviewType;
        /// <summary>
        /// Only stored and returned here; nothing in this class reads it to choose a behaviour.
        /// </summary>
        public static PreviewType LastPreviewType
        {
            get { return lastPreviewType; }
            set { lastPreviewType = value; }
        }

        public static SubtitleState SubtitleState { get; set; }

        /// <summary>
        /// Set to true by SetIDesigneablePreviewAss just before a segment edit rebuilds the design
        /// cache; nothing in this class sets it back to false.
        /// </summary>
        public static bool IsSubtitleRefresh { get; set; }

        /// <summary>
        /// Switched to false while ToMotionText temporarily changes a segment's FontSize to measure
        /// the zoom start size, and back to true once the size is restored.
        /// </summary>
        public static bool CanExcuteAss { get; set; }

        /// <summary>
        /// Path of the whole-timeline preview script. ToAss creates it under App.TempDir with a
        /// GUID name on first use, or when its directory no longer exists, and otherwise overwrites
        /// the same file each time.
        /// </summary>
        public static string CacheName { get; set; }

        /// <summary>
        /// Path of the single-item preview script, created and reused by SinglePreview the same way
        /// CacheName is by ToAss, so the two previews never write to one file.
        /// </summary>
        public static string PrevewCacheName { get; set; }

        /// <summary>
        /// Logger resolved from the declaring type; CalculateSize writes its failures here.
        /// </summary>
        static ILog AnotarLogger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region Color扩展

        /// <summary>
        /// 将一个WPF的Brush改变为Drawing.Color
        /// </summary>
        /// <param name="brush">WPF Brush</param>
        /// <returns>Drawing Color</returns>
        public static System.Drawing.Color ToColor(this Brush brush)
        {
            // The hard cast throws InvalidCastException for any brush that is not a
            // SolidColorBrush; alpha is carried over unchanged, unlike ToAss16Color, which drops
            // it.
            var tempBrush = (SolidColorBrush)brush;
            return System.Drawing.Color.FromArgb(tempBrush.Color.A, tempBrush.Color.R, tempBrush.Color.G, tempBrush.Color.B);
        }

        /// <summary>
        /// 将一个WPF的Brush改变为Ass的16进制颜色
        /// </summary>
        /// <param name="brush">WPF的Brush</param>
        /// <returns>Ass的16进制颜色</returns>
        public static string ToAss16Color(this Brush brush)
        {
            try
            {
                var tempBrush = (SolidColorBrush)brush;
                var colorText = System.Drawing.ColorTranslator.ToHtml(System.Drawing.Color.FromArgb(tempBrush.Color.A, tempBrush.Color.R, tempBrush.Color.G, tempBrush.Color.B));

                // 去掉Ass不能识别的Alpha通道
                var rgbHex = "";
                // Seven characters is the #RRGGBB form, and a nine-character #AARRGGBB form has
                // its two alpha digits skipped; any other length leaves rgbHex empty, and the
                // empty string is returned.
                if (colorText.Length == 7)
                {
                    rgbHex = colorText.Substring(1, 6);
                }
                if (colorText.Length == 9)
                {
                    rgbHex = colorText.Substring(3, 6);
                }

                if (rgbHex != "")
                {
                    // ASS colours are written as &HBBGGRR&, so the RGB pairs are reversed: R=0x12,
                    // G=0x34, B=0x56 gives HTML text #123456, which becomes 563412.
                    return rgbHex.Substring(4, 2) + rgbHex.Substring(2, 2) + rgbHex.Substring(0, 2);
                }

                return rgbHex;
            }
            catch(Exception ex)
            {
                // Any exception, including the cast failing on a gradient or other non-solid
                // brush, falls back to the value produced for opaque black.
                return Brushes.Black.ToAss16Color();
            }
        }

        #endregion

        /// <summary>
        /// 将文本存储为文件
        /// </summary>
        /// <param name="text">字符</param>
        /// <param name="fileName">文件名称</param>
        /// <param name="encoding">编码</param>
        public static void SaveText(this string text, string fileName, Encoding encoding = null)
        {
            // Encoding.UTF8 makes StreamWriter write a byte-order mark at the start of the new
            // file.
            encoding = encoding ?? Encoding.UTF8;
            // FileMode.Create truncates an existing file, so each save to CacheName or
            // PrevewCacheName replaces the previous script completely; FileShare.Read lets a
            // reader open the file while it is being written.
            using (var stream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.Read))
            using (var sw = new StreamWriter(stream, encoding))
            {
                sw.Write(text);
            }
        }

        #region AssCommon Public Methods

        public static string ToText(List<SsaStyle> ssaStyles, List<Paragraph> paragraphs, Size assSize)
        {
            // An empty paragraph list yields an empty string rather than a header-only script.
            // Otherwise PlayResX and PlayResY come from assSize, so every position and size in the
            // override tags is read in that coordinate space.
            if (paragraphs.Count() == 0)
            {
                return "";
            }

            // Placeholder {0} receives the generated style lines, and {1} and {2} the width and
            // height; AdvancedSubStationAlpha.DefaultStyle is emitted ahead of the generated
            // styles.
            string AssHeaderFormat =
@"[Script Info]
; This is an Advanced Sub Station Alpha v4+ script.
Title: VideoEditor
ScriptType: v4.00+
Collisions: Normal
PlayResX: {1}
PlayResY: {2}
PlayDepth: 0
WrapStyle: 2
ScaledBorderAndShadow: No  

[V4+ Styles]
Format: Name, Fontname, Fontsize, PrimaryColour, SecondaryColour, OutlineColour, BackColour, Bold, Italic, Underline, StrikeOut, ScaleX, ScaleY, Spacing, Angle, BorderStyle, Outline, Shadow, Alignment, MarginL, MarginR, MarginV, Encoding
" +
            AdvancedSubStationAlpha.DefaultStyle + @"
{0}

[Events]
Format: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text";

            // Hours are not padded, and the fraction is centiseconds: 1 h 2 min 3 s 456 ms becomes
            // 1:02:03.45, because Milliseconds / 10 is integer division and truncates.
            const string AssTimeCodeFormat = @"{0}:{1:00}:{2:00}.{3:00}";
            // Argument order differs from field order: {9} is Layer, {0} and {1} start and end,
            // {3} the style, {4} the name, {5} to {7} the margins, {8} the effect and {2} the
            // text. This matches the Format line of the [Events] section.
            const string AssDialogFormat = @"Dialogue: {9},{0},{1},{3},{4},{5},{6},{7},{8},{2}";
            const string AssCommentFormat = @"Comment: {9},{0},{1},{3},{4},{5},{6},{7},{8},{2}";

            var sb = new StringBuilder();
            bool isMotion = false;
            var stypeList = new List<string>();

            // Handed to SsaStyle.ToRawAss so each style line is written in the same field order as
            // the header's Format line.
            string styleFormat = "Format: Name, Fontname, Fontsize, PrimaryColour, SecondaryColour, OutlineColour, BackColour, Bold, Italic, Underline, StrikeOut, ScaleX, ScaleY, Spacing, Angle, BorderStyle, Outline, Shadow, Alignment, MarginL, MarginR, MarginV, Encoding";

            var v4Style = new StringBuilder();
            ssaStyles.ForEach(o =>
            {
                v4Style.AppendLine(o.ToRawAss(styleFormat));
            });

            // Styles and resolution are formatted into the header once, before any event line is
            // appended.
            sb.AppendLine(string.Format(AssHeaderFormat, v4Style.ToString(), assSize.Width, assSize.Height));

            foreach (Paragraph p in paragraphs)
            {
                string st = string.Format(AssTimeCodeFormat, p.StartTime.Hours, p.StartTime.Minutes, p.StartTime.Seconds, p.StartTime.Milliseconds / 10);
                string et = string.Format(AssTimeCodeFormat, p.EndTime.Hours, p.EndTime.Minutes, p.EndTime.Seconds, p.EndTime.Milliseconds / 10);

                // The style falls back to Default, and a non-empty p.Style overrides any choice
                // taken from p.Extra. GetParagraph always fills Style, so text lines use
                // myStyleBorder1 or myStyleBorder3 and colour-bar lines use *Default.
                string s = "Default";
                if (string.IsNullOrEmpty(p.Extra) == false)
                {
                    if (isMotion && stypeList.Contains(p.Extra))
                    {
                        s = p.Extra;
                    }
                }
                if (string.IsNullOrEmpty(p.Style) == false)
                {
                    s = p.Style;
                }

                // Name field: GetParagraph stores the segment's OnlyId here, the same id that
                // SetSelfEditorValue and CalculateSize pass to MediaLib.
                string an = "";
                if (string.IsNullOrEmpty(p.Actor) == false)
                {
                    an = p.Actor;
                }

                // Empty margins become 0, so every event line still carries all ten
                // comma-separated fields.
                string marginL = "0";
                if (string.IsNullOrEmpty(p.MarginL) == false)
                {
                    marginL = p.MarginL;
                }

                string marginR = "0";
                if (string.IsNullOrEmpty(p.MarginR) == false)
                {
                    marginR = p.MarginR;
                }

                string marginV = "0";
                if (string.IsNullOrEmpty(p.MarginV) == false)
                {
                    marginV = p.MarginV;
                }

                string e = "";
                if (string.IsNullOrEmpty(p.Effect) == false)
                {
                    e = p.Effect;
                }

                // Comment lines keep the same fields but start with Comment:, which ASS renderers
                // do not draw.
                if (p.IsComment)
                {
                    sb.AppendLine(string.Format(AssCommentFormat, st, et, AdvancedSubStationAlpha.FormatText(p), s, an, marginL, marginR, marginV, e, p.Layer));
                    continue;
                }

                sb.AppendLine(string.Format(AssDialogFormat, st, et, AdvancedSubStationAlpha.FormatText(p), s, an, marginL, marginR, marginV, e, p.Layer));
            }
            // Trimming removes the newline left by the last AppendLine, and exactly one
            // Environment.NewLine is then put back.
            return sb.ToString().Trim() + Environment.NewLine;
        }

        /// <summary>
        /// 设置预览Ass
        /// </summary>
        /// <param name="trackItem">轨道编辑组件</param>
        internal static void SetCacheAss2(this IEditable trackItem, bool isAllItemRender = false, bool isUseMotion = false)
        {
            // Only a TextItem is forwarded to SetCacheAss with the motion flag; a null or any
            // other item leaves the design cache untouched.
            if (trackItem != null)
            {
                if (trackItem is TextItem)
                {
                    (trackItem as TextItem).SetCacheAss(isUseMotion);
                }
            }
        }

        /// <summary>
        /// 设置预览Ass
        /// </summary>
        /// <param name="textItem">文字轨道段</param>
        internal static void SetPreviewAss(this TextItem textItem, bool isAllItemRender = false)
        {
            // The item is rendered first, so its segments' AssText and AssRect reflect current
            // edits. The full timeline preview file is then rebuilt, and only afterwards are this
            // item's segment sizes read back, so the measurement comes from the script just
            // written.
            var selectItem = textItem;

            textItem.Render();
            SetPreviewAss(isAllItemRender);

            SetSelectedEditorValue(selectItem);
        }

        /// <summary>
        /// 设置预览Ass
        /// </summary>
        /// <param name="trackDesign">轨道编辑组件类</param>
        internal static void SetPreviewAss(this TrackDesign trackDesign, bool isAllItemRender = false, bool isUseMotion = false)
        {
            // The whole-timeline preview is rebuilt unless the item being edited is a video-track
            // item other than a VideoTextItem. In every case the design cache is replaced
            // afterwards, with an empty string when there is no design.
            if (TrackItem.EditingItem.Value == null || !(TrackItem.EditingItem.Value is VideoTrackBaseItem) || TrackItem.EditingItem.Value is VideoTextItem)
            {
                SetPreviewAss(isAllItemRender);
            }

            if (trackDesign == null)
            {
                MediaLib.SetCacheAss("");
            }
            else
            {
                trackDesign.SetCacheAss(isUseMotion);
            }
        }

        /// <summary>
        /// 设置预览Ass
        /// </summary>
        internal static void SetPreviewAss(bool isAllItemRender = false, bool isSetEditorValue = false)
        {
            // Writes the preview file first. With isSetEditorValue, each text item on text tracks
            // and each VideoTextItem's TempTextItem then reads its segment sizes back from the new
            // script.
            MakePreviewAss(isAllItemRender);
            //UI具体设置
            if (isSetEditorValue)
            {
                OutputMedia.Current.Value.Items.OfType<TextTrack>()?.ForEach(track =>
                {
                    track.Items.OfType<TextItem>()?.ForEach(textItem =>
                    {
                        textItem.SetSelfEditorValue();
                    });
                });
                OutputMedia.Current.Value.Items.OfType<VideoTrack>()?.ForEach(track =>
                {
                    track.Items.OfType<VideoTextItem>()?.ForEach(textItem =>
                    {
                        textItem.TempTextItem.SetSelfEditorValue();
                    });
                });
            }
        }

        /// <summary>
        /// 对轨道段设置SetPreviewAss
        /// </summary>
        private static void MakePreviewAss(bool isAllItemRender)
        {
            // ToAss sets CacheName when it is empty or stale, so it must run before the path is
            // handed to MediaLib; passing true for isMakeLays assigns fresh layer numbers before
            // the lines are built.
            GetUseTextItems(isAllItemRender, true).ToAss();
            MediaLib.SetPreviewAss(CacheName);
        }

        /// <summary>
        /// 获取使用的字幕
        /// </summary>
        /// <param name="isAllItemRender"></param>
        /// <returns></returns>
        internal static List<TextItem> GetUseTextItems(bool isAllItemRender = false, bool isMakeLays = false)
        {
            // With isAllItemRender, every text item on every track is re-rendered before
            // collection, whether or not its track is hidden.
            if (isAllItemRender)
            {
                OutputMedia.Current.Value.Items.OfType<TextTrack>()?.ForEach(track =>
                {
                    track.Items.OfType<TextItem>()?.ForEach(textItem =>
                    {
                        textItem.Render();
                    });
                });
                OutputMedia.Current.Value.Items.OfType<VideoTrack>()?.ForEach(track =>
                {
                    track.Items.OfType<VideoTextItem>()?.ForEach(textItem =>
                    {
                        textItem.Render();
                    });
                });
            }

            if (isMakeLays)
            {
                //设置层叠关系
                MakeLays();
            }

            //根据左边距进行排序，然后输出
            var allTextItems = new List<Zenvitor.VideoEditor.Model.Track.TextItem>();
            // Hidden tracks are skipped here; each VideoTextItem contributes its TempTextItem, so
            // the result holds only TextItem objects.
            OutputMedia.Current.Value.Items.OfType<TextTrack>().Where(o=>o.IsHidden==false).ForEach(o => allTextItems.AddRange(o.Items.OfType<Zenvitor.VideoEditor.Model.Track.TextItem>().ToList()));
            OutputMedia.Current.Value.Items.OfType<VideoTrack>()?.Where(o => o.IsHidden == false).ForEach(o => allTextItems.AddRange(o.Items.OfType<VideoTextItem>().Select(m=>m.TempTextItem).ToList()));

            // Sorted by end frame (TrackLeft + TrackWidth), not by start. Items at 0+100 and 50+30
            // come out as the second (ends at 80) then the first (ends at 100); OrderBy is stable,
            // so items ending on the same frame keep track order.
            return allTextItems.OrderBy(o => o.TrackLeft.Value + o.TrackWidth.Value).ToList();
        }

        /// <summary>
        /// 构建预览层次关系
        /// </summary>
        private static void MakeLays()
        {
            //依次遍历轨道和段，设置层次
            int trackLayer = 4;
            // Each track gets a layer base of 4, 8, 12 and so on in track order, text tracks first
            // and video tracks after. Within an item, segments count up from the track's base, and
            // every item on that track restarts at the base. Example: a first text track with
            // items of three and two segments gets layers 4,5,6 and 4,5, and the second track
            // starts at 8. In ASS, higher layers are drawn on top.
            int segmentLayer = 0;
            var textTracks = OutputMedia.Current.Value.Items.OfType<TextTrack>();
            if (textTracks != null)
            {
                textTracks.ForEach(track =>
                {
                    track.Items.OfType<TextItem>()?.ForEach(textItem =>
                    {
                        segmentLayer = trackLayer;
                        (textItem.DescriptionBase.Value as DescriptionText).Items.OfType<SegmentText>()?.ForEach(segmentText =>
                        {
                            segmentText.AssLayer = segmentLayer++;
                        });
                    });
                    // The base advances for every track, including hidden ones and video tracks
                    // without text, so a track's layers depend only on its position in the list.
                    trackLayer += 4;
                });
            }
            var videoTracks = OutputMedia.Current.Value.Items.OfType<VideoTrack>();
            if (videoTracks == null)
            {
                return;
            }
            videoTracks.ForEach(track =>
            {
                var videoTextItems = track.Items.OfType<VideoTextItem>();
                if (videoTextItems != null)
                {
                    videoTextItems.ForEach(textItem =>
                    {
                        segmentLayer = trackLayer;
                        (textItem.TextDescriptionFile as DescriptionText).Items.OfType<SegmentText>()?.ForEach(segmentText =>
                        {
                            segmentText.AssLayer = segmentLayer++;
                        });
                    });
                }
                trackLayer += 4;
            });
        }

        /// <summary>
        /// Performs exactly what SetSelfEditorValue does, exposed under a name for the selected
        /// item.
        /// </summary>
        internal static void SetSelectedEditorValue(this TextItem textItem)
        {
            //根据编辑值设置段ui上值
            SetSelfEditorValue(textItem);
        }

        /// <summary>
        /// 根据ass设置段自身ui上的值
        /// </summary>
        internal static void SetSelfEditorValue(this TextItem textItem)
        {
            // Samples the item at its middle frame, in seconds: TrackLeft 100, TrackWidth 50 at 25
            // fps gives (100 + 25) / 25 = 5.0.
            float time = (float)((textItem.TrackLeft.Value + textItem.TrackWidth.Value / 2) / (double)TrackBasedObject.FrameRate.Value);

            (textItem.DescriptionBase.Value as DescriptionText).Items.OfType<SegmentText>()?.ForEach(segmentText =>
            {
                // Zoom motions change the font size over time, so a sample taken at the midpoint
                // could catch the text mid-zoom. These are measured by CalculateSize from a
                // standalone script without motion instead.
                if (segmentText.Motion == TextWarterMarkMoTionType.ZoomIn || segmentText.Motion == TextWarterMarkMoTionType.ZoomOut)
                {
                    var assSize = segmentText.CalculateSize();
                    segmentText.Width.Value = assSize.Width;
                    segmentText.Height.Value = assSize.Height;
                }
                else
                {
                    // Asks MediaLib for the bounds of the loaded preview at that time, identified
                    // by the segment's OnlyId, which GetParagraph writes into the Actor field.
                    var assSize = MediaLib.GetAssEventSize((int)OutputMedia.Current.Value.RenderingSize.Width, (int)OutputMedia.Current.Value.RenderingSize.Height, time, segmentText.OnlyId);
                    // The result is applied only when Top is below 3000 and the segment has been
                    // emitted by GetAssStyle with HasAss set; otherwise the previous Width and
                    // Height stay.
                    if (segmentText != null && assSize.Top < 3000 && segmentText.HasAss)
                    {
                        segmentText.Width.Value = assSize.Right - assSize.Left;
                        segmentText.Height.Value = assSize.Bottom - assSize.Top;
                    }
                }
            });
        }
        #endregion

        #region Ass字符Style字段

        /// <summary>
        /// 轨道总体ass设置
        /// </summary>
        /// <param name="textItems"></param>
        /// <returns></returns>
        internal static void ToAss(this List<TextItem> textItems)
        {
            // Builds and saves the whole-timeline script, re-sorting the items by end frame. The
            // play resolution comes from the first item, in that order, whose first segment has a
            // non-zero AssSize; once Width × Height is non-zero, later items no longer replace it.
            var styleSsa = new StringBuilder();
            var ssaStyles = new List<SsaStyle>();
            var paragraphs = new List<Paragraph>();
            var assSize = new Size();
            textItems.OfType<TextItem>().OrderBy(o => o.TrackLeft.Value + o.TrackWidth.Value).ForEach(textItem =>
            {
                if (assSize.Width * assSize.Height == 0)
                {
                    var firstSegmentText = (textItem.DescriptionBase.Value as DescriptionText).Items.OfType<SegmentText>().FirstOrDefault();
                    if (firstSegmentText != null)
                    {
                        assSize = firstSegmentText.AssSize;
                    }
                }
                // GetAssStyle appends this item's paragraphs but replaces ssaStyles with the fixed
                // two-style list, so the styles never accumulate duplicates across items.
                textItem.GetAssStyle(ref ssaStyles, ref paragraphs);
            });
            string str = ToText(ssaStyles, paragraphs, assSize);
            // A fresh GUID file name is chosen when no path exists yet or when the directory of
            // the current path has been removed; otherwise the same file is overwritten.
            if (string.IsNullOrWhiteSpace(CacheName))
            {
                CacheName = App.TempDir + "\\VideoDesigner" + Guid.NewGuid().ToString() + ".ass";
            }
            if (!Directory.Exists(Path.GetDirectoryName(CacheName)))
            {
                CacheName = App.TempDir + "\\VideoDesigner" + Guid.NewGuid().ToString() + ".ass";
            }
            str.SaveText(CacheName);
        }

        /// <summary>
        /// 设置预览Ass
        /// </summary>
        /// <param name="textItem">轨道编辑组件</param>
        internal static void SetCacheAss(this TextItem textItem, bool isUseMotion = false, bool isVideoText = false)
        {
            // Unless a motion preview is being built, the AreaOperating motion-preview flag is
            // switched off first, so a plain cache refresh also ends the motion-preview state.
            if (!isUseMotion)
            {
                ViewModelLocator.Instance.AreaOperating.IsPreviewTextMotion.Value = false;
            }

            if (textItem == null)
            {
                return;
            }
            // Times are always computed from the item's timeline position here, whatever value was
            // passed for isVideoText.
            isVideoText = false;
            var ssaStyles = new List<SsaStyle>();
            var paragraphs = new List<Paragraph>();
            var assSize = new Size(0, 0);

            // 渲染
            textItem.Render();
            // Only the first segment's AssSize is used for PlayResX and PlayResY; an item without
            // any SegmentText pushes nothing, and the previous cache stays.
            var segmentText = (textItem.DescriptionBase.Value as DescriptionText).Items.OfType<SegmentText>().FirstOrDefault();
            if (segmentText != null)
            {
                assSize = segmentText.AssSize;
                // HasAss is left unchanged (isSetHasAss false), and colour bars that are in
                // editing are added because isSupportOtherSegment is true.
                textItem.GetAssStyle(ref ssaStyles, ref paragraphs, isUseMotion, false, isVideoText, true);
                // The script goes to MediaLib as text and is not written to disk.
                MediaLib.SetCacheAss(ToText(ssaStyles, paragraphs, assSize));
            }
        }

        /// <summary>
        /// 设置预览Ass
        /// </summary>
        /// <param name="trackDesign">轨道编辑组件</param>
        internal static void SetCacheAss(this TrackDesign trackDesign, bool isUseMotion = false)
        {
            // Same motion-flag reset as the TextItem overload; a null design then clears the cache
            // with an empty string.
            if (!isUseMotion)
            {
                ViewModelLocator.Instance.AreaOperating.IsPreviewTextMotion.Value = false;
            }

            if (trackDesign == null)
            {
                MediaLib.SetCacheAss("");
                return;
            }

            var isJudgeVideoTextItem = false;
            var ssaStyles = new List<SsaStyle>();
            var paragraphs = new List<Paragraph>();
            var assSize = new Size(0, 0);
            // Each TextItem or VideoTextItem in SourceItems is rendered and appended in
            // SourceItems order. The resolution ends up as the AssSize of the last item that has a
            // segment; items without segments add nothing.
            trackDesign.SourceItems.ForEach(trackItem =>
            {
                if (trackItem is TextItem || trackItem is VideoTextItem)
                {
                    var textItem = (trackItem as TrackItem).GetTextItem();
                    textItem.Render();
                    var segmentText = (textItem.DescriptionBase.Value as DescriptionText).Items.OfType<SegmentText>().FirstOrDefault();
                    if (segmentText != null)
                    {
                        assSize = segmentText.AssSize;
                        // The isVideoText argument resolves to false because isJudgeVideoTextItem
                        // is false, so video-text lines are also timed from the timeline position.
                        textItem.GetAssStyle(ref ssaStyles, ref paragraphs, isUseMotion, false, isJudgeVideoTextItem ? (trackItem is VideoTextItem ? true : false) : false, true);
                    }
                }
            });
            // If no item produced a paragraph, ToText returns an empty string and the cache is
            // cleared.
            MediaLib.SetCacheAss(ToText(ssaStyles, paragraphs, assSize));
        }

        /// <summary>
        /// 单独预览一个字幕Item
        /// </summary>
        /// <param name="textItem"></param>
        internal static void SinglePreview(this TextItem textItem, bool isUseMotion = false)
        {
            // Same motion-flag reset as SetCacheAss; a null item then returns without touching any
            // file.
            if (!isUseMotion)
            {
                ViewModelLocator.Instance.AreaOperating.IsPreviewTextMotion.Value = false;
            }
            if (textItem == null)
            {
                return;
            }
            var ssaStyles = new List<SsaStyle>();
            var paragraphs = new List<Paragraph>();
            var assSize = new Size();
            textItem.Render();
            var segmentText = (textItem.DescriptionBase.Value as DescriptionText).Items.OfType<SegmentText>().FirstOrDefault();
            if (segmentText != null)
            {
                assSize = segmentText.AssSize;
                // The fifth argument sets isVideoText, so this preview runs from 0 ms for the
                // item's length instead of sitting at its timeline position; HasAss is left as it
                // was.
                textItem.GetAssStyle(ref ssaStyles, ref paragraphs, isUseMotion, false, true);
                var assText = ToText(ssaStyles, paragraphs, assSize);
                // Uses its own file, PrevewCacheName, created the same way as CacheName, so the
                // whole-timeline preview file is not overwritten.
                if (string.IsNullOrWhiteSpace(PrevewCacheName))
                {
                    PrevewCacheName = App.TempDir + "\\SinglePreview" + Guid.NewGuid().ToString() + ".ass";
                }
                if (!Directory.Exists(Path.GetDirectoryName(PrevewCacheName)))
                {
                    PrevewCacheName = App.TempDir + "\\SinglePreview" + Guid.NewGuid().ToString() + ".ass";
                }
                assText.SaveText(PrevewCacheName);
                // MediaLib.SetPreviewAss receives this path instead of CacheName; the next
                // MakePreviewAss call passes CacheName again.
                MediaLib.SetPreviewAss(PrevewCacheName);
            }
        }

        /// <summary>
        /// 获取用于导出时SSA的样式
        /// </summary>
        /// <param name="styles">SSA样式</param>
        /// <param name="paragraph">Ass</param>
        internal static void GetAssStyle(this TextItem textItem, ref List<SsaStyle> ssaStyles, ref List<Paragraph> paragraphs,
            bool isUseMotion = true, bool isSetHasAss = true, bool isVideoText=false, bool isSupportOtherSegment = false)
        {
            // ssaStyles is replaced rather than appended, while paragraphs is appended: one
            // Paragraph per SegmentText in item order, then optional colour bars. Frames become
            // milliseconds: TrackLeft 75, TrackWidth 50 at 25 fps gives 3000 to 5000 ms, and with
            // isVideoText the span becomes 0 to 2000 ms.
            ssaStyles = GetSsaStyles();

            foreach (var segmentText in (textItem.DescriptionBase.Value as DescriptionText).Items.OfType<SegmentText>())
            {
                // HasAss marks a segment as emitted into a script; SetSelfEditorValue trusts
                // measured sizes only for segments marked this way.
                if (isSetHasAss)
                {
                    segmentText.HasAss = true;
                }
                // Division happens in decimal before the conversion to double, and a zero frame
                // rate throws DivideByZeroException.
                var startTime = Convert.ToDouble(Convert.ToDecimal(textItem.TrackLeft.Value) / TrackBasedObject.FrameRate.Value * 1000);
                var endTime = Convert.ToDouble(Convert.ToDecimal((textItem.TrackLeft.Value + textItem.TrackWidth.Value)) / TrackBasedObject.FrameRate.Value * 1000);
                if (isVideoText)
                {
                    endTime = endTime - startTime;
                    startTime = 0;
                }
                var p = segmentText.GetParagraph(startTime, endTime, isUseMotion);
                paragraphs.Add(p);
            }

            if (isSupportOtherSegment)
            {
                // Bars get layers numbered from 0 in item order. Only bars whose IsInEditing is
                // true are emitted, and each spans the item's whole time range with no motion or
                // delay.
                int assLayer = 0;
                foreach (var segmentColorVideo in (textItem.DescriptionBase.Value as DescriptionText).Items.OfType<SegmentColorVideo>())
                {
                    if (segmentColorVideo.IsInEditing.Value)
                    {
                        segmentColorVideo.AssLayer = assLayer++;
                        var startTime2 = Convert.ToDouble(Convert.ToDecimal(textItem.TrackLeft.Value) / TrackBasedObject.FrameRate.Value * 1000);
                        var endTime2 = Convert.ToDouble(Convert.ToDecimal((textItem.TrackLeft.Value + textItem.TrackWidth.Value)) / TrackBasedObject.FrameRate.Value * 1000);
                        var p2 = segmentColorVideo.GetParagraph(startTime2, endTime2);
                        paragraphs.Add(p2);
                    }
                }
            }
        }

        /// <summary>
        /// 得到导出SSA字幕的样式
        /// </summary>
        /// <returns>导出SSA字幕的样式</returns>
        internal static List<SsaStyle> GetSsaStyles()
        {
            // Both styles use Alignment 2 (bottom centre), which each text line overrides with
            // \an7, \an8 or \an9. BorderStyle 1 draws an outline plus a drop shadow, and
            // BorderStyle 3 an opaque box in the outline colour; GetParagraph picks one by
            // appending 1 or 3 to myStyleBorder.
            return new SsaStyle[]
            {
                new SsaStyle
                {
                    // 使用边框
                    Name = "myStyleBorder1",
                    BorderStyle = "1",
                    Alignment = "2",
                },
                new SsaStyle
                {
                    //不使用边框
                    Name = "myStyleBorder3",
                    BorderStyle = "3",
                    Alignment = "2",
                }
            }.ToList();
        }

        /// <summary>
        /// 得到段的Paragraph
        /// </summary>
        /// <param name="segmentText">段文字类型</param>
        /// <param name="startTime">开始时间</param>
        /// <param name="endTime">结束时间</param>
        /// <returns>Paragraph</returns>
        internal static Paragraph GetParagraph(this SegmentText segmentText, double startTime, double endTime, bool isUseMotion = true)
        {
            //默认边框
            string style = "1";
            // 文本对齐控制
            string alignmentStr = "";
            // Horizontal alignment maps onto top-row anchors: Left to \an7 (top-left), Center to
            // \an8 (top-centre) and Right to \an9 (top-right). The \pos or \move from ToMotionText
            // is therefore read as that point of the text; any other value, such as Stretch, emits
            // no anchor tag and the style's bottom-centre anchor applies.
            switch (segmentText.Alignment.Value)
            {
                case System.Windows.HorizontalAlignment.Left:
                    alignmentStr = "\\an7";
                    break;
                case System.Windows.HorizontalAlignment.Center:
                    alignmentStr = "\\an8";
                    break;
                case System.Windows.HorizontalAlignment.Right:
                    alignmentStr = "\\an9";
                    break;
            }
            //xbord与ybord与erver分别控制水平和垂直边界的大小
            double xbord = 0;
            double ybord = 0;
            // GetBord leaves both values at 0 when there is neither a style-3 background nor a
            // stroke.
            segmentText.GetBord(ref xbord, ref ybord);
            // Editor sizes become script units by dividing by EditorPercent, multiplying by
            // AssPersent and rounding to three decimals. A 2-unit stroke at EditorPercent 0.5 and
            // AssPersent 1 gives \xbord4\ybord4. The following \fs tag uses the same scaling after
            // adding 3: FontSize 20 gives (20 + 3) / 0.5 × 1 = 46. ScaleX and ScaleY become
            // percentages for \fscx and \fscy.
            alignmentStr += string.Format("\\xbord{0}\\ybord{1}", Math.Round(xbord / TrackBasedObject.EditorPercent * segmentText.AssPersent, 3), Math.Round(ybord / TrackBasedObject.EditorPercent * segmentText.AssPersent, 3));

            // 段文字缩放控制
            alignmentStr += string.Format("\\fscx{0}\\fscy{1}", Math.Round(segmentText.ScaleX.Value * 100, 3), Math.Round(segmentText.ScaleY.Value * 100, 3));
            // 字体
            alignmentStr += "\\fn" + segmentText.FontFamily.Value.FontFamilyName();
            //ASS字体为实际字号，编辑区字号与实际字号不同，相差3.
            //ASS需要根据渐变条件做处理
            alignmentStr += string.Format("\\fs{0}", (float)Math.Round((segmentText.FontSize.Value + 3) / TrackBasedObject.EditorPercent * segmentText.AssPersent, 3));
            // 控制文字距离
            if (segmentText.TextSpace.Value > 0)
            {
                // Letter spacing and line spacing are added only when positive, and are written
                // without the EditorPercent/AssPersent scaling applied to borders and font size.
                alignmentStr += string.Format("\\fsp{0}", segmentText.TextSpace.Value);
            }
            if (segmentText.LineSpace.Value > 0)
            {
                alignmentStr += string.Format("\\linespace{0}", segmentText.LineSpace.Value);
            }

            // 页面中的后景如果是渐进颜色的话，无法转换为ass
            if (segmentText.Foreground.Value is LinearGradientBrush)
            {
                // A gradient foreground cannot be expressed as the single colour that \1c takes,
                // so the segment's Foreground is replaced by its SolidBrush; this change stays on
                // the model after the script is built.
                segmentText.Foreground.Value = segmentText.SolidBrush.Value;
            }

            // 段文字颜色
            if (segmentText.Foreground.Value != null)
            {
                // \1c sets the primary fill colour in BGR hex. The \1a that follows writes
                // TextOpacity as hex (128 gives &H80), and in ASS alpha 00 is opaque and FF fully
                // transparent.
                alignmentStr += "\\1c&H" + segmentText.Foreground.Value.ToAss16Color() + "&";
            }
            // 段文字透明度
            alignmentStr += string.Format("\\1a&H{0:X}", Convert.ToInt32(segmentText.TextOpacity.Value));

            // 字幕有背景色情况下的设置
            if (segmentText.BackgroundDataStyle.ShowBackground.Value && !segmentText.StrokeDataStyle.ShowStroke.Value && !segmentText.ShadowDataStyle.ShowShadow.Value)
            {
                // Style 3 is chosen only for a background without stroke or shadow. ASS's opaque
                // box then draws the background in the outline colour \3c with alpha \3a, padded
                // by the 10 × 3 that GetBord returned.
                style = "3";
                // 背景色控制
                alignmentStr += "\\3c&H" + segmentText.BackgroundDataStyle.BackgroundColor.Value.ToAss16Color() + "&";
                // 背景色透明度
                alignmentStr += string.Format("\\3a&H{0:X}", Convert.ToInt32(segmentText.BackgroundDataStyle.BackgroundOpacity.Value));
            }
            // 字幕有无背景色时的设置
            else
            {
                // Otherwise style 1 applies: the outline colour carries the stroke. Second stroke,
                // background and padding are written with tags outside the standard ASS set
                // (\oo_bord, \x_bord, \y_bord, \5c, \5a, \6c, \6a).
                style = "1";
                // 边框颜色控制
                if (segmentText.StrokeDataStyle.ShowStroke.Value)
                {
                    // The stroke colour goes into the outline colour \3c; its thickness was
                    // already written as \xbord and \ybord through GetBord.
                    alignmentStr += "\\3c&H" + segmentText.StrokeDataStyle.Stroke.Value.ToAss16Color() + "&";
                    // 边框透明度
                    alignmentStr += string.Format("\\3a&H{0:X}", Convert.ToInt32(segmentText.StrokeDataStyle.StrokeOpacity.Value));
                }
                // 第二边框控制
                if (segmentText.StrokeDataStyle.ShowStroke.Value && segmentText.SecondStrokeDataStyle.ShowStroke.Value)
                {
                    // A second stroke is emitted only alongside the first; its thickness is
                    // written unscaled.
                    alignmentStr += string.Format("\\oo_bord{0}", segmentText.SecondStrokeDataStyle.StrokeThickness.Value);
                    alignmentStr += "\\5c&H" + segmentText.SecondStrokeDataStyle.Stroke.Value.ToAss16Color() + "&";
                    alignmentStr += string.Format("\\5a&H{0:X}", Convert.ToInt32(segmentText.SecondStrokeDataStyle.StrokeOpacity.Value));
                }
                // 阴影控制
                if (segmentText.ShadowDataStyle.ShowShadow.Value)
                {
                    // Without a stroke, a 1-unit border is added with a fixed colour and alpha FF,
                    // which in ASS is fully transparent.
                    if (!segmentText.StrokeDataStyle.ShowStroke.Value)
                    {
                        alignmentStr += string.Format("\\xbord1\\ybord1\\3c&H758994\\3a&HFF");
                    }
                    alignmentStr += "\\4c&H" + segmentText.ShadowDataStyle.ShadowColor.Value.ToAss16Color() + "&";
                    alignmentStr += string.Format("\\4a&H{0:X}", Convert.ToInt32(segmentText.ShadowDataStyle.ShadowOpacity.Value));
                    // \blur takes ShadowFuzzy unscaled, and the x and y shadow offsets come
                    // unscaled from GetShad's split of the shadow angle.
                    alignmentStr += string.Format("\\blur{0}", segmentText.ShadowDataStyle.ShadowFuzzy.Value);
                    double xShad = 0;
                    double yShad = 0;
                    segmentText.GetShad(ref xShad, ref yShad);
                    alignmentStr += string.Format("\\xshad{0}\\yshad{1}", xShad, yShad);
                }
                // 字幕有背景色无边框时阴影为字体颜色
                // 背景色控制
                if (segmentText.BackgroundDataStyle.ShowBackground.Value)
                {
                    // Background padding comes from GetBackgroundBord, where a stroke and a shadow
                    // widen it; the background colour and opacity follow.
                    double xbord2 = 0;
                    double ybord2 = 0;
                    segmentText.GetBackgroundBord(ref xbord2, ref ybord2);
                    alignmentStr += string.Format("\\x_bord{0}\\y_bord{1}", xbord2, ybord2);
                    alignmentStr += "\\6c&H" + segmentText.BackgroundDataStyle.BackgroundColor.Value.ToAss16Color() + "&";
                    alignmentStr += string.Format("\\6a&H{0:X}", Convert.ToInt32(segmentText.BackgroundDataStyle.BackgroundOpacity.Value));
                }
                else if (style == "1" && segmentText.ShadowDataStyle.ShowShadow.Value == false && segmentText.StrokeDataStyle.ShowStroke.Value == false)
                {
                    // With no background, stroke or shadow, a 1-unit shadow in a fixed colour is
                    // added, using the text's own opacity as its alpha.
                    alignmentStr += string.Format("\\4c&H758994&\\shad1\\4a&H{0:X}", Convert.ToInt32(segmentText.TextOpacity.Value));
                }
                // 给段设置一个透明的背景，这样段的区域大小才会更接近文字大小，加入Shad后，这个背景没有用，所以要隐藏
                if (!segmentText.BackgroundDataStyle.ShowBackground.Value)
                {
                    double xbord2 = 0;
                    double ybord2 = 0;
                    // In this branch GetBackgroundBord returns values only when a stroke or shadow
                    // is on; otherwise both stay 0, because the style-3 case cannot reach here.
                    segmentText.GetBackgroundBord(ref xbord2, ref ybord2);
                    alignmentStr += string.Format("\\x_bord{0}\\y_bord{1}", xbord2, ybord2);
                    alignmentStr += "\\6c&H" + segmentText.BackgroundDataStyle.BackgroundColor.Value.ToAss16Color() + "&";
                    alignmentStr += "\\6a&HFF";
                }
            }

            // 粗体
            if (segmentText.IsBold.Value)
            {
                // Bold, italic and underline are added only when switched on, so an off setting
                // falls back to the style's default.
                alignmentStr += "\\b1";
            }
            // 斜体
            if (segmentText.IsItalic.Value)
            {
                alignmentStr += "\\i1";
            }
            // 下划线
            if (segmentText.IsUnderline.Value)
            {
                alignmentStr += "\\u1";
            }
            // 字幕旋转的设置
            if (segmentText.Angle.Value != 0)
            {
                // The editor angle is mirrored for ASS, because \fr turns counter-clockwise on
                // screen: Angle 30 becomes \fr330.
                alignmentStr += (string.Format("\\fr{0}", 360 - segmentText.Angle.Value));
            }

            // 设置动画
            alignmentStr += segmentText.ToMotionText(startTime, endTime, isUseMotion);

            // By this point the string always holds at least the border, scale, font and position
            // tags, so the tags are always wrapped in one override block ahead of the text.
            if (alignmentStr != "")
            {
                alignmentStr = "{" + alignmentStr + "}";
            }

            // Layer comes from the segment's AssLayer (set by MakeLays on the whole-preview path),
            // Actor carries OnlyId, and Style selects the border style chosen above.
            var p = new Paragraph
            {
                // 插入Ass转换后的字符串
                Text = alignmentStr + segmentText.TextManage(),
                Layer = segmentText.AssLayer,
                // An8表示顶端居中，按照左、中、右，使用1、2、3、4、5、6、7、8、9来进行编号。
                // 例如           7/8/9
                //               4/5/6
                //               1/2/3
                Actor = segmentText.OnlyId,
                Style = "myStyleBorder" + style,
                StartTime = new TimeCode(startTime),
                EndTime = new TimeCode(endTime)
            };
            // With motion, the line starts Delay seconds later while its end stays put: start 3000
            // ms with Delay 0.5 becomes 3500 ms. Because \move times are relative to the line
            // start, the animation also begins after the delay.
            if (isUseMotion)
            {
                p.StartTime = new TimeCode(startTime + segmentText.Delay * 1000);
            }
            return p;
        }

        /// <summary>
        /// 统一文字中的换行符
        /// </summary>
        /// <param name="segmentText">段文字类型</param>
        /// <returns>处理后的Ass文字</returns>
        internal static string TextManage(this SegmentText segmentText)
        {
            // Only a bare \n is converted, because the negative lookbehind skips those already
            // preceded by \r: "a\nb\r\nc" becomes "a\r\nb\r\nc".
            return Regex.Replace(segmentText.AssText, "(?<!\r)\n", "\r\n");
        }

        /// <summary>
        /// 得到横竖条的Paragraph
        /// </summary>
        /// <param name="segmentColorVideo">横竖条段</param>
        /// <param name="startTime">开始时间</param>
        /// <param name="endTime">结束时间</param>
        /// <returns>Paragraph</returns>
        internal static Paragraph GetParagraph(this SegmentColorVideo segmentColorVideo, double startTime, double endTime)
        {
            //默认边框
            string alignmentStr = @"\an7\bord0\shad0\p1";
            // 对齐方式
            alignmentStr += string.Format(@"\pos({0},{1})", segmentColorVideo.Left.Value, segmentColorVideo.Top.Value);
            // 段文字颜色
            alignmentStr += "\\c&H" + segmentColorVideo.FillBrush.Value.ToAss16Color() + "&";

            // Drawing mode \p1 turns the following text into vector commands. With \an7 and \pos,
            // the shape's 0,0 sits at the bar's Left/Top, and \c fills it with FillBrush. This
            // prefix is never empty, so it is always wrapped in braces.
            if (alignmentStr != "")
            {
                alignmentStr = "{" + alignmentStr + "}";
            }
            var normal = "";
            if (segmentColorVideo.HasBorder)
            {
                // Border width defaults to 5 when BorderHeavy is empty, and non-numeric text makes
                // Convert.ToInt32 throw FormatException; the width is then scaled separately on
                // each axis.
                int borderHeavy = string.IsNullOrEmpty(segmentColorVideo.BorderHeavy) ? 5 : Convert.ToInt32(segmentColorVideo.BorderHeavy);
                var x = borderHeavy * segmentColorVideo.ScaleX.Value;
                var y = borderHeavy * segmentColorVideo.ScaleY.Value;
                // With a border, the path traces the outer rectangle, steps in to (0, y) and
                // traces an inner rectangle in the opposite direction, so the middle stays
                // unfilled and a frame remains. Width 100, Height 50, BorderHeavy 5 and scale 1
                // give outer corners (0,0) to (100,50) and inner corners (5,5), (5,45), (95,45),
                // (95,5).
                normal = string.Format(@"m 0 0 l {0} 0 l {1} {2} l 0 {3} l 0 {4} l {5} {6} l {7} {8} l {9} {10} l {11} {12} l 0 {13} ",
                    segmentColorVideo.Width.Value,
                    segmentColorVideo.Width.Value, segmentColorVideo.Height.Value,
                    segmentColorVideo.Height.Value, y,
                    x, y,
                    x, segmentColorVideo.Height.Value - y,
                    segmentColorVideo.Width.Value - x, segmentColorVideo.Height.Value - y,
                    segmentColorVideo.Width.Value - x, y, y, y);
            }
            else
            {
                // Without a border, the path is a plain filled rectangle of Width × Height.
                normal = string.Format(@"m 0 0 l {0} 0 l {1} {2} l 0 {3} l 0 0",
                    segmentColorVideo.Width.Value,
                    segmentColorVideo.Width.Value, segmentColorVideo.Height.Value,
                    segmentColorVideo.Height.Value);
            }

            // Times are used exactly as passed, with no delay shift; Actor carries OnlyId as for
            // text lines.
            var p = new Paragraph
            {
                // 插入Ass转换后的字符串
                Text = alignmentStr + normal,
                Layer = segmentColorVideo.AssLayer,
                Style = "*Default",
                Actor = segmentColorVideo.OnlyId,
                StartTime = new TimeCode(startTime),
                EndTime = new TimeCode(endTime)
            };
            return p;
        }

        /// <summary>
        /// 获取边界
        /// </summary>
        /// <param name="segmentText"></param>
        /// <param name="xbord"></param>
        /// <param name="ybord"></param>
        internal static void GetBord(this SegmentText segmentText, ref double xbord, ref double ybord)
        {
            // Mirrors GetParagraph's style choice. Style 3 (background only) gets a fixed 10 × 3
            // box padding, a stroke sets both values to its thickness, and otherwise the caller's
            // values are kept, which are 0 in every caller here.
            string style = (segmentText.BackgroundDataStyle.ShowBackground.Value && !segmentText.StrokeDataStyle.ShowStroke.Value && !segmentText.ShadowDataStyle.ShowShadow.Value) ? "3" : "1";

            if (style == "3")
            {
                xbord = 10;
                ybord = 3;
                return;
            }
            // 边框颜色控制
            if (segmentText.StrokeDataStyle.ShowStroke.Value)
            {
                xbord = ybord = segmentText.StrokeDataStyle.StrokeThickness.Value;
            }
        }

        /// <summary>
        /// 获取背景色的边界
        /// </summary>
        /// <param name="segmentText"></param>
        /// <param name="xbord"></param>
        /// <param name="ybord"></param>
        internal static void GetBackgroundBord(this SegmentText segmentText, ref double xbord, ref double ybord)
        {
            // 有无背景色的文字是不同的
            if (segmentText.BackgroundDataStyle.ShowBackground.Value && !segmentText.StrokeDataStyle.ShowStroke.Value && !segmentText.ShadowDataStyle.ShowShadow.Value)
            {
                // Background without stroke or shadow: the same fixed 10 × 3 padding as the
                // style-3 box in GetBord.
                xbord = 10;
                ybord = 3;
            }
            else if (segmentText.StrokeDataStyle.ShowStroke.Value || segmentText.ShadowDataStyle.ShowShadow.Value)
            {
                // 3为原始边距
                var padding = 3.0;
                if (segmentText.StrokeDataStyle.ShowStroke.Value)
                {
                    //导出背景色的解决方式：
                    //用x_bord和y_bord来控制背景色的padding，因为shadow的颜色
                    //也是设置的text的font颜色，所以是不透明的无效的写法，但为了防止
                    //背景color为空的时候可以隐藏掉文字部分，所以红色字体的文件
                    //默认的阴影也就是设置的原来的字体颜色，背景也仍然设置为原来字体颜色
                    //这样既可以隐藏文字的颜色，也可以展示出背景色padding。
                    //温馨提示，原字体颜色列表是:758994

                    padding += segmentText.StrokeDataStyle.StrokeThickness.Value;
                    if (segmentText.SecondStrokeDataStyle.ShowStroke.Value)
                    {
                        padding += segmentText.SecondStrokeDataStyle.StrokeThickness.Value;
                    }
                }
                if (segmentText.ShadowDataStyle.ShowShadow.Value)
                {
                    padding += segmentText.ShadowDataStyle.ShadowDistance.Value;
                }
                // The y padding starts at 3 and grows by the stroke, the second stroke (only
                // together with a first) and the shadow distance, and the x padding is always 7
                // more. Stroke 2 with shadow distance 4 gives ybord 9 and xbord 16; with no
                // background, stroke or shadow, the caller's values are kept.
                ybord = padding;
                xbord = 10 + (ybord - 3);

            }
        }

        /// <summary>
        /// 获取阴影边界
        /// </summary>
        /// <param name="segmentText"></param>
        /// <param name="xShad"></param>
        /// <param name="yShad"></param>
        internal static void GetShad(this SegmentText segmentText, ref double xShad, ref double yShad)
        {
            //角度为零时的设置
            if (segmentText.ShadowDataStyle.ShadowAngle.Value == 0)
            {
                // Angles are degrees clockwise from the positive x axis in screen coordinates
                // where y grows downward: 0 points right, 90 down, 180 left, 270 up. In each
                // sector the dominant component equals ShadowDistance, and the other is that
                // distance times the tangent of the offset from the nearest axis, so offsets lie
                // on a square rather than a circle. Angles outside 0 to 360 leave both values as
                // the caller set them.
                xShad = segmentText.ShadowDataStyle.ShadowDistance.Value;
                yShad = 0;
            }
            //角度为0到45之间时的设置
            if (0 < segmentText.ShadowDataStyle.ShadowAngle.Value && segmentText.ShadowDataStyle.ShadowAngle.Value <= 45)
            {
                xShad = segmentText.ShadowDataStyle.ShadowDistance.Value;
                // Math.PI / (180 / a) is a in radians: angle 30 with distance 10 gives xShad 10
                // and yShad round(10 × tan 30°, 2) = 5.77.
                yShad = Math.Round(xShad * (Math.Tan((Math.PI / (180 / (segmentText.ShadowDataStyle.ShadowAngle.Value))))), 2);
            }
            //角度为45和90之间时的设置
            else if (45 < segmentText.ShadowDataStyle.ShadowAngle.Value && segmentText.ShadowDataStyle.ShadowAngle.Value < 90)
            {

                yShad = segmentText.ShadowDataStyle.ShadowDistance.Value;
                // Here y is the dominant component: angle 60 with distance 10 gives yShad 10 and
                // xShad 5.77.
                xShad = Math.Round(yShad * (Math.Tan((Math.PI / (180 / (90 - segmentText.ShadowDataStyle.ShadowAngle.Value))))), 2);

            }
            //角度为90的时候
            else if (segmentText.ShadowDataStyle.ShadowAngle.Value == 90)
            {
                xShad = 0;
                yShad = segmentText.ShadowDataStyle.ShadowDistance.Value;
            }
            //角度为90和135之间的设置
            else if (90 < segmentText.ShadowDataStyle.ShadowAngle.Value && segmentText.ShadowDataStyle.ShadowAngle.Value <= 135)
            {
                yShad = segmentText.ShadowDataStyle.ShadowDistance.Value;
                // Offset from 90 toward the left: angle 120 with distance 10 gives yShad 10 and
                // xShad −5.77.
                xShad = Math.Round(yShad * (Math.Tan((Math.PI / (180 / (segmentText.ShadowDataStyle.ShadowAngle.Value - 90))))), 2) * -1;

            }
            //角度为135和180之间的设置
            else if (135 < segmentText.ShadowDataStyle.ShadowAngle.Value && segmentText.ShadowDataStyle.ShadowAngle.Value < 180)
            {
                xShad = segmentText.ShadowDataStyle.ShadowDistance.Value;
                // Angle 150 with distance 10 gives yShad 5.77, and xShad then becomes −10.
                yShad = Math.Round(xShad * (Math.Tan((Math.PI / (180 / (180 - segmentText.ShadowDataStyle.ShadowAngle.Value))))), 2);
                xShad = (xShad) * -1;
            }
            //角度为180度的时候
            else if (segmentText.ShadowDataStyle.ShadowAngle.Value == 180)
            {
                xShad = (segmentText.ShadowDataStyle.ShadowDistance.Value) * -1;
                yShad = 0;
            }
            //角度为180和225之间的设置
            else if (180 < segmentText.ShadowDataStyle.ShadowAngle.Value && segmentText.ShadowDataStyle.ShadowAngle.Value <= 225)
            {
                xShad = segmentText.ShadowDataStyle.ShadowDistance.Value;
                // Up-left sector near horizontal: angle 210 with distance 10 gives xShad −10 and
                // yShad −5.77.
                yShad = Math.Round(xShad * (Math.Tan((Math.PI / (180 / (segmentText.ShadowDataStyle.ShadowAngle.Value - 180))))), 2) * -1;
                xShad = (xShad) * -1;
            }
            //角度为225和270之间的设置
            else if (225 < segmentText.ShadowDataStyle.ShadowAngle.Value && segmentText.ShadowDataStyle.ShadowAngle.Value < 270)
            {
                yShad = segmentText.ShadowDataStyle.ShadowDistance.Value;
                // Angle 240 with distance 10 gives xShad −5.77 and yShad −10.
                xShad = Math.Round(yShad * (Math.Tan((Math.PI / (180 / (270 - segmentText.ShadowDataStyle.ShadowAngle.Value))))), 2) * -1;
                yShad = (yShad) * -1;
            }
            //角度为270的时候
            else if (segmentText.ShadowDataStyle.ShadowAngle.Value == 270)
            {
                xShad = 0;
                yShad = (segmentText.ShadowDataStyle.ShadowDistance.Value) * -1;
            }
            //角度为270和315之间的设置
            else if (270 < segmentText.ShadowDataStyle.ShadowAngle.Value && segmentText.ShadowDataStyle.ShadowAngle.Value <= 315)
            {
                yShad = segmentText.ShadowDataStyle.ShadowDistance.Value;
                // Angle 300 with distance 10 gives xShad 5.77 and yShad −10.
                xShad = Math.Round(yShad * (Math.Tan((Math.PI / (180 / (segmentText.ShadowDataStyle.ShadowAngle.Value - 270))))), 2);
                yShad = (yShad) * -1;
            }
            //角度为315和360之间的设置
            else if (315 < segmentText.ShadowDataStyle.ShadowAngle.Value && segmentText.ShadowDataStyle.ShadowAngle.Value < 360)
            {
                xShad = segmentText.ShadowDataStyle.ShadowDistance.Value;
                // Angle 330 with distance 10 gives xShad 10 and yShad −5.77.
                yShad = Math.Round(xShad * (Math.Tan((Math.PI / (180 / (360 - segmentText.ShadowDataStyle.ShadowAngle.Value))))), 2) * -1;

            }
            //角度为360的时候
            else if (segmentText.ShadowDataStyle.ShadowAngle.Value == 360)
            {
                // 360 is handled the same as 0: the whole distance goes to x.
                xShad = segmentText.ShadowDataStyle.ShadowDistance.Value;
                yShad = 0;
            }
        }

        internal static Size CalculateSize(this SegmentText segmentText)
        {
            try
            {
                // Measures a segment on its own. It overwrites the segment's AssText with the
                // current Text, or "subtitle" when the text is blank, builds a 0 to 3000 ms line
                // without motion in a script sized to the rendering size, and asks MediaLib for
                // its bounds at time 2.
                var exportSize = OutputMedia.Current.Value.RenderingSize;
                segmentText.AssText = string.IsNullOrWhiteSpace(segmentText.Text.Value) ? "subtitle" : segmentText.Text.Value;
                var paragraph = segmentText.GetParagraph(0, 3000, false);
                var assString = ToText(GetSsaStyles(), new List<Paragraph>() { paragraph }, exportSize);
                if (assString != "")
                {
                    var size = MediaLib.GetAssPreviewSize((int)OutputMedia.Current.Value.RenderingSize.Width, (int)OutputMedia.Current.Value.RenderingSize.Height, 2,
                        segmentText.OnlyId, assString);

                    // A negative width or height, or one above 10000, is treated as a failed
                    // measurement and gives an empty Size, as does an empty script.
                    if (size.Right - size.Left < 0 || (size.Bottom - size.Top) < 0 || (size.Right - size.Left) > 10000 || (size.Bottom - size.Top) > 10000)
                    {
                        return new Size();
                    }
                    return new Size(size.Right - size.Left, size.Bottom - size.Top);
                }
                return new Size();
            }
            catch (Exception e)
            {
                // Any exception is logged, reported through ErrorBehvior.SetData and turned into
                // an empty Size, so callers such as the zoom branch of ToMotionText receive 0 × 0
                // rather than an exception.
                var error = string.Format("CalculateSize Error:{0}", e);
                AnotarLogger.Error(string.Concat("", error));


                new VideoEditor.Helper.BehaviorHelper.ErrorBehvior()
                {
                    error_name = "CalculateSizeError",
                    error_message = e.Message,
                    error_detail = e.ToString()
                }.SetData();
                return new Size();
            }
        }

        internal static string ToMotionText(this SegmentText segmentText, double startTime, double endTime, bool isUseMotion = false)
        {
            // 计算左右边界的padding，用于做动画计算
            double xbord = 0;
            double ybord = 0;
            // Returns the positioning tags for one segment: an optional \org rotation centre,
            // followed by either a static \pos or a motion tag chosen by Motion. Coordinates start
            // from AssRect's top-left plus the background padding, scaled the same way as
            // GetParagraph's borders.
            segmentText.GetBackgroundBord(ref xbord, ref ybord);

            double paddingx = xbord / TrackBasedObject.EditorPercent * segmentText.AssPersent;
            double paddingy = ybord / TrackBasedObject.EditorPercent * segmentText.AssPersent;

            // 字幕的坐标值，angle为0度时的坐标值
            double x = Math.Round(segmentText.AssRect.Left + paddingx, 3);
            double y = Math.Round(segmentText.AssRect.Top + paddingy, 3);


            // 动画结束，需要一直保持常态不变条件
            x = (x > OutputMedia.Current.Value.RenderingSize.Width) ? (OutputMedia.Current.Value.RenderingSize.Width - segmentText.Width.Value) / 2 : x;
            // Positions beyond the frame are pulled back. An x beyond the width becomes a centred
            // value ((1920 − 400) / 2 = 760 for a 400-wide segment in a 1920 frame), and a y
            // beyond the height becomes height − 100.
            y = (y > OutputMedia.Current.Value.RenderingSize.Height) ? OutputMedia.Current.Value.RenderingSize.Height - 100 : y;

            // 根据对齐方式计算x坐标的值
            switch (segmentText.Alignment.Value)
            {
                case HorizontalAlignment.Left:
                    break;
                case HorizontalAlignment.Center:
                    // Because \an8 and \an9 anchor the top-centre and top-right, x moves to that
                    // point. With AssRect.Left 100, Width 200 and paddingx 10, Left gives 110,
                    // Center 110 + 100 − 10 = 200 and Right 110 + 200 − 20 = 290.
                    x += segmentText.Width.Value / 2 - paddingx;
                    break;
                case HorizontalAlignment.Right:
                    x += segmentText.Width.Value - paddingx * 2;
                    break;
            }



            // 字幕旋转属性，如果angle属性为0时则不设置org属性
            #region 旋转属性



            string orgText = "";
            // A rotation origin is written for a static angle or for either 360° spin; without
            // \org, ASS rotates around the anchor point.
            if (segmentText.Angle.Value != 0 || segmentText.Motion == TextWarterMarkMoTionType.RotateClock360 || segmentText.Motion == TextWarterMarkMoTionType.RotateCounterClock360)
            {
                // 矩形区域旋转
                double xShad = 0;
                double yShad = 0;
                segmentText.GetShad(ref xShad, ref yShad);
                double moveXValue = 0;
                double moveyValue = paddingy - yShad;
                double orgOffsetX = 0;
                double orgOffsetY = 0;

                // The origin is the box centre, shifted per alignment by the padding minus the
                // shadow offset. Left alignment with x 110, Width 200, paddingx 10 and no shadow
                // gives 110 + 100 − 10 − 2.5 = 197.5 on the x axis.
                switch (segmentText.Alignment.Value)
                {
                    case HorizontalAlignment.Left:
                        moveXValue = paddingx - xShad;
                        orgOffsetX = moveXValue * -1;
                        orgOffsetY = moveyValue * -1;
                        break;
                    case HorizontalAlignment.Center:
                        moveXValue = xShad;
                        orgOffsetX = segmentText.Width.Value / 2 * -1 + moveXValue;
                        orgOffsetY = moveyValue * -1;
                        break;
                    case HorizontalAlignment.Right:
                        moveXValue = paddingx + xShad;
                        orgOffsetX = segmentText.Width.Value * -1 + moveXValue;
                        orgOffsetY = moveyValue * -1;
                        break;
                }

                orgOffsetX -= (segmentText.ShadowDataStyle.ShowShadow.Value) ? 0 : 2.5;
                orgOffsetY -= (segmentText.ShadowDataStyle.ShowShadow.Value) ? 0 : 2.5;
                // x and y need -2.5 because it do not have shad the background space will less that the text
                orgText += string.Format("\\org({0},{1})", x + (segmentText.Width.Value / 2) + orgOffsetX, y + (segmentText.Height.Value / 2) + orgOffsetY);



            }
            #endregion

            // 字幕动画属性
            #region 动画属性
            string mouText = "";
            string posText = "";
            string moveFrom = "";
            string moveTo = "";
            string moveTimes = "";
            double startXOffset = 0;
            double endXOffset = 0;
            double value3 = 0;
            System.Windows.Size tempSize = new Size();

            // 永久显示，字幕不显示动画
            if (segmentText.Motion.ToString() == "None" || !isUseMotion)
            {
                // With no motion, or motion disabled for this call, the result is a static \pos at
                // the computed point.
                return orgText + string.Format("\\pos({0},{1})", x, y);
            }
            else
            {
                // Motion times are relative to the line start, so the span is rebased to 0.
                // Motions whose names lack "Roll" last MotionDuration seconds capped at 4
                // (MotionDuration 6 gives 4000 ms), while UpRoll, DownRoll, LeftRoll and RightRoll
                // use the whole line length.
                endTime = endTime - startTime;
                startTime = 0;
                if (!segmentText.Motion.ToString().Contains("Roll"))
                {
                    endTime = (segmentText.MotionDuration > 4 ? 4 : segmentText.MotionDuration) * 1000;
                }
                switch (segmentText.Motion)
                {
                    case TextWarterMarkMoTionType.MoveUp:
                        // \move(x1,y1,x2,y2,t1,t2) slides from the first point to the second
                        // between t1 and t2 ms and then holds. MoveUp enters from the bottom edge
                        // of the script frame, AssSize.Height.
                        moveFrom = string.Format("{0},{1}", x, segmentText.AssSize.Height);
                        moveTo = string.Format("{0},{1}", x, y);
                        moveTimes = string.Format("{0},{1}", startTime, endTime);
                        mouText = "\\move(" + moveFrom + "," + moveTo + "," + moveTimes + ")";
                        break;
                    case TextWarterMarkMoTionType.MoveDown:
                        // MoveDown starts one segment height above the top edge.
                        moveFrom = string.Format("{0},{1}", x, -1 * segmentText.Height.Value);
                        moveTo = string.Format("{0},{1}", x, y);
                        moveTimes = string.Format("{0},{1}", startTime, endTime);
                        mouText = "\\move(" + moveFrom + "," + moveTo + "," + moveTimes + ")";
                        break;
                    case TextWarterMarkMoTionType.MoveLeft:
                        switch (segmentText.Alignment.Value)
                        {
                            case HorizontalAlignment.Center:
                                startXOffset = segmentText.Width.Value / 2 + paddingx;
                                break;
                            case HorizontalAlignment.Right:
                                startXOffset = segmentText.Width.Value + paddingx * 2;
                                break;
                        }

                        // MoveLeft starts from the right edge of the frame plus the
                        // alignment-dependent offset chosen above; left alignment adds nothing.
                        moveFrom = string.Format("{0},{1}", segmentText.AssSize.Width + startXOffset, y);
                        moveTo = string.Format("{0},{1}", x, y);
                        moveTimes = string.Format("{0},{1}", startTime, endTime);
                        mouText = "\\move(" + moveFrom + "," + moveTo + "," + moveTimes + ")";
                        break;
                    case TextWarterMarkMoTionType.MoveRight:
                        switch (segmentText.Alignment.Value)
                        {
                            case HorizontalAlignment.Center:
                                startXOffset = segmentText.Width.Value / 2 - paddingx;
                                break;
                            case HorizontalAlignment.Right:
                                startXOffset = segmentText.Width.Value - paddingx * 2;
                                break;
                        }

                        // MoveRight starts one segment width left of the frame, corrected by an
                        // alignment offset for centre and right anchors.
                        moveFrom = string.Format("{0},{1}", -1 * segmentText.Width.Value + startXOffset, y);
                        moveTo = string.Format("{0},{1}", x, y);
                        moveTimes = string.Format("{0},{1}", startTime, endTime);

                        mouText = "\\move(" + moveFrom + "," + moveTo + "," + moveTimes + ")";
                        break;
                    case TextWarterMarkMoTionType.UpRoll:
                        // UpRoll scrolls over the whole line length from below the frame to above
                        // it, with each end pushed out by twice the vertical padding.
                        moveFrom = string.Format("{0},{1}", x, segmentText.AssSize.Height + paddingy * 2);
                        moveTo = string.Format("{0},{1}", x, -1 * segmentText.Height.Value - paddingy * 2);
                        moveTimes = string.Format("{0},{1}", startTime, endTime);
                        mouText = "\\move(" + moveFrom + "," + moveTo + "," + moveTimes + ")";
                        break;
                    case TextWarterMarkMoTionType.DownRoll:
                        // DownRoll runs from one segment height above the frame down to its bottom
                        // edge.
                        moveFrom = string.Format("{0},{1}", x, -1 * segmentText.Height.Value);
                        moveTo = string.Format("{0},{1}", x, segmentText.AssSize.Height);
                        moveTimes = string.Format("{0},{1}", startTime, endTime);
                        mouText = "\\move(" + moveFrom + "," + moveTo + "," + moveTimes + ")";
                        break;
                    case TextWarterMarkMoTionType.LeftRoll:

                        switch (segmentText.Alignment.Value)
                        {
                            case HorizontalAlignment.Center:
                                startXOffset = segmentText.Width.Value / 2 + paddingx;
                                endXOffset = segmentText.Width.Value / 2 - paddingx;
                                break;
                            case HorizontalAlignment.Right:
                                startXOffset = segmentText.Width.Value - paddingx;
                                endXOffset = segmentText.Width.Value + paddingx;
                                break;
                        }
                        // LeftRoll and RightRoll cross the full frame width over the whole line,
                        // with start and end offsets chosen per alignment.
                        moveFrom = string.Format("{0},{1}", segmentText.AssSize.Width + startXOffset, y);
                        moveTo = string.Format("{0},{1}", -1 * segmentText.Width.Value + endXOffset, y);
                        moveTimes = string.Format("{0},{1}", startTime, endTime);
                        mouText = "\\move(" + moveFrom + "," + moveTo + "," + moveTimes + ")";
                        break;
                    case TextWarterMarkMoTionType.RightRoll:

                        switch (segmentText.Alignment.Value)
                        {
                            case HorizontalAlignment.Center:
                                startXOffset = segmentText.Width.Value / 2 - paddingx;
                                endXOffset = segmentText.Width.Value / 2 + paddingx;
                                break;
                            case HorizontalAlignment.Right:
                                startXOffset = segmentText.Width.Value - paddingx * 2;
                                endXOffset = segmentText.Width.Value + paddingx * 2;
                                break;
                        }
                        moveFrom = string.Format("{0},{1}", -1 * segmentText.Width.Value + startXOffset, y);
                        moveTo = string.Format("{0},{1}", segmentText.AssSize.Width + endXOffset, y);
                        moveTimes = string.Format("{0},{1}", startTime, endTime);
                        mouText = "\\move(" + moveFrom + "," + moveTo + "," + moveTimes + ")";
                        break;
                    case TextWarterMarkMoTionType.ZoomOut:
                    case TextWarterMarkMoTionType.ZoomIn:
                        double fontSize = segmentText.FontSize.Value;
                        // ZoomIn starts at half the editor font size and ZoomOut at one and a half
                        // times, both converted with the same +3 and scaling as GetParagraph's
                        // \fs. FontSize 20 zooming in starts at 10, which is \fs26 at
                        // EditorPercent 0.5 and AssPersent 1, and grows to \fs46.
                        double startFontSize = (segmentText.Motion == TextWarterMarkMoTionType.ZoomIn) ? fontSize * 0.5 : fontSize * 1.5;
                        var assEndFontSize = Math.Round((fontSize + 3) / TrackBasedObject.EditorPercent * segmentText.AssPersent, 3);
                        var assStartFontSize = Math.Round((startFontSize + 3) / TrackBasedObject.EditorPercent * segmentText.AssPersent, 3);
                        // The start size is measured by setting FontSize temporarily and calling
                        // CalculateSize. CanExcuteAss is false across the change, and FontSize is
                        // restored before it is set back to true; CalculateSize also overwrites
                        // AssText as a side effect.
                        CanExcuteAss = false;
                        segmentText.FontSize.Value = startFontSize;
                        tempSize = segmentText.CalculateSize();
                        segmentText.FontSize.Value = fontSize;
                        CanExcuteAss = true;
                        switch (segmentText.Alignment.Value)
                        {
                            case HorizontalAlignment.Left:
                                // The start position keeps the smaller or larger text on the final
                                // box. Left alignment shifts x by half the width difference (final
                                // 200 wide, start 100 wide gives +50), right alignment by the
                                // negative, and centre needs no shift; y always shifts by half the
                                // height difference.
                                startXOffset = (segmentText.Width.Value - tempSize.Width) / 2;
                                break;
                            case HorizontalAlignment.Center:
                                startXOffset = 0;
                                break;
                            case HorizontalAlignment.Right:
                                startXOffset = -(segmentText.Width.Value - tempSize.Width) / 2;
                                break;
                        }
                        moveFrom = string.Format("{0},{1}", x + startXOffset, y + (segmentText.Height.Value - tempSize.Height) / 2);
                        moveTo = string.Format("{0},{1}", x, y);
                        moveTimes = string.Format("{0},{1}", startTime, endTime);
                        // \fs sets the start size, and \t(t1,t2,\fs…) animates to the final size
                        // over the same span as the \move.
                        mouText = string.Format(@"\move({0},{1},{2})\fs{3}\t({4},\fs{5})", moveFrom, moveTo, moveTimes, assStartFontSize, moveTimes, assEndFontSize);
                        break;
                    case TextWarterMarkMoTionType.RotateClock360:
                    case TextWarterMarkMoTionType.RotateCounterClock360:

                        posText = string.Format("\\pos({0},{1})", x, y);
                        // \t without times spans the whole line, so RotateClock360 turns by −360,
                        // clockwise on screen, and the counter-clockwise variant by +360, around
                        // the \org written above.
                        posText += string.Format(@"\fr0\t(\frz{0})", segmentText.Motion == TextWarterMarkMoTionType.RotateClock360 ? -360 : 360);


                        mouText = posText;
                        break;
                    case TextWarterMarkMoTionType.FadeIO:
                        // \fade(255,0,0,t1,t2,t3,t4) goes from transparent to opaque between t1
                        // and t2 and then stays opaque. With the span cut to 80%, a 4000 ms motion
                        // gives times 0,3200,3200,3200.
                        endTime = endTime * 0.8;
                        var time = string.Format("{0},{1},{2},{3}", startTime, endTime, endTime, endTime);
                        posText = string.Format("\\pos({0},{1})", x, y);
                        posText += string.Format(@"\fade({0},{1},{2},{3})", 255, 0, 0, time);
                        mouText = posText;
                        break;
                    case TextWarterMarkMoTionType.LeftPartToWhole:
                        switch (segmentText.Alignment.Value)
                        {
                            case HorizontalAlignment.Center:
                                startXOffset = segmentText.Width.Value / 2 * -1;
                                break;
                            case HorizontalAlignment.Right:
                                startXOffset = -segmentText.Width.Value + paddingy * 5;
                                break;
                        }
                        // The PartToWhole motions slide in by one full width or height and append
                        // an \iclip from GetMotionIclip, so the part outside the segment's box
                        // stays hidden while it moves.
                        moveFrom = string.Format("{0},{1}", x - segmentText.Width.Value, y);
                        moveTo = string.Format("{0},{1}", x, y);
                        moveTimes = string.Format("{0},{1}", startTime, endTime);
                        mouText = "\\move(" + moveFrom + "," + moveTo + "," + moveTimes + ")" + GetMotionIclip(segmentText);
                        break;
                    case TextWarterMarkMoTionType.RightPartToWhole:
                        switch (segmentText.Alignment.Value)
                        {
                            case HorizontalAlignment.Center:
                                startXOffset = segmentText.Width.Value / 2 * -1;
                                break;
                            case HorizontalAlignment.Right:
                                startXOffset = -segmentText.Width.Value;
                                break;
                        }
                        moveFrom = string.Format("{0},{1}", x + segmentText.Width.Value, y);
                        moveTo = string.Format("{0},{1}", x, y);
                        moveTimes = string.Format("{0},{1}", startTime, endTime);
                        mouText = "\\move(" + moveFrom + "," + moveTo + "," + moveTimes + ")" + GetMotionIclip(segmentText);
                        break;
                    case TextWarterMarkMoTionType.UpPartToWhole:
                        moveFrom = string.Format("{0},{1}", x, y - segmentText.Height.Value);
                        moveTo = string.Format("{0},{1}", x, y);
                        moveTimes = string.Format("{0},{1}", startTime, endTime);
                        mouText = "\\move(" + moveFrom + "," + moveTo + "," + moveTimes + ")" + GetMotionIclip(segmentText);
                        break;
                    case TextWarterMarkMoTionType.DownPartToWhole:
                        // DownPartToWhole starts an extra three vertical paddings lower than the
                        // segment height alone.
                        moveFrom = string.Format("{0},{1}", x, y + segmentText.Height.Value + paddingy * 3);
                        moveTo = string.Format("{0},{1}", x, y);
                        moveTimes = string.Format("{0},{1}", startTime, endTime);
                        mouText = "\\move(" + moveFrom + "," + moveTo + "," + moveTimes + ")" + GetMotionIclip(segmentText);
                        break;
                    default:
                        // Any other Motion value falls back to a static \pos.
                        posText = string.Format("\\pos({0},{1})", x, y);
                        mouText = posText;
                        break;
                }
            }
            #endregion

            // The origin tag, when present, precedes the position or motion tags.
            return orgText + mouText;
        }

        /// <summary>
        /// Motion修饰
        /// </summary>
        /// <param name="segmentText"></param>
        /// <param name="adjustValue"></param>
        /// <returns></returns>
        internal static string GetMotionIclip(this SegmentText segmentText, double adjustValue = 2)
        {
            // Only the four PartToWhole motions get a clip; any other motion returns an empty
            // string, so the result can be appended without a check.
            if (segmentText.Motion != TextWarterMarkMoTionType.DownPartToWhole && segmentText.Motion != TextWarterMarkMoTionType.UpPartToWhole && segmentText.Motion != TextWarterMarkMoTionType.LeftPartToWhole && segmentText.Motion != TextWarterMarkMoTionType.RightPartToWhole)
            {
                return "";
            }
            string iclip = "";
            double left = segmentText.Left.Value;
            double top = segmentText.Top.Value;
            double width = segmentText.Width.Value;
            double height = segmentText.Height.Value;
            double assWidth = segmentText.AssSize.Width;
            double assHeight = segmentText.AssSize.Height;
            // The angle is mirrored the same way as \fr in GetParagraph: 30 becomes 330, and 0
            // stays 0.
            double angle = (360 - (segmentText.Angle.Value)) % 360;
            double newangle = 0;
            Point center = new Point(left + width / 2, top + height / 2);
            Point edgeStart = new Point();
            Point edgeEnd = new Point();
            switch (segmentText.Motion)
            {
                // The chosen edge is the side the text arrives from, moved adjustValue units
                // (default 2) into the box. newangle records which way that edge faces after
                // adding 0, 90, 180 or 270 degrees.
                case TextWarterMarkMoTionType.RightPartToWhole:
                    width = width - adjustValue;
                    edgeStart = new Point(left + width, top);
                    edgeEnd = new Point(left + width, top + height);
                    newangle = angle;
                    break;
                case TextWarterMarkMoTionType.LeftPartToWhole:
                    left = left + adjustValue;
                    edgeStart = new Point(left, top + height);
                    edgeEnd = new Point(left, top);
                    newangle = angle + 180;
                    break;
                case TextWarterMarkMoTionType.UpPartToWhole:
                    top = top + adjustValue;
                    edgeStart = new Point(left, top);
                    edgeEnd = new Point(left + width, top);
                    newangle = angle + 90;
                    break;
                case TextWarterMarkMoTionType.DownPartToWhole:
                    height = height - adjustValue;
                    edgeStart = new Point(left + width, top + height);
                    edgeEnd = new Point(left, top + height);
                    newangle = angle + 270;
                    break;
            }
            // One wrap is enough: angle is below 360, so newangle is below 630 and lands in 0 to
            // 360 after subtracting 360 once.
            newangle = newangle > 360 ? newangle - 360 : newangle;
            // Both ends of the edge are rotated about the box centre by angle and truncated to
            // whole units by ToDrawingPoint.
            var rotatedEdgeStart = GetRotatePoint(edgeStart, center, angle).ToDrawingPoint();
            var rotatedEdgeEnd = GetRotatePoint(edgeEnd, center, angle).ToDrawingPoint();


            if (newangle == 0 || newangle == 360)
            {
                // Each branch builds a polygon from the rotated edge out to the frame border
                // (assWidth × assHeight) on the side the text comes from, and \iclip hides
                // whatever lies inside it. Example: RightPartToWhole with Left 100, Width 200 and
                // Angle 0 in a 1920 × 1080 frame gives edge x 298 and m 298 0 l 298 1080 l 1920
                // 1080 l 1920 0.
                iclip = string.Format("m {0} 0 l {1} {2} l {3} {4} l {5} 0", rotatedEdgeStart.X, rotatedEdgeStart.X, assHeight, assWidth, assHeight, assWidth);
            }
            else if (0 < newangle && newangle < 90)
            {
                iclip = string.Format("m {0} 0 l {1} {2} l {3} {4} l {5} {6} l {7} 0", rotatedEdgeStart.X, rotatedEdgeStart.X, rotatedEdgeStart.Y, rotatedEdgeEnd.X, rotatedEdgeEnd.Y, assWidth, rotatedEdgeEnd.Y, assWidth);
            }
            else if (newangle == 90)
            {
                iclip = string.Format("m 0 0 l 0 {0} l {1} {2} l {3} 0", rotatedEdgeStart.Y, assWidth, rotatedEdgeStart.Y, assWidth);
            }
            else if (90 < newangle && newangle < 180)
            {
                iclip = string.Format("m 0 0 l 0 {0} l {1} {2} l {3} {4} l {5} 0", rotatedEdgeStart.Y, rotatedEdgeStart.X, rotatedEdgeStart.Y, rotatedEdgeEnd.X, rotatedEdgeEnd.Y, rotatedEdgeEnd.X);
            }
            else if (newangle == 180)
            {
                iclip = string.Format("m 0 0 l {0} 0 l {1} {2} l 0 {3}", rotatedEdgeStart.X, rotatedEdgeStart.X, assHeight, assHeight);
            }
            else if (180 < newangle && newangle < 270)
            {
                iclip = string.Format("m 0 {0} l {1} {2} l {3} {4} l {5} {6} l 0 {7}", rotatedEdgeEnd.Y, rotatedEdgeEnd.X, rotatedEdgeEnd.Y, rotatedEdgeStart.X, rotatedEdgeStart.Y, rotatedEdgeStart.X, assHeight, assHeight);
            }
            else if (newangle == 270)
            {
                iclip = string.Format("m 0 {0} l {1} {2} l {3} {4} l 0 {5}", rotatedEdgeEnd.Y, assWidth, rotatedEdgeEnd.Y, assWidth, assHeight, assHeight);
            }
            else if (270 < newangle && newangle < 360)
            {
                iclip = string.Format("m {0} {1} l {2} {3} l {4} {5} l {6} {7} l {8} {9}", rotatedEdgeEnd.X, assHeight, rotatedEdgeEnd.X, rotatedEdgeEnd.Y, rotatedEdgeStart.X, rotatedEdgeStart.Y, assWidth, rotatedEdgeStart.Y, assWidth, assHeight);
            }

            return "\\iclip(" + iclip + ")";
        }

        /// <summary>
        /// 旋转转换，startPoint，centerPoint点也要做角度转换
        /// </summary>
        /// <param name="startPoint"></param>
        /// <param name="centerPoint"></param>
        /// <param name="angle"></param>
        /// <returns></returns>
        public static Point GetRotatePoint(Point startPoint, Point centerPoint, double angle)
        {
            // Rotates startPoint about centerPoint by angle degrees, counter-clockwise on screen.
            // It takes the polar angle of the offset with y flipped upward, adds the angle, and
            // converts back, flipping y again. Example: (10,0) about (0,0) by 90 gives polar angle
            // 0, new angle 90°, offset (0,10) and a result of about (0,−10), above the centre.
            // Multiples of 360 return the point unchanged.
            if (angle % 360 == 0)
            {
                return startPoint;
            }
            double _x_Length = startPoint.X - centerPoint.X;
            double _y_Length = startPoint.Y - centerPoint.Y;
            double _length = Math.Sqrt(_x_Length * _x_Length + _y_Length * _y_Length);
            double _pointDegrees = (angle / 180d) * Math.PI;
            double _x_LengthDegrees = 0;

            // Axis-aligned offsets get exact polar angles, and the four quadrant branches apply
            // Atan to the absolute ratio and place the result in the right quadrant; a zero offset
            // keeps angle 0 and length 0.
            if (_x_Length == 0 && _y_Length == 0)
            {
                _x_LengthDegrees = 0;
            }
            else if (_y_Length == 0 && _x_Length > 0)
            {
                _x_LengthDegrees = 0;
            }
            else if (_y_Length == 0 && _x_Length < 0)
            {
                _x_LengthDegrees = Math.PI;
            }
            else if (_x_Length == 0 && _y_Length < 0)
            {
                _x_LengthDegrees = Math.PI / 2;
            }
            else if (_x_Length == 0 && _y_Length > 0)
            {
                _x_LengthDegrees = (3 * Math.PI) / 2;
            }
            else if (_x_Length > 0 && _y_Length < 0)
            {
                _x_LengthDegrees = Math.Atan((-_y_Length) / _x_Length);
            }
            else if (_x_Length > 0 && _y_Length > 0)
            {
                _x_LengthDegrees = 2 * Math.PI - Math.Atan(_y_Length / _x_Length);
            }
            else if (_x_Length < 0 && _y_Length > 0)
            {
                _x_LengthDegrees = Math.PI + Math.Atan(_y_Length / (-_x_Length));
            }
            else if (_x_Length < 0 && _y_Length < 0)
            {
                _x_LengthDegrees = Math.PI - Math.Atan((-_y_Length) / (-_x_Length));
            }
            // Subtracting 2π does not change the cosine or sine that follow.
            double _rotateDegrees = _x_LengthDegrees + _pointDegrees - 2 * Math.PI;
            var tempPoint = new Point(_length * Math.Cos(_rotateDegrees), _length * Math.Sin(_rotateDegrees));
            return new Point(centerPoint.X + tempPoint.X, centerPoint.Y - tempPoint.Y);
        }
        public static System.Drawing.Point ToDrawingPoint(this System.Windows.Point point)
        {
            // The cast truncates toward zero: 2.9 becomes 2, and −2.9 becomes −2.
            return new System.Drawing.Point((int)point.X, (int)point.Y);
        }

        #endregion

        #region 获取字体名称

        /// <summary>
        /// 获取字体名称
        /// </summary>
        /// <param name="fontFamily"></param>
        /// <returns></returns>
        internal static string FontFamilyName(this System.Windows.Media.FontFamily fontFamily)
        {
            // A null family becomes Arial, so the \fn tag always names a font.
            if (fontFamily == null)
            {
                return "Arial";
            }
            try
            {
                /*
                 * 特殊处理了字体要使用全名的问题
                 * 目前支持两种字体：系统字体和文件字体
                 */
                var fontString = Convert.ToString(fontFamily);
                // A family string that contains file: and a # (a font file URI plus face name) is
                // resolved by loading the file part as a GlyphTypeface and taking its first Win32
                // family name. Other families return Source.
                if (fontString.Split('#').Count() > 1 && fontString.Contains("file:"))
                {
                    var temGlyphTypeface = new System.Windows.Media.GlyphTypeface(new Uri(fontString.Split('#')[0]));
                    return temGlyphTypeface?.Win32FamilyNames.FirstOrDefault().Value;
                }
                return fontFamily.Source;
            }
            catch (System.Exception)
            {
                // On any failure, such as a file that cannot be loaded, the first of the family's
                // names is used.
                var fontFamilyNames = fontFamily.FamilyNames.Values;
                return fontFamilyNames.FirstOrDefault();
            }
        }

        internal static string FontFamilyName2(this System.Windows.Media.FontFamily fontFamily)
        {
            try
            {
                /*处理系统字体跟文件字体的问题*/
                var lang = Localization.Helper.LanguageManager.Instance.Language;
                // For any UI language other than en, a family name localized for that language is
                // returned when the family has one.
                if (!string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase))
                {
                    var familyNames = fontFamily?.FamilyNames;
                    // 当设置为中文时：如果有中文名，尽量使用中文。以方便后面预览和导出中遍历fontFamily.FamilyNames获取Family字段时获取正确的名字。
                    var xmlLang = System.Windows.Markup.XmlLanguage.GetLanguage(DisplaySystemFontFamily.GetIetfLanguageTag(lang));
                    if (familyNames?.ContainsKey(xmlLang) == true)
                    {
                        return familyNames[xmlLang];
                    }
                }

                var fontString = System.Convert.ToString(fontFamily);
                if (fontString.Split('#').Count() > 1 && fontString.Contains("file:"))// 这种情况下需要解析出文件字体中#后面的实际字体名，否则在使用编辑字体时，会出现字体异常的问题（只从文件名中提取字体名是错误的）。
                {
                    // File fonts are resolved through DisplaySystemFontFamily.GetFontNameSingle
                    // using the full family string.
                    return DisplaySystemFontFamily.Instance.GetFontNameSingle(fontString);
                }
            }
            catch { }
            // Errors are swallowed and the family's string form is returned; a null family gives
            // an empty string, because Convert.ToString returns String.Empty for a null object.
            return System.Convert.ToString(fontFamily);
        }

        #endregion

        /// <summary>
        /// 判断文本类型段是否只包含文字段
        /// </summary>
        /// <param name="textItem"></param>
        /// <returns></returns>
        internal static bool OnlyIncludeText(this TextItem textItem)
        {
            // A SubtitleItem counts as text-only without inspection. Other items qualify when
            // every entry in their DescriptionText is a SegmentText, which includes an empty list.
            if (textItem is SubtitleItem)
            {
                return true;
            }

            if ((textItem.DescriptionBase.Value as DescriptionText).Items.Any(o => !(o is SegmentText)))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 判断轨道段是否只包含文字段
        /// </summary>
        /// <param name="textItem"></param>
        /// <returns></returns>
        internal static bool OnlyIncludeText2(this TrackItem textItem)
        {
            // Items that are not TextItem always count as text-only; TextItems, including
            // SubtitleItem, have their entries inspected.
            if (textItem is TextItem)
            {
                if ((textItem.DescriptionBase.Value as DescriptionText).Items.Any(o => !(o is SegmentText)))
                {
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// 是否含有字幕段;
        /// </summary>
        /// <returns></returns>
        internal static bool TrackHasTextItems()
        {
            // True when any text track has any item, or any video track holds a VideoTextItem;
            // hidden tracks are counted too.
            var isHasItems = false;
            OutputMedia.Current.Value.Items.OfType<TextTrack>()?.ForEach(track =>
            {
                if (track.Items.Count > 0)
                {
                    isHasItems = true;
                }
            });
            OutputMedia.Current.Value.Items.OfType<VideoTrack>()?.ForEach(track =>
            {
                if (track.Items.OfType<VideoTextItem>().Count() > 0)
                {
                    isHasItems = true;
                }
            });
            return isHasItems;
        }

        #region 是否存在段编辑状态
        /// <summary>
        /// 获取轨道段的TextItem
        /// </summary>
        /// <param name="trackItem"></param>
        internal static TextItem GetTextItem(this IEditable trackItem)
        {
            // A VideoTextItem is represented by its TempTextItem; anything that is neither yields
            // null from the as cast.
            if (trackItem is VideoTextItem)
            {
                return (trackItem as VideoTextItem).TempTextItem;
            }
            else
            {
                return trackItem as TextItem;
            }
        }

        /// <summary>
        /// 设置段LFlag = false不可编辑状态、true可编辑状态
        /// </summary>
        /// <param name="trackItem"></param>
        /// <param name="isShowEditBox"></param>
        internal static void SetEditBoxVisib(this IEditable trackItem, bool isShowEditBox)
        {
            // Toggles IsDesignable on the DescriptionText's CacheSegment when that is a
            // SegmentBase; a null item or any other item type is ignored.
            if (trackItem != null)
            {
                if (trackItem is TextItem || trackItem is VideoTextItem)
                {
                    var segmentBase = (trackItem.GetTextItem()).DescriptionBase.Value as DescriptionText;
                    if (segmentBase.CacheSegment.Value is SegmentBase)
                    {
                        (segmentBase.CacheSegment.Value as SegmentBase).IsDesignable.Value = isShowEditBox;
                    }
                }
            }
        }

        /// <summary>
        /// 清除所有预览框: hides the edit box of every text item.
        /// </summary>
        internal static void SetAllEditBoxVisib()
        {
            // VideoTextItems pass through GetTextItem inside SetEditBoxVisib, so it is their
            // TempTextItem's cache segment that gets hidden.
            OutputMedia.Current.Value.Items.OfType<TextTrack>()?.ForEach(track =>
            {
                track.Items.OfType<TextItem>()?.ForEach(textItem => textItem.SetEditBoxVisib(false));
            });
            OutputMedia.Current.Value.Items.OfType<VideoTrack>()?.ForEach(track =>
            {
                track.Items.OfType<VideoTextItem>()?.ForEach(textItem => textItem.SetEditBoxVisib(false));
            });
        }

        /// <summary>
        /// 设置段属性修改状态
        /// </summary>
        /// <param name="trackItem"></param>
        /// <param name="isChange"></param>
        internal static void SetProperytyChange(this IEditable trackItem, bool isChange, SegmentBase segmentBase = null, bool isOnlyTextType = false)
        {
            // Raises a change notification on the outer item (the VideoTextItem itself, not its
            // TempTextItem). Then, unless isOnlyTextType excludes a SubtitleItem, it updates the
            // changed flag: true only when segmentBase is null or belongs to the item, while false
            // always clears it.
            if (trackItem != null)
            {
                if (trackItem is TextItem || trackItem is VideoTextItem)
                {
                    var textItem = trackItem.GetTextItem();
                    if (trackItem is VideoTextItem)
                    {
                        (trackItem as VideoTextItem).NotifyPropertyChanged();
                    }
                    else
                    {
                        textItem.NotifyPropertyChanged();
                    }
                    if (isOnlyTextType ? !(trackItem is SubtitleItem) : true)
                    {
                        if (isChange)
                        {
                            if (segmentBase == null || textItem.IsIncludeSegment(segmentBase))
                            {
                                (textItem.DescriptionBase.Value as DescriptionText).IsSegmentPropertyChangeed = true;
                            }
                        }
                        else
                        {
                            (textItem.DescriptionBase.Value as DescriptionText).IsSegmentPropertyChangeed = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 判断段属性是否被编辑更改过
        /// </summary>
        /// <param name="trackItem"></param>
        /// <returns>true表示发生变化；false表示没有发生变化</returns>
        internal static bool IsSegmentProperytyChange(this IEditable trackItem)
        {
            if (trackItem != null)
            {
                if (trackItem is TextItem || trackItem is VideoTextItem)
                {
                    // Reads the flag that SetProperytyChange maintains; a null item or any other
                    // item type reports false.
                    return (trackItem.GetTextItem().DescriptionBase.Value as DescriptionText).IsSegmentPropertyChangeed;
                }
            }
            return false;
        }

        /// <summary>
        /// 判断是否从Item添加了SegmentBase
        /// </summary>
        /// <param name="textItem"></param>
        /// <param name="segmentBase"></param>
        /// <returns></returns>
        internal static bool IsIncludeSegment(this TextItem textItem, SegmentBase segmentBase)
        {
            // Membership is decided by OnlyId, not by reference, so a separate object with the
            // same id also counts as included.
            if (textItem != null && segmentBase != null && (textItem.DescriptionBase.Value as DescriptionText).Items.Any(o => o.OnlyId == segmentBase.OnlyId))
            {
                return true;
            }
            return false;
        }

        internal static bool IsLoadTimeLine(this List<TrackItem> trackItems)
        {
            // Returns false only when every item is a TextItem holding nothing but SegmentText,
            // which includes an empty list; any other item type, or any non-text segment, gives
            // true.
            if (!trackItems.Any(o => !(o is TextItem)))
            {
                if (!trackItems.Any(o => !(o as TextItem).OnlyIncludeText2()))
                {
                    return false;
                }
            }
            return true;
        }
        #endregion

        #region IDesigneable的设置ass、CacheASs
        internal static void SetIDesigneableCacheAss(IDesigneable segment)
        {
            // Only a SegmentBase, with a TrackDesign as the current designer source, triggers a
            // cache rebuild, which runs without motion.
            if (!(segment is SegmentBase))
            {
                return;
            }
            var trackDesign = ViewModelLocator.Instance.WindowMain.DesignerSource.Value;
            if (trackDesign == null || !(trackDesign is TrackDesign))
            {
                return;
            }
            (trackDesign as TrackDesign).SetCacheAss();
        }

        internal static void SetIDesigneablePreviewAss(IDesigneable segment)
        {
            var trackDesign = ViewModelLocator.Instance.WindowMain.DesignerSource.Value;
            if (trackDesign == null || !(trackDesign is TrackDesign))
            {
                return;
            }
            // && binds tighter than ||, so a SegmentText always rebuilds the design cache, while a
            // SegmentColorVideo does so only while an item is being edited.
            if (segment is SegmentText || segment is SegmentColorVideo&& TrackItem.EditingItem.Value!=null)
            {
                IsSubtitleRefresh = true;
                (trackDesign as TrackDesign).SetCacheAss();
            }
            else if (segment is SegmentImage || segment is SegmentVideo || segment is SegmentColorVideo)
            {
                // With nothing in editing, image, video and colour-bar segments and media
                // extension items send an InitSource2 message with the current pointer position
                // instead of rebuilding ASS.
                if (TrackItem.EditingItem.Value == null)
                {
                    MessageBus.Current.SendMessage(new InitSourceParam("SetIDesigneable", ViewModelLocator.Instance.AreaOperating.PointPosition, false), "InitSource2");
                }
            }
            else if (segment is MediaExtensionItem)
            {
                if (TrackItem.EditingItem.Value == null)
                {
                    MessageBus.Current.SendMessage(new InitSourceParam("SetIDesigneable", ViewModelLocator.Instance.AreaOperating.PointPosition, false), "InitSource2");
                }
            }
        }
        #endregion

        #region 设置预览动画效果
        /// <summary>
        /// 预览时候加上动效果，用来处理字幕的预览
        /// <param type="start|end" name="type">预览类型</param>
        /// </summary>
        public static void MotionPreview(string type)
        {
            // "start" turns the motion-preview flag on, rebuilds the editing item's cache with
            // motion and seeks the main player to the item's start, which is skipped for a
            // VideoTextItem. Playback starts 300 ms later on the UI dispatcher; frame 250 at 25
            // fps seeks to 10 s.
            if (type == "start")
            {
                ViewModelLocator.Instance.AreaOperating.IsPreviewTextMotion.Value = true;
                if (TrackItem.EditingItem.Value != null)
                {
                    if (TrackItem.EditingItem.Value is TextItem || TrackItem.EditingItem.Value is VideoTextItem)
                    {
                        var isVideoTextItem = TrackItem.EditingItem.Value is VideoTextItem;

                        TrackItem.EditingItem.Value.GetTextItem().SetCacheAss(true);

                        if (!isVideoTextItem)
                        {
                            PlayerService.SetProgress(PlayerService.MainPlayer, Convert.ToDouble(Convert.ToDecimal(TrackItem.EditingItem.Value.GetTextItem().TrackLeft.Value) /TrackBasedObject.FrameRate.Value));
                        }
                        Observable.Timer(TimeSpan.FromMilliseconds(300)).ObserveOnUIDispatcher().Subscribe(p=> 
                        {
                            PlayerService.SetPlaying(PlayerService.MainPlayer, true);
                        });
                    }
                }
            }
            else
            {
                // Any other type acts only while the flag is on: it clears the flag, pauses
                // playback and rebuilds the cache without motion, synchronously on the dispatcher.
                if (ViewModelLocator.Instance.AreaOperating.IsPreviewTextMotion.Value)
                {
                    ViewModelLocator.Instance.AreaOperating.IsPreviewTextMotion.Value = false;
                    if (TrackItem.EditingItem.Value != null)
                    {
                        if (TrackItem.EditingItem.Value is TextItem || TrackItem.EditingItem.Value is VideoTextItem)
                        {
                            var isVideoTextItem = (TrackItem.EditingItem.Value is VideoTextItem);
                            PlayerService.SetPlaying(PlayerService.MainPlayer, false);
                            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                TrackItem.EditingItem.Value.GetTextItem().SetCacheAss();
                            }));
                            // Only "end" also seeks back to the item's start 300 ms later, and a
                            // VideoTextItem goes back to 0.
                            if (type == "end")
                            {
                                var startTime = isVideoTextItem ? 0 : TrackItem.EditingItem.Value.GetTextItem().TrackLeft.Value;
                                Observable.Timer(TimeSpan.FromMilliseconds(300)).ObserveOnUIDispatcher().Subscribe(p =>
                                {
                                    PlayerService.SetProgress(PlayerService.MainPlayer, Convert.ToDouble(Convert.ToDecimal(startTime) / TrackBasedObject.FrameRate.Value));
                                });
                            }
                        }
                    }
                }
            }
        }
        #endregion

    }

    #endregion

}
