/*
 * Exports the timeline's text items as SRT, ASS or plain-text subtitle files. ExportSubtitle picks
 * the format, fetches items through AssCommon.GetUseTextItems with format-specific flags, and
 * hands them to one writer. Each writer sorts the items by TrackLeft, walks every SegmentText
 * inside each item's DescriptionText, and passes the built text to AssCommon.SaveText with the
 * optional encoding. SRT timing turns frame positions into milliseconds with the shared
 * TrackBasedObject.FrameRate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Controls.Primitives;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.View;
using Zenvitor.CommUtilities;
using Color = System.Windows.Media.Color;
using Zenvitor.CommUtilities.Services.Media;
using Zenvitor.Infrastructure;

namespace Zenvitor.VideoEditor.SubtitleEdit
{
    /// <summary>
    /// 字幕操作
    /// </summary>
    class SubtitleCommon
    {
        /// <summary>
        /// 导出srt流程-将时间轴字幕导出为Srt文件
        /// </summary>
        /// <param name="textItems"></param>
        /// <param name="savePath"></param>
        /// <param name="encoding"></param>
        internal static void ToSrt(List<TextItem> textItems, string savePath,Encoding encoding=null)
        {
            var paragraphs = new List<Paragraph>();
            int number = 1;
            // OrderBy is stable, so items starting on the same frame keep their list order.
            textItems.OfType<TextItem>().OrderBy(o => o.TrackLeft.Value).ForEach(textItem =>
            {
                // Every segment of an item gets that item's start and end time, so stacked
                // segments become overlapping SRT entries.
                foreach (var segmentText in (textItem.DescriptionBase.Value as DescriptionText).Items.OfType<SegmentText>())
                {
                    // Frames become milliseconds using decimal division. Example: TrackLeft 50,
                    // TrackWidth 75 at 25 fps gives 50/25*1000 = 2000 ms and 125/25*1000 = 5000
                    // ms.
                    var paragraph = GetSrtParagraph(segmentText,  (double)(Convert.ToDecimal( textItem.TrackLeft.Value) / TrackBasedObject.FrameRate.Value * 1000),
                   (double)(Convert.ToDecimal( (textItem.TrackLeft.Value + textItem.TrackWidth.Value)) / TrackBasedObject.FrameRate.Value * 1000));
                    // The counter runs across all items, so entry numbers start at 1 and stay
                    // consecutive whatever the segment count per item.
                    paragraph.Number = number++;
                    paragraphs.Add(paragraph);
                }
            });
            //写入到文件
            AssCommon.SaveText(ToSrtText(paragraphs), savePath,encoding);

        }

        /// <summary>
        /// 导出到Srt文件流程-将内存中的Srt字幕转换为Srt文本
        /// </summary>
        /// <param name="paragraphs"></param>
        /// <returns></returns>
        internal static string ToSrtText(List<Paragraph> paragraphs)
        {
            // Placeholder {4} is the newline, so each block is the number line, the "start -->
            // end" line, the text, and a blank separator line.
            const string templet = "{0}{4}{1} --> {2}{4}{3}{4}{4}";
            StringBuilder sb = new StringBuilder();
            foreach (var item in paragraphs)
            {
                sb.AppendFormat(templet, item.Number, item.StartTime, item.EndTime, item.Text, Environment.NewLine);
            }
            // Trim drops the final blank separator (and any outer whitespace of the first or last
            // text), then exactly one blank line is appended. An empty list yields just two
            // newlines.
            return sb.ToString().Trim() + Environment.NewLine + Environment.NewLine;
        }

        /// <summary>
        /// 导出srt文件流程-获取字幕段落
        /// </summary>
        /// <param name="segmentText"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
        internal static Paragraph GetSrtParagraph(SegmentText segmentText, double startTime, double endTime)
        {
            // A bare \n becomes \r\n while an existing \r\n is left alone, so "a\nb" becomes
            // "a\r\nb". Layer and Actor are filled but ToSrtText writes only number, times and
            // text.
            var text = new Paragraph
            {
                Text = Regex.Replace(segmentText.Text.Value, @"(?<!\r)\n", "\r\n"),
                Layer = segmentText.AssLayer,
                Actor = segmentText.OnlyId,
                StartTime = new TimeCode(startTime),
                EndTime = new TimeCode(endTime)
            };
            return text;
        }


        /// <summary>
        /// 从编辑器导出到Txt文件
        /// </summary>
        /// <param name="textItems"></param>
        /// <param name="savePath"></param>
        /// <param name="encoding"></param>
        internal static void ToTxt(List<TextItem> textItems, string savePath,Encoding encoding=null)
        {
            var sb = new StringBuilder();
            textItems.OfType<TextItem>().OrderBy(o => o.TrackLeft.Value).ForEach(textItem =>
            {
                foreach (var segmentText in (textItem.DescriptionBase.Value as DescriptionText).Items.OfType<SegmentText>())
                {
                    // One line per segment with no timing. Line breaks inside a segment are kept,
                    // so one segment can span several lines.
                    sb.Append(segmentText.Text.Value + Environment.NewLine);
                }
            });
            AssCommon.SaveText(sb.ToString(), savePath,encoding);
        }

        /// <summary>
        /// 从编辑器导出到Ass文件
        /// </summary>
        /// <param name="textItems"></param>
        /// <param name="savePath"></param>
        /// <param name="encoding"></param>
        internal static void ToAss(List<TextItem> textItems, string savePath,Encoding encoding=null)
        {
            //将ssaStyle字幕存在List内存中
            var ssaStyles = new List<SsaStyle>();
            var paragraphs = new List<Paragraph>();
            // An empty Size has zero area, which marks the size as still unknown.
            Size assSize = new Size();
            textItems.OfType<TextItem>().OrderBy(o => o.TrackLeft.Value).ForEach(textItem =>
            {
                // This runs until a segment with non-zero width and height is found. That first
                // size is used for the whole file.
                if (assSize.Width*assSize.Height==0)
                {
                    var segmentText =
                        (textItem.DescriptionBase.Value as DescriptionText).Items.OfType<SegmentText>()
                            .FirstOrDefault();
                    if (segmentText != null) assSize = segmentText.AssSize;
                }
                // Styles and dialogue paragraphs from each item are added to the two shared lists
                // through ref.
                AssCommon.GetAssStyle(textItem, ref ssaStyles, ref paragraphs, true, true, false, false);


            });
            // ToText combines the collected styles, the paragraphs and the size found above into
            // one ASS text.
            AssCommon.SaveText(AssCommon.ToText(ssaStyles, paragraphs,assSize),savePath,encoding);
        }


        /// <summary>
        /// 字幕类型枚举
        /// </summary>
        internal enum SubtitleType
        {
            Srt,
            Ass,
            Txt
        }

        /// <summary>
        /// 从编辑器导出不同格式的字幕文件流程
        /// </summary>
        /// <param name="subtitleType"></param>
        /// <param name="savePath"></param>
        /// <param name="encoding"></param>
        internal static void ExportSubtitle(SubtitleType subtitleType, string savePath,Encoding encoding=null)
        {
            // ASS asks GetUseTextItems for items with both flags true, while SRT and TXT pass
            // false. Any other enum value writes nothing.
            switch (subtitleType)
            {
                case SubtitleType.Srt:
                    ToSrt(AssCommon.GetUseTextItems(false, false), savePath, encoding);
                    break;
                case SubtitleType.Ass:
                    ToAss(AssCommon.GetUseTextItems(true, true), savePath,encoding);
                    break;
                case SubtitleType.Txt:
                    ToTxt(AssCommon.GetUseTextItems(false, false), savePath, encoding);
                    break;
            }
         
        }

    }
}
