/*
 * Selects how a background is filled, with either a single solid color or a gradient; values
 * follow declaration order, so Solid is 0 and Gradient is 1.
 */
using Zenvitor.VideoEditor.ViewModel;
using GuiLabs.Undo;
using IniParser;
using IniParser.Parser;
using IniParser.Model;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Zenvitor.VideoEditor.Converters;
using Splat;
using ReactiveUI;
using Zenvitor.Media.FFMpeg;
using Zenvitor.VideoEditor.Components.Orc.FileAssociation;
using System.Windows.Interop;
using Zenvitor.Media.AVS;

namespace Zenvitor.VideoEditor.Model 
{
    /// <summary>
    /// 背景颜色的选择
    /// </summary>
    public enum FillType {
        /// <summary>
        /// Single solid color; value 0, which is also the enum's default.
        /// </summary>
        Solid,//纯色
        Gradient //渐变
    }
}
