/*
 * Gives DescriptionBase a typed view of its Data: Value casts Data to T when read and stores the
 * value straight back into Data when set.
 */
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Threading;
using Zenvitor.Infrastructure.Extension;
using Reactive.Bindings;
using ReactiveUI.Fody.Helpers;

namespace Zenvitor.VideoEditor.Model
{
    internal class DescriptionBase<T> : DescriptionBase
    {
        public T Value
        {
            get
            {
                return (T)this.Data;
            }
            set
            {
                this.Data = value;
            }
        }

    }
}
