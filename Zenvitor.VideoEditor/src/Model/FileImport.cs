/*
 * Holds an import's progress, total and file name, with each property raising change notifications
 * through its Reactive attribute.
 */
using Zenvitor.VideoEditor.Infrastructure;
using ReactiveUI.Fody.Helpers;

namespace Zenvitor.VideoEditor.Model
{
    internal class FileImport : ReactiveObjectEx
    {
        #region Properties

        [Reactive]
        public double Progress { get; set; }

        [Reactive]
        public double Total { get; set; }

        [Reactive]
        public string FileName { get; set; }

        #endregion
    }
}
