/*
 * Models subtitle events and styles for Advanced SubStation Alpha scripts, with an SRT-style time
 * format. Paragraph carries one event's text, timing and ASS fields. TimeCode wraps a non-negative
 * millisecond count. SsaStyle keeps its fields as strings and writes them in whatever order a
 * Format line names. AdvancedSubStationAlpha builds the default style line and turns line breaks
 * in event text into ASS breaks.
 */
using System;

namespace Zenvitor.VideoEditor.SubtitleEdit
{
    /// <summary>
    /// One subtitle event: text, timing and the ASS event fields.
    /// </summary>
    public class Paragraph
    {
        public int Number { get; set; }

        public string Text { get; set; }

        /// <summary>
        /// Both times start at zero rather than null, so a new paragraph formats as 00:00:00,000.
        /// </summary>
        public TimeCode StartTime { get; set; } = new TimeCode(0);

        public TimeCode EndTime { get; set; } = new TimeCode(0);

        public int Layer { get; set; }

        public string Style { get; set; }

        public string Actor { get; set; }

        public string Extra { get; set; }

        public string MarginL { get; set; }

        public string MarginR { get; set; }

        public string MarginV { get; set; }

        public string Effect { get; set; }

        public bool IsComment { get; set; }
    }

    /// <summary>
    /// A point in time in milliseconds. ToString gives the SRT form "hh:mm:ss,fff".
    /// </summary>
    public class TimeCode
    {
        private readonly TimeSpan _time;

        public TimeCode(double totalMilliseconds)
        {
            // Negative input is clamped to zero, so -500 gives 00:00:00,000.
            _time = TimeSpan.FromMilliseconds(Math.Max(0, totalMilliseconds));
        }

        public double TotalMilliseconds => _time.TotalMilliseconds;

        /// <summary>
        /// Uses TotalHours so hours do not wrap after a day: 25 hours gives 25, not 1. The other
        /// parts are the remainders within their unit.
        /// </summary>
        public int Hours => (int)_time.TotalHours;

        public int Minutes => _time.Minutes;

        public int Seconds => _time.Seconds;

        public int Milliseconds => _time.Milliseconds;

        public override string ToString()
        {
            // 3723004 ms splits into 1 h, 2 min, 3 s and 4 ms, giving "01:02:03,004"; hours above
            // 99 print more digits.
            return string.Format("{0:00}:{1:00}:{2:00},{3:000}", Hours, Minutes, Seconds, Milliseconds);
        }
    }

    /// <summary>
    /// A [V4+ Styles] entry. Values not set keep the usual ASS defaults.
    /// </summary>
    public class SsaStyle
    {
        /// <summary>
        /// Values are kept as the literal text written into the script; together the initial values
        /// form the Default style.
        /// </summary>
        public string Name { get; set; } = "Default";
        public string Fontname { get; set; } = "Arial";
        public string Fontsize { get; set; } = "20";
        public string PrimaryColour { get; set; } = "&H00FFFFFF";
        public string SecondaryColour { get; set; } = "&H000000FF";
        public string OutlineColour { get; set; } = "&H00000000";
        public string BackColour { get; set; } = "&H00000000";
        public string Bold { get; set; } = "0";
        public string Italic { get; set; } = "0";
        public string Underline { get; set; } = "0";
        public string StrikeOut { get; set; } = "0";
        public string ScaleX { get; set; } = "100";
        public string ScaleY { get; set; } = "100";
        public string Spacing { get; set; } = "0";
        public string Angle { get; set; } = "0";
        public string BorderStyle { get; set; } = "1";
        public string Outline { get; set; } = "2";
        public string Shadow { get; set; } = "0";
        public string Alignment { get; set; } = "2";
        public string MarginL { get; set; } = "10";
        public string MarginR { get; set; } = "10";
        public string MarginV { get; set; } = "10";
        public string Encoding { get; set; } = "1";

        /// <summary>
        /// The "Style:" line with the values in the order of the given "Format:" line.
        /// </summary>
        public string ToRawAss(string styleFormat)
        {
            // Takes the text after the first colon and splits it on commas, so "Format: Name,
            // Fontsize" gives " Name" and " Fontsize"; with no colon, IndexOf returns -1 and the
            // whole string is used.
            var fields = styleFormat.Substring(styleFormat.IndexOf(':') + 1).Split(',');
            var values = new string[fields.Length];
            for (int i = 0; i < fields.Length; i++)
            {
                // Each field is trimmed and looked up as a public property with case-sensitive
                // matching; an unknown field gives "", which keeps the comma count aligned with
                // the Format line.
                var property = GetType().GetProperty(fields[i].Trim());
                values[i] = property?.GetValue(this) as string ?? "";
            }
            // With the default style this starts "Style: Default,Arial,20,&H00FFFFFF".
            return "Style: " + string.Join(",", values);
        }
    }

    public static class AdvancedSubStationAlpha
    {
        /// <summary>
        /// The "Default" style every script carries.
        /// </summary>
        public static string DefaultStyle => new SsaStyle().ToRawAss(
            "Format: Name, Fontname, Fontsize, PrimaryColour, SecondaryColour, OutlineColour, BackColour, Bold, Italic, Underline, StrikeOut, ScaleX, ScaleY, Spacing, Angle, BorderStyle, Outline, Shadow, Alignment, MarginL, MarginR, MarginV, Encoding");

        /// <summary>
        /// Event text with line breaks as ASS hard breaks (\N).
        /// </summary>
        public static string FormatText(Paragraph p)
        {
            // Replacing "\r\n" first keeps a stray "\r" out of the result, so "a\r\nb\nc" becomes
            // "a\Nb\Nc"; a lone "\r" is left unchanged, and null text gives "".
            return (p.Text ?? "").Replace("\r\n", "\\N").Replace("\n", "\\N");
        }
    }
}
