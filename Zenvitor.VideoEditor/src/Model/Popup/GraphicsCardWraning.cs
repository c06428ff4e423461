/*
 * Empty reactive popup model with no state of its own; everything it exposes comes from
 * ReactiveObjectEx.
 */
using System.Reactive.Linq;
using ReactiveUI;
using Reactive.Bindings;
using System.Windows;
using System.Windows.Controls;
using Zenvitor.VideoEditor.Infrastructure;
namespace Zenvitor.VideoEditor.Model.Popup
{
   class GraphicsCardWraning: ReactiveObjectEx
    {
        public GraphicsCardWraning()
        {

        }
    }
}
