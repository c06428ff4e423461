/*
 * Orders color-picker items by hue, then saturation, then brightness, as computed by
 * System.Drawing.Color. The items are expected to be ColorItem instances; any other type fails the
 * cast.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Xceed.Wpf.Toolkit;

namespace Zenvitor.VideoEditor.Controls
{
    internal class ColorSorter : IComparer 
    {
        #region IComparer Members

        public int Compare(object firstItem, object secondItem)
        {
            // Either item being null yields -1, whichever side it is on.
            if (firstItem == null || secondItem == null)
            {
                return -1;
            }
            else
            {
                ColorItem firstColor = (ColorItem)firstItem;
                ColorItem secondColor = (ColorItem)secondItem;

                if (firstColor.Color == null || secondColor.Color == null ||
                    secondColor.Color == null || secondColor.Color == null)
                {
                    return -1;
                }

                // System.Drawing.Color is used only for its GetHue, GetSaturation and
                // GetBrightness (HSL) helpers. Those read R, G and B only, so two colors that
                // differ only in alpha compare as equal.
                System.Drawing.Color firstDrawingColor = System.Drawing.Color.FromArgb(firstColor.Color.Value.A, firstColor.Color.Value.R, firstColor.Color.Value.G, firstColor.Color.Value.B);
                System.Drawing.Color secondDrawingColor = System.Drawing.Color.FromArgb(secondColor.Color.Value.A, secondColor.Color.Value.R, secondColor.Color.Value.G, secondColor.Color.Value.B);

                // Values are rounded to 3 decimals so that hues differing only by float noise tie
                // and fall through to saturation. For example, two pure reds both give hue 0, so
                // saturation (1 for both) and then brightness (0.5 for a full red) decide.
                double firstHue = Math.Round(firstDrawingColor.GetHue(), 3);
                double secondHue = Math.Round(secondDrawingColor.GetHue(), 3);

                if (firstHue > secondHue)
                {
                    return 1;
                }
                else if (firstHue < secondHue)
                {
                    return -1;
                }

                double firstSaturation = Math.Round(firstDrawingColor.GetSaturation(), 3);
                double secondSaturation = Math.Round(secondDrawingColor.GetSaturation(), 3);

                if (firstSaturation > secondSaturation)
                {
                    return 1;
                }
                else if (firstSaturation < secondSaturation)
                {
                    return -1;
                }

                double firstBrightness = Math.Round(firstDrawingColor.GetBrightness(), 3);
                double secondBrightness = Math.Round(secondDrawingColor.GetBrightness(), 3);

                if (firstBrightness > secondBrightness)
                {
                    return 1;
                }
                else if (firstBrightness < secondBrightness)
                {
                    return -1;
                }

                // All three rounded components match.
                return 0;
            }
        }

        #endregion
    }
}
