/*
 * Lists four file-name generation rules, numbered 0 to 3 in declaration order.
 */
using Zenvitor.Media.FFMpeg;
using System.Collections.Concurrent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows;

namespace Zenvitor.VideoEditor.Helper
{
    /// <summary>
    /// 文件名生成规则
    /// </summary>
    public enum FileNameRule
    {
        Simple, Datetime, Number, Pattern
    }
}
