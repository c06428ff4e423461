/*
 * Wires message-bus requests, track and transition changes, selection and editing-item changes,
 * and player state to this view model's load, edit, commit, save and binding routines. Track
 * changes from the current output media are folded into one stream that calls
 * ExecuteCommitOperations with the changed items and the current tracks. Each editing-item change
 * is paired with the one before it to drive Switch, a throttled Commit and a UI-thread Save.
 * Subscriptions given Canceller.Token end when it is cancelled, and the editing property is
 * disposed through Disposer.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using Zenvitor.CommUtilities;
using Zenvitor.Utils.Record;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.Services;
using Zenvitor.VideoEditor.SubtitleEdit;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using ReactiveUI;

namespace Zenvitor.VideoEditor.ViewModel
{
    internal partial class OperatingViewModel : ReactiveObjectEx, IViewFor<PlayerService.PlayerServer>
    {
        private void InitObservers()
        {
            // Throttle loads only the last InitSource message after 500 ms of quiet: messages at
            // 0, 200 and 400 ms give a single load at about 900 ms with the 400 ms payload.
            MessageBus.Current.Listen<InitSourceParam>("InitSource")
                .Throttle(TimeSpan.FromMilliseconds(500))
                .Subscribe(async t =>
                {
                    await LoadSource(t, Canceller.Token);
                },
                Canceller.Token);

            // Unlike InitSource, every InitSource2 message starts a load.
            MessageBus.Current.Listen<InitSourceParam>("InitSource2")
                .Subscribe(async t =>
                {
                    await LoadSource2(t, Canceller.Token);
                },
                Canceller.Token);

            // The four edit messages share one handler on the UI dispatcher, which gets only the
            // InitSourceParam and not the message name.
            MessageBus.Current.Listen<InitSourceParam>("EditOnTrack")
                .ObserveOnUIDispatcher()
                .Subscribe(async t =>
                {
                    await InternalEditCommandImpl(t, Canceller.Token);
                });

            MessageBus.Current.Listen<InitSourceParam>("GreenCurtain")
                   .ObserveOnUIDispatcher()
                   .Subscribe(async t =>
                   {
                       await InternalEditCommandImpl(t, Canceller.Token);
                   });

            MessageBus.Current.Listen<InitSourceParam>("AdjustColor")
                   .ObserveOnUIDispatcher()
                   .Subscribe(async t =>
                   {
                       await InternalEditCommandImpl(t, Canceller.Token);
                   });

            MessageBus.Current.Listen<InitSourceParam>("MosaicOnTrack")
                   .ObserveOnUIDispatcher()
                   .Subscribe(async t =>
                   {
                       await InternalEditCommandImpl(t, Canceller.Token);
                   });
            // 出点定位
            MessageBus.Current.Listen<double>("LocateTrackPointer")
                .ObserveOnUIDispatcher()
                .Subscribe(value =>
                {
                    // The previous flag is kept so it is restored to what it was, not forced to
                    // false, when a ruler change is already in progress.
                    var changedOnRuler = ViewModelLocator.Instance.AreaPlayer.PlayerServer.ChangingProgressOnRuler;
                    // 临时在设置进度期间避免滴答声
                    ViewModelLocator.Instance.AreaPlayer.PlayerServer.ChangingProgressOnRuler = true;
                    PointPosition = value;
                    // 还原
                    ViewModelLocator.Instance.AreaPlayer.PlayerServer.ChangingProgressOnRuler = changedOnRuler;
                }, Canceller.Token);

            AddToTrackCommand
                .Where(item => item != null)
                .Subscribe(AddTasks, Canceller.Token);

            // Each Switch drops the streams built for an older output media or track list, so only
            // the current tracks are watched. The final StartWith makes a commit run once, with an
            // empty change, as soon as an output media appears.
            OutputMedia.Current
                .Where(outputMedia => outputMedia != null)
                .Select(outputMedia =>
                {
                    // The track list is emitted first so its tracks are subscribed at once, and
                    // the empty change emits once per list before any track item changes.
                    return outputMedia.ItemsChanged
                        .StartWith(outputMedia.Items.ToArray())
                        .Select(tracks => Observable
                            .Merge(
                                tracks.Select(track => track.ItemsChanged)
                            )
                            .StartWith(Tuple.Create(new TrackItem[0], (object)Unit.Default))
                            .Select(changed => new { changed, tracks }))
                        .Switch()
                        .Select(args =>
                        {
                            var transitions = args.tracks
                                .SelectMany(track => track.Items)
                                .OfType<ITransition>()
                                .ToArray();

                            // The first N merged notifications are dropped, one per transition;
                            // with 3 transitions the first 3 are skipped. Merging in args forwards
                            // the triggering change itself, so it still passes when there are no
                            // transitions.
                            return transitions
                                .Select(transition => WhenTransitionItemChanged(transition, changed => new { changed, args.tracks }))
                                .Merge()
                                .Skip(transitions.Length)
                                .Merge(Observable.Return(args));
                        })
                        .Switch()
                        .Select(args =>
                        {
                            var transitions = args.tracks
                                .SelectMany(track => track.Items)
                                .OfType<ITransition>()
                                .ToArray();

                            // Same skip-and-forward pattern as above, applied to
                            // WhenLeftTransitionItemChanged.
                            return transitions
                                .Select(transition => WhenLeftTransitionItemChanged(transition, changed => new { changed, args.tracks }))
                                .Merge()
                                .Skip(transitions.Length)
                                .Merge(Observable.Return(args));
                        })
                        .Switch()
                        .StartWith(new
                        {
                            changed = Tuple.Create(new TrackItem[0], (object)Unit.Default),
                            tracks = outputMedia.Items.ToArray()
                        });
                })
                .Switch()
                .Subscribe(async items => await ExecuteCommitOperations(items.changed, items.tracks, Canceller.Token), Canceller.Token);

            // The message runs AddToTrackCommand, so bus requests reach AddTasks through the
            // subscription above.
            MessageBus.Current.Listen<DescriptionBase>("AddToTrack")
                .Where(item => item != null)
                .Subscribe(item =>
                {
                   AddToTrackCommand.Execute(item);
                }, Canceller.Token);

            AudioDeviceModel.InitRecorderAsyc();
            AudioDeviceModel.InitializeDone += AudioDeviceModel_InitializeDone;

            RecAudio.MicrophoneVolumeMonitorValueChanged += OnRecAudioMonitoringMicrophoneDevice;

            // The 400 ms throttle edits only the last subtitle selected in a quick run, and a null
            // selection is ignored.
            SubtitleSelectedItem
                .Throttle(TimeSpan.FromMilliseconds(400))
                .Subscribe(o =>
                    {
                        if (o != null)
                        {
                            // Execute returns an observable, which is subscribed here.
                            EditCommand.Execute(o).Subscribe();
                        }
                    });

            // The null test is on editable, not on the cast: a non-null editable that is not a
            // TrackItem starts as null and then follows the first selected item on each
            // SelectedItems reset.
            var editing = TrackItem.EditingItem
                .Select(editable =>
                {
                    var item = editable as TrackItem;
                    if (editable == null)
                    {
                        return Observable.Return<TrackItem>(null);
                    }

                    return TrackItem.SelectedItems
                           .ShouldReset
                           .Select(changed => TrackItem.SelectedItems.FirstOrDefault())
                           .StartWith(item);
                })
                .Switch()
                .ToReadOnlyReactiveProperty()
                .DisposeWith(Disposer);

            // Zipping the stream, prefixed with null, against itself pairs each value with the one
            // before it: A then B gives (null, A) and (A, B).
            var pairWise = Observable
                .Zip(editing.StartWith((TrackItem)null), editing, (prev, curr) => new { prev = (IEditable)prev, curr = (IEditable)curr });

            pairWise.Subscribe(async item => await Switch(item.curr, item.prev), Canceller.Token);

            // With a 300 ms throttle only the last pair in a burst is committed: A to B to C
            // within 300 ms commits only (B, C).
            pairWise
                .Throttle(TimeSpan.FromMilliseconds(300))
                .Subscribe(async item => await Commit(item.curr, item.prev), Canceller.Token);

            // Pairs the raw IEditable values, including those that are not TrackItems, and saves
            // them on the UI thread.
            Observable
                .Zip(TrackItem.EditingItem.StartWith((IEditable)null), TrackItem.EditingItem, (prev, curr) => new { prev, curr })
                .ObserveOnUIDispatcher()
                .Subscribe(async item => await Save(item.curr, item.prev), Canceller.Token);

            TrackItem.EditingItem
                .OfType<TrackItem>()
                .Subscribe(async item => await SetEditingTask(item), Canceller.Token);

            // Skip(1) drops the value Mask emits on subscription, so only later mask edits rerun
            // SetEditingTask. Switch drops the old mask stream only when another
            // MediaExtensionItem becomes the editing item, because OfType filters out the others.
            TrackItem.EditingItem
                .OfType<MediaExtensionItem>()
                .Select(item =>
                        item.Mask.Skip(1).Select(mask => item)
                       )
                .Switch()
                .Subscribe(async item => await SetEditingTask(item), Canceller.Token);

            TrackItem.EditingItem
                .OfType<ImageItem>()
                .Select(item =>
                    item.Motion.Skip(1).Select(motion => item)
                    )
                .Switch()
                .Subscribe(async item => await SetEditingTask(item), Canceller.Token);

            // Any later motion change on the editing effect sets the main player's progress to 0.
            TrackItem.EditingItem
                .OfType<IMotionEffect>()
                .Select(effect =>
                        effect.Motion.Skip(1)
                       )
                .Switch()
                .Subscribe(
                    effect =>
                    {
                        PlayerService.SetProgress(PlayerService.MainPlayer, 0);
                    },
                    Canceller.Token);

            // DistinctUntilChanged with the filter reacts only when IsDisabledEditing becomes
            // true.
            this.WhenAnyValue(model => model.IsDisabledEditing)
                .DistinctUntilChanged()
                .Where(b => b)
                .Subscribe(b =>
                {
                    // A null playing state counts as not playing.
                    var isPlaying = PlayerService.GetPlaying(PlayerService.MainPlayer) ?? false;

                    // Invoke is synchronous, so the subtitle cache is set before the reload
                    // message is sent.
                    Application.Current.Dispatcher.Invoke(() =>
                     {
                         AssCommon.SetCacheAss(AssCommon.GetTextItem(TrackItem.EditingItem.Value), true, false);
                     });

                    // The message goes through the throttled InitSource subscription above,
                    // carrying the current position and playing flag.
                    MessageBus.Current.SendMessage(
                        new InitSourceParam("Operating IsDisabledEditing", PointPosition,isPlaying), "InitSource");
                }, Canceller.Token);

            // Rebinds each time AreaPlayer exposes a different non-null PlayerServer.
            ViewModelLocator
                .Instance
                .AreaPlayer
                .WhenAnyValue(model => model.PlayerServer)
                .Where(server => server != null)
                .DistinctUntilChanged()
                .Subscribe(server =>
                {
                    // The server becomes this view's ViewModel, and the two-way Bind converts in
                    // both directions with the given server.
                    this.ViewModel = server;
                    // Progress is in seconds and PointPosition in frames.
                    this.Bind(
                        server,
                        playerServer => playerServer.Progress, 
                        model => model.PointPosition,
                        playerProgress => ProgressToPointPosition(server, playerProgress),
                        modelPointPosition => PointPositionToProgress(server, modelPointPosition));
                }, 
                Canceller.Token);
        }
    }
}
