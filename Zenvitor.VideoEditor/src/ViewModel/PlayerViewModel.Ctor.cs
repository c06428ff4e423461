/*
 * Sets up the player view model's link to the main player and its display size, and shows the save
 * tip and language updates as they change.
 */
using System;
using System.Reactive.Linq;
using System.Windows;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.Services;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Zenvitor.VideoEditor.ViewModel
{
    internal partial class PlayerViewModel
    {
        public PlayerViewModel()
        {
            DefaultEmptySize = new Size(PlayWidth, PlayHeight);
            // The main player, id 1, is the one App.OnStartup initialised.
            _playerServer = PlayerService.GetInstance(PlayerService.MainPlayer, true);
            Observable.Return(_playerServer).ToPropertyEx(this, model => model.PlayerServer);
            // An empty playing size is replaced with the default size built from PlayWidth and
            // PlayHeight, which is also the value before the first emission.
            PlayerService.PlayingSize
                .Select(size => size.IsEmpty ? DefaultEmptySize : size)
                .ToPropertyEx(this, model => model.PlayingSize, DefaultEmptySize);

            this.WhenAnyValue(model => model.SaveState).Subscribe(ShowSaveTip, Canceller.Token);
            LanguageManager.Instance.CurrentLanguageChanged.Subscribe(LanguageManager_LanguageChanged, Canceller.Token);
        }
    }
}
