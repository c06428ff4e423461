/*
 * Selects every item on every track of the current media, then asks the player to show an image
 * for the left edge of the first selected item, on a background thread.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Zenvitor.VideoEditor.Helper;
using GuiLabs.Undo;
using Reactive.Bindings.Extensions;
using ReactiveUI;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.Services;
using Zenvitor.VideoEditor.SubtitleEdit;
using Zenvitor.VideoEditor.View;
using SubtitleState = Zenvitor.VideoEditor.SubtitleEdit.SubtitleState;

namespace Zenvitor.VideoEditor.ViewModel
{
    internal partial class OperatingViewModel : ReactiveObjectEx, IViewFor<PlayerService.PlayerServer>, IActivatable
    {
        private static async Task SelectAllCommandImpl(object o, CancellationToken token)
        {
            await Task.Run(async () =>
            {
                OutputMedia.Current.Value.Items.ForEach(track => track.SelectAll());

                if (TrackItem.SelectedItems.Any())
                {
                    // The interpolated {0} is the literal 0, so a first selected item with
                    // TrackLeft 120 gives "0:select:120"; nothing is sent when the selection is
                    // empty.
                    await PlayerService.SetImage(param: $"{0}:select:{TrackItem.SelectedItems.FirstOrDefault()?.TrackLeft.Value}");
                }
            }, token);
        }
    }
}
