using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Drawing;
using Zenvitor.VideoEditor.Helper;

namespace Zenvitor.VideoEditor.Controls
{
    #region Color Mode Enum

    /// <summary>
    /// Specifies how the colors are displayed in the Color Editor.
    /// </summary>
    public enum ColorMode
    {
        /// <summary>
        /// Colored in pre-defined palette.
        /// </summary>
        ColorPalette,

        /// <summary>
        /// Colors in a pixel-by-pixel gradient.
        /// </summary>
        ColorCanvas
    } ;

    #endregion

    #region Color Sorting Mode Enum

    /// <summary>
    /// Specifies how colors are sorted in the Color Editor.
    /// </summary>
    public enum ColorSortingMode
    {
        /// <summary>
        /// Sort colors by their names, alphabetically.
        /// </summary>
        Alphabetical,

        /// <summary>
        /// Sort colors by Hue, Saturation, then Brightness.
        /// </summary>
        HueSaturationBrightness
    } ;

    #endregion

}
