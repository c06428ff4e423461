/*
 * Hosts the player area and moves the player and its controls between this control and a
 * full-screen window. The IsFullscreenPlay property drives the move. Setting it true hands both
 * content hosts to the full-screen window, and setting it false puts them back. An order request,
 * from the watermark button or a message, leaves full screen first and runs OrderCommand once the
 * content is back. Subscriptions that use the _canceller token end when the control unloads. The
 * mouse wheel changes the volume while the volume bar is open.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.Services;
using Zenvitor.VideoEditor.ViewModel;
using ReactiveUI;
using System.Reactive.Disposables;
using System.Threading;
using Action = System.Action;

namespace Zenvitor.VideoEditor.View
{
    using Reactive.Bindings;
    /// <summary>
    ///     Interaction logic for UserControlAreaPlayer.xaml
    /// </summary>
    internal partial class UserControlAreaPlayer : UserControl
    {
        /// <summary>
        /// Wrapped in a CancellationDisposable inside _disposer, so disposing _disposer cancels
        /// this token and ends every subscription that was given it.
        /// </summary>
        private readonly CancellationTokenSource _canceller;
        private readonly CompositeDisposable _disposer;
        /// <summary>
        /// Marks an order request made during full screen. The false branch of the IsFullscreenPlay
        /// handler runs OrderCommand and then clears the flag.
        /// </summary>
        private bool IsShowOrder;

        public UserControlAreaPlayer()
        {
            _canceller = new CancellationTokenSource();
            _disposer = new CompositeDisposable
            {
                new CancellationDisposable(_canceller)
            };

            //用于区分原先的播放界面与目前播放界面
            // Set before InitializeComponent: the full-screen toggle binds to it, and this
            // property raises no change notification.
            IsFullscreenPlay = new ReactiveProperty<bool>().DisposeWith(_disposer);

            InitializeComponent();
            // Set after InitializeComponent, because the named element exists only from that
            // point.
            ComboFrameSize.Visibility = Visibility.Hidden;

            var events = this.Events();

            events.Loaded.Subscribe(OnLoaded, _canceller.Token);
            events.Unloaded.Subscribe(args =>
            {
                // Cancels _canceller and disposes IsFullscreenPlay together.
                _disposer.Dispose();
            }, _canceller.Token);

            // Null payloads are filtered out. Other payloads are handled exactly like
            // BtnWartmark_Click.
            ReactiveUI.MessageBus.Current.Listen<string>("OperateWartmark").Where(file => file != null).ObserveOn(this).Subscribe(file =>
            {
                if (IsFullscreenPlay.Value)
                {
                    // The flag is set before Value changes, so the handler that runs when full
                    // screen ends finds it already true.
                    IsShowOrder = true;
                    IsFullscreenPlay.Value = false;
                }
                else
                {
                    ViewModelLocator.Instance.WindowMain.OrderCommand.Execute(null);
                }
            });
        }

        public ReactiveProperty<bool> IsFullscreenPlay { get; set; }

        private void OnLoaded(RoutedEventArgs e)
        {
            //音量调节
            VolumeBar.WhenAnyValue(box => box.IsOpen)
                .Select(open => !open
                    ? Observable.Empty<int>()
                    : this.Events().PreviewMouseWheel.Select(args => args.Delta))
                .Switch()
                .Subscribe(delta =>
                {
                    // Wheel deltas arrive only while VolumeBar is open, because Switch replaces
                    // the wheel stream with an empty one when the bar closes. Each notch moves the
                    // volume by 5 whatever its size: volume 40 with one notch up becomes 45.
                    var volume = PlayerService.GetVolume(MediaTrackType.Audio);
                    PlayerService.SetVolume(MediaTrackType.Audio, volume + (delta > 0 ? +5 : -5));
                }, _canceller.Token);

            IsFullscreenPlay.ObserveOn(this).Subscribe(value =>
            {
                if (value)
                {
                    // Read before Instance, so the Closed hook and the content hand-over run only
                    // for a window that was not already available.
                    var hadInstance = WindowFullscreenPlayer.InstanceAvailable;
                    var window = WindowFullscreenPlayer.Instance;
                    if (!hadInstance)
                    {
                        var canceller = new CancellationTokenSource();
                        // Cancels its own token on the first Closed, then sets IsFullscreenPlay to
                        // false, which restores the content here.
                        window.Events().Closed.Subscribe(args =>
                        {
                            canceller.Cancel();
                            IsFullscreenPlay.Value = false;
                        }, canceller.Token);
                        window.Owner = Window.GetWindow(this);

                        // The Tag keeps the original content so that the false branch can put it
                        // back.
                        window.Connect(HostPlayer.Tag = HostPlayer.Content, 
                                       HostPlayerControls.Tag = HostPlayerControls.Content);
                        HostPlayer.Content = null;
                        HostPlayerControls.Content = null;
                    }
                    window.Show();
                }
                else
                {
                    if (WindowFullscreenPlayer.InstanceAvailable)
                    {
                        WindowFullscreenPlayer.Instance?.Close();
                    }
                    // Restores only when the host is empty and a Tag is held, so a second false
                    // pass leaves the content unchanged.
                    if (HostPlayer.Content == null && HostPlayer.Tag != null)
                    {
                        HostPlayer.Content = HostPlayer.Tag;
                        HostPlayer.Tag = null;
                    }
                    if (HostPlayerControls.Content == null && HostPlayerControls.Tag != null)
                    {
                        HostPlayerControls.Content = HostPlayerControls.Tag;
                        HostPlayerControls.Tag = null;
                    }
                    // Runs the pending order only now, after both hosts have their content again.
                    if (IsShowOrder)
                    {
                        IsShowOrder = false;
                        ViewModelLocator.Instance.WindowMain.OrderCommand.Execute(null);
                    }
                }
            }, _canceller.Token);

            // 切换语言后替换水印，判断水印文件名
            LanguageManager.Instance.CurrentLanguageChanged.Subscribe(lang =>
            {
                // Only the exact name "ChineseSimplified" selects the first image. Every other
                // language gets the "-us" image.
                wartmark.Source = lang.LongName == "ChineseSimplified"
                    ? new BitmapImage(new Uri("pack://application:,,,/Resources/play-waterMark.png", UriKind.Absolute))
                    : new BitmapImage(new Uri("pack://application:,,,/Resources/play-waterMark-us.png",
                        UriKind.Absolute));
            });
        }

        /// <summary>
        /// Same logic as the message handler in the constructor, so the click and the message
        /// behave alike.
        /// </summary>
        private void BtnWartmark_Click(object sender, RoutedEventArgs e)
        {
            if (IsFullscreenPlay.Value)
            {
                IsShowOrder = true;
                IsFullscreenPlay.Value = false;
            }
            else
            {
                ViewModelLocator.Instance.WindowMain.OrderCommand.Execute(null);
            }
        }

        /// <summary>
        /// While the key-colour picker is on, a click on the preview picks the colour under the
        /// cursor.
        /// </summary>
        private void PlayerView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The event is not marked handled, so the click still reaches the player after the
            // colour is picked.
            if (ViewModelLocator.Instance.AreaOperating.IsDraw)
            {
                ViewModelLocator.Instance.AreaOperating.SetDrawColorCommand.Execute(null).Subscribe();
            }
        }
    }
}
