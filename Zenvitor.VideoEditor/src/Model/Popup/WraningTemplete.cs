/*
 * Popup model holding one string, WraingText, whose [Reactive] attribute makes each assignment
 * raise a change notification for bound views.
 */
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Reactive.Bindings;
using System.Windows;
using System.Windows.Controls;
using Zenvitor.VideoEditor.Infrastructure;

namespace Zenvitor.VideoEditor.Model.Popup
{
    class WraningTemplete : ReactiveObjectEx
    {
        [Reactive]
        public string WraingText { get; set; }

        public WraningTemplete()
        {

        }
    }
}
