/*
 * Holds the name entered when saving a text template, as a reactive property a view can bind to.
 */
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.ViewModel;
using Reactive.Bindings;
using System.Windows;

namespace Zenvitor.VideoEditor.Model
{
    public class SaveTextTemplate : ReactiveObjectEx
    {
        public ReactiveProperty<string> SaveName { get; set; } = new ReactiveProperty<string>();

        public SaveTextTemplate()
        {
           
        }
    }
}
