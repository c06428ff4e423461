/*
 * Observable row for a listed project. [Reactive] raises change notifications from each setter so
 * bound views update. Size and time are kept as display strings.
 */
using Zenvitor.VideoEditor.Infrastructure;
using ReactiveUI.Fody.Helpers;
using System.Windows.Media.Imaging;

namespace Zenvitor.VideoEditor.Model
{
    public class HistoryProject : ReactiveObjectEx
    {
        [Reactive]
        public bool IsSelected { get; set; }

        [Reactive]
        public string ProjectPath { get; set; }


        [Reactive]
        public string FileName { get; set; }

        [Reactive]
        public BitmapImage BitmapThumbnail { get; set; }

        [Reactive]
        public string FileSize { get; set; }

        [Reactive]
        public string FileTime { get; set; }

    }
}
