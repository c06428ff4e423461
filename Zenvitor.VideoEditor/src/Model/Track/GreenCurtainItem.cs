using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Newtonsoft.Json;
using ReactiveUI.Fody.Helpers;

namespace Zenvitor.VideoEditor.Model.Track
{
    /// <summary>
    /// Chroma-key (green screen) settings of a clip. CurtainColor is a WPF colour string such as
    /// "#FF00FF00"; MediaLib takes colours as Win32 COLORREF (0x00BBGGRR).
    /// </summary>
    internal class GreenCurtainItem : ReactiveObjectEx
    {
        [JsonIgnore]
        public string DefultCurtainColor => "#FF00FF00";

        [Reactive]
        public string CurtainColor { get; set; }

        [Reactive]
        public bool UseEffect { get; set; }

        [Reactive]
        public double Threshhold { get; set; } = 0.3;

        [Reactive]
        public double Blurradius { get; set; } = 0.1;

        [Reactive]
        public int DarkColor { get; set; }

        /// <summary>
        /// A clip has a green screen once the effect is switched on for it.
        /// </summary>
        [JsonIgnore]
        public bool IsSelectGreenCurtain => UseEffect;

        /// <summary>
        /// The key colour as COLORREF, or -1 while no colour is set.
        /// </summary>
        [JsonIgnore]
        public int Color => ToColorRef(CurtainColor);

        public ChromeKeyContext GetChromeKeyContext()
        {
            if (!UseEffect)
            {
                return GetDefultChromeKeyContext();
            }
            return new ChromeKeyContext
            {
                color = Color,
                darkColor = DarkColor,
                threshhold = (float)Threshhold,
                blurradius = (float)Blurradius
            };
        }

        /// <summary>
        /// No key colour: the clip is drawn unkeyed.
        /// </summary>
        public ChromeKeyContext GetDefultChromeKeyContext()
        {
            return new ChromeKeyContext { color = -1, darkColor = -1 };
        }

        /// <summary>
        /// "#AARRGGBB" or "#RRGGBB" to 0x00BBGGRR; alpha is dropped.
        /// </summary>
        private static int ToColorRef(string color)
        {
            var hex = color?.TrimStart('#');
            if (hex == null || (hex.Length != 6 && hex.Length != 8)
                || !int.TryParse(hex.Substring(hex.Length - 6), System.Globalization.NumberStyles.HexNumber, null, out var rgb))
            {
                return -1;
            }
            int r = (rgb >> 16) & 0xFF, g = (rgb >> 8) & 0xFF, b = rgb & 0xFF;
            return r | (g << 8) | (b << 16);
        }
    }
}
