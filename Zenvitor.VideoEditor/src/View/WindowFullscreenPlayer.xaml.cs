/*
 * A full-screen window hosts a player and its controls. It shows the controls when the pointer
 * comes near them, and hides both the controls and the cursor after two seconds away from them.
 * Mouse events push show or hide flags into one subject, and throttled pipelines turn those flags
 * into visual-state changes and cursor changes. Every subscription shares one cancellation token,
 * which is cancelled when the closed window disposes its composite.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Zenvitor.VideoEditor.Controls.Windows;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Reactive.Bindings.Extensions;

namespace Zenvitor.VideoEditor.View
{
  internal partial class WindowFullscreenPlayer : WindowPM
  {
    /// <summary>
    /// The shared window. It stays referenced after closing, so availability also checks _isClosed.
    /// </summary>
    private static WindowFullscreenPlayer _instance;
    private readonly CompositeDisposable _disposer;
    private readonly CancellationTokenSource _canceller;
    private volatile bool _isClosed;
    private volatile bool _isVisibleHostPlayerControls;
    /// <summary>
    /// Carries true when the controls should show and false when the pointer is away from them.
    /// Both visibility pipelines read it.
    /// </summary>
    private readonly ISubject<bool> _showStateSubject;

    public WindowFullscreenPlayer()
    {
      InitializeComponent();
      _canceller = new CancellationTokenSource();
      // Disposing the composite cancels this token, which ends every subscription made in
      // InitObservers.
      _disposer = new CompositeDisposable(new CancellationDisposable(_canceller));
      _showStateSubject = new Subject<bool>().DisposeWith(_disposer);
      InitObservers();
    }

    public static bool InstanceAvailable => _instance != null && !_instance._isClosed;

    /// <summary>
    /// Creates a fresh window when none exists or the previous one has closed. Otherwise it returns
    /// the existing window.
    /// </summary>
    public static WindowFullscreenPlayer Instance => !InstanceAvailable ? _instance = new WindowFullscreenPlayer() : _instance;

    private void InitObservers()
    {
      var events = this.Events();

      events.Loaded
            .Subscribe(args =>
              {
                // Shows the controls on load. They stay up until a mouse move reports the pointer
                // away from them.
                _showStateSubject.OnNext(true);
              }, _canceller.Token);

      events.Closing
            .Subscribe(args =>
              {
                _isClosed = true;

                // Clears both hosts so the player and controls objects are detached from the
                // closing window.
                HostPlayer.SafeInvoke(control => control.Content = null);

                HostPlayerControls.SafeInvoke(control => control.Content = null);
              }, _canceller.Token);

      events.Closed
            .ObserveOnUIDispatcher()
            .Subscribe(args =>
              {
                _disposer.Dispose();

                if (Mouse.OverrideCursor != null)
                {
                  Mouse.OverrideCursor = null;
                }
              }, _canceller.Token);

      events.PreviewMouseMove
            .ObserveOn(this)
            .Subscribe(args =>
              {
                // Grows the controls' area by 16 on each side. For example, 800x100 controls give
                // an 832x132 hit region from (-16,-16) in their own coordinates, and true means
                // the pointer is inside it.
                _showStateSubject.OnNext(Rect.Inflate(new Rect(HostHostPlayerControls.RenderSize), 16, 16).Contains(args.GetPosition(HostHostPlayerControls)));
              }, _canceller.Token);

      _showStateSubject.DistinctUntilChanged()
                       .Where(value => value)
                       .ObserveOn(this)
                       .Subscribe(value =>
                         {
                           if (!_isVisibleHostPlayerControls)
                           {
                             _isVisibleHostPlayerControls = true;
                             VisualStateManager.GoToState(HostHostPlayerControls, "ShowState", true);
                           }
                         }, _canceller.Token);

      // Throttle after DistinctUntilChanged hides only when the state stays false for 2 seconds. A
      // return to true within that time cancels the hide.
      _showStateSubject.DistinctUntilChanged()
                       .Throttle(TimeSpan.FromSeconds(2))
                       .Where(value => !value)
                       .ObserveOn(this)
                       .Subscribe(value =>
                         {
                           if (_isVisibleHostPlayerControls)
                           {
                             _isVisibleHostPlayerControls = false;
                             VisualStateManager.GoToState(HostHostPlayerControls, "HideState", true);
                           }
                         }, _canceller.Token);

      // Any mouse activity restores the cursor below.
      var displaced = Observable.Merge(events.PreviewMouseDoubleClick,
                                events.PreviewMouseWheel,
                                events.PreviewMouseMove,
                                events.PreviewMouseDown,
                                events.PreviewMouseUp)
                                .ToUnit();

      displaced.ObserveOnUIDispatcher()
               .Subscribe(args =>
                 {
                   if (Mouse.OverrideCursor != null)
                   {
                     Mouse.OverrideCursor = null;
                   }
                 }, _canceller.Token);

      // Pairs each mouse event with the latest show flag, once the subject has produced one. The
      // cursor hides 2 seconds after the last change while the pointer is away from the controls.
      displaced.CombineLatest(_showStateSubject, (args, value) => value)
               .Throttle(TimeSpan.FromSeconds(2))
               .Where(value => !value)
               .ObserveOnUIDispatcher()
               .Subscribe(args =>
                 {
                   if (Mouse.OverrideCursor == null)
                   {
                     Mouse.OverrideCursor = Cursors.None;
                   }
                 }, _canceller.Token);
    }

    /// <summary>
    /// Places the given objects into the hosts that Closing later clears.
    /// </summary>
    public void Connect(object player, object playerControls)
    {
      HostPlayer.Content = player;
      HostPlayerControls.Content = playerControls;
    }
  }
}
