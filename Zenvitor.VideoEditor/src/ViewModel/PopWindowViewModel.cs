/*
 * Backs a pop-up window whose acknowledge command opens the graphics card FAQ link through the
 * shared open-URL command.
 */
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.View;
using Newtonsoft.Json;
using Reactive.Bindings;
using System;
using System.Reactive.Linq;
#region using

#endregion

namespace Zenvitor.VideoEditor.ViewModel
{
    class PopWindowViewModel : ReactiveObjectEx
    {
        public PopWindowViewModel()
        {
            // Each execution of IKnowCommand sends one open request, and the command parameter is
            // ignored.
            IKnowCommand.Subscribe(item =>
            {
                CommonObservable.Instance.CommandOpenUrl.Execute(Globals.Urls.Instance.GraphicsCardFAQ);
            });
        }

        public ReactiveCommand CloseCommand { get; }
        public ReactiveCommand IKnowCommand { get; } = new ReactiveCommand();
    }
}
