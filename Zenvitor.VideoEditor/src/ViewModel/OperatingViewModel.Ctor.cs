/*
 * Builds the operating view model: it derives reactive state from the current output media,
 * creates every command with its can-execute stream, and adapts several handler signatures to
 * shared helpers. Null media values are filtered out, so each pipeline starts when a media exists
 * and follows later replacements through Switch or a SerialDisposable. A merged timeline signal,
 * the play-head position and the media feed the can-execute checks for split, mark and recording.
 * Commands must exist before InitObservers runs at the end. The two async commands at the bottom
 * convert between speech and subtitles, either way depending on the selection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Export;
using Zenvitor.VideoEditor.Model.Popup;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.Services;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Zenvitor.VideoEditor.ViewModel
{
    using Reactive.Bindings;

    internal partial class OperatingViewModel
    {
        public OperatingViewModel()
        {
            // ResetCurrentOutputMedia is called only when nothing is current, before any pipeline
            // below subscribes.
            if (OutputMedia.Current.Value == null)
            {
                ResetCurrentOutputMedia();
            }

            ReplaceDatas = new List<ReplaceData>();
            MarkDownPoints = new ObservableCollection<MarkdownPoint>();
            // Language identifiers are plain strings, offered for speech-to-text in this order.
            SupportAudio2TextLanguages = new[] { "ChineseSimplified", "ChineseTraditional", "English", "Spanish", "Japanese" };
            IsPreviewTextMotion = new ReactiveProperty<bool>();
            SubtitleSelectedItem = new ReactiveProperty<TrackItem>();
            // Starts true and is replaced only by non-null results of GetIsEmptyByHidden.
            IsEmptyByHidden = new ReactiveProperty<bool>(true);
            IsNotifyInitSource = true;

            // Every pipeline built from this never sees a null media.
            var media = OutputMedia.Current.Where(m => m != null);
            // GetIsEmpty gives one observable per media; null results are dropped, and Switch
            // drops the previous media's stream when a new media arrives, so IsEmpty reads true
            // until the first value comes in.
            IsEmpty = media.Select(GetIsEmpty).Where(p => p != null).Switch()
                .ToReadOnlyReactiveProperty(true).DisposeWith(Disposer);
            // A null from GetIsEmptyByHidden keeps the current IsEmptyByHidden instead of clearing
            // it.
            media.Subscribe(m => IsEmptyByHidden = GetIsEmptyByHidden(m) ?? IsEmptyByHidden, Canceller.Token);
            // The first non-null media is skipped, so ResetPointPosition runs only when the media
            // is replaced later.
            media.Skip(1).Subscribe(m => ResetPointPosition(), Canceller.Token);
            // Assigning a new subscription to the SerialDisposable disposes the previous one, so
            // only the newest media's duration is followed; the holder itself is released with
            // Disposer.
            var duration = new SerialDisposable().DisposeWith(Disposer);
            media.Subscribe(m => duration.Disposable = SubscribeDuration(m), Canceller.Token);

            // IsDraggedIn is true when HasDescriptions accepts the current dragging value.
            IsDraggingSubject.Select(HasDescriptions).ToPropertyEx(this, model => model.IsDraggedIn);

            // Signals any change of the tracks, their items or the selection.
            var timelineChanged = media
                .Select(m => m.ItemsChanged
                    .Select(tracks => tracks.Select(track => track.ItemsChanged.Select(_ => Unit.Default)).Merge())
                    .Switch())
                .Switch()
                .Merge(TrackItem.SelectedItems.Changed.Select(_ => Unit.Default))
                .StartWith(Unit.Default);
            // Emits the current PointPosition at once and then on each change.
            var position = this.WhenAnyValue(model => model.PointPosition);
            var notEmpty = IsEmpty.Select(Negate);
            // Re-read on every timeline signal; because that signal starts with a value, delete,
            // cut and copy get a can-execute value right away.
            var hasSelection = timelineChanged.Select(_ => TrackItem.SelectedItems.Any());

            // CombineLatest emits only after all three sources have emitted, so the check stays
            // silent until a non-null media exists; after that, a move of the play head, an edit
            // or a new media re-runs CanSplitAt.
            var canSplit = Observable.CombineLatest(position, timelineChanged, media, CanSplitAt);
            // Mirrors the split check into the CanSplit property for bindings that don't use the
            // command.
            canSplit.Subscribe(value => CanSplit = value, Canceller.Token);
            var canSplitSelected = Observable.CombineLatest(position, timelineChanged, media, CanSplitSelectedAt);
            // Also reruns when the editing item changes, so marking depends on what is being
            // edited as well as on position.
            var canMark = Observable.CombineLatest(position, timelineChanged, media, TrackItem.EditingItem, IsBeforeEndWithoutEditItem);
            // The tuple keeps only position and dubbing state, but CanRecordAudio is still
            // watched, so a device change also re-runs CanRecordAudioAtPosition.
            CanRecording = Observable.CombineLatest(
                this.WhenAnyValue(model => model.PointPosition, model => model.IsDubbing, model => model.CanRecordAudio, (p, d, c) => Tuple.Create(p, d)),
                timelineChanged, media, CanRecordAudioAtPosition);
            // Without a recording device the command stays enabled, so DubbingCommandImpl can say so.
            var canDub = CanRecording.CombineLatest(this.WhenAnyValue(model => model.IsDubbing, model => model.CanRecordAudio, (dubbing, device) => dubbing || !device), (can, other) => can || other);
            // Paste is enabled only while CopiedItemsData passes IsNotBlank.
            var canPaste = this.WhenAnyValue(model => model.CopiedItemsData).Select(IsNotBlank);

            AddToTrackCommand = new ReactiveCommand<DescriptionBase>().DisposeWith(Disposer);
            EditCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(EditCommandImpl);
            EditDoubleClickCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(EditDoubleClickCommandImpl);
            // Only the toolbar split is gated; SplitDownCommand and SplitPointCommand below run
            // ExecuteSplitCommandImpl without a check.
            SplitCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(SplitCommandImpl, canSplit);
            SplitDownCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(ExecuteSplitCommandImpl);
            SplitPointCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(ExecuteSplitCommandImpl);
            // Delete, cut and copy all share the hasSelection gate.
            DeleteCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(DeleteCommandImpl, hasSelection);
            CopyPasteCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(CopyPasteCommandImpl);
            // Auto-fit, select-all and both exports are disabled while IsEmpty reads true.
            AutoFitCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(AutoFitCommandImpl, notEmpty);
            SetPlayOutputCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(SetPlayOutputCommandImpl);
            SelectAllCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(ExecuteSelectAllCommand, notEmpty);
            ExportCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(ExportAsync, notEmpty);
            ExportSubtitleCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(ExportSubtitleAsync, notEmpty);
            SimpleExportCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(SimpleExportCommandImpl);
            CropCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(CropCommandImpl);
            ZoomCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(ZoomCommandImpl);
            MosaicCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(MosaicCommandImpl);
            CutCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(ExecuteCopyCommand, hasSelection);
            CopyCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(CopyCommandImpl, hasSelection);
            // The command argument and its cancellation token are not passed to PasteAsync.
            PasteCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>((o, token) => PasteAsync(), canPaste);
            TextCutCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(TextCutCutCommandImpl);
            TextCopyCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(TextCopyCommandImpl);
            TextPasteCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(TextPasteCommandImpl);
            EditStartDurationCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(ExecuteEditStartDuration);
            SetDurationFillTrackCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(ExecuteSelectThisTrackItem);
            // Holding uses the selected-item split check rather than the general one.
            HoldingCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(HoldingCommandImpl, canSplitSelected);
            DubbingCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(DubbingCommandImpl, canDub);
            AudioTextConvertCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(AudioTextConvertAsync);
            TextToAudioCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(TextToAudioAsync);
            GreenCurtainCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(GreenCurtainCommandImpl);
            AdjustColorBtCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(AdjustColorBtCommandImpl);
            SetDrawCommand = ReactiveUI.ReactiveCommand.CreateFromTask<bool>(SetDrawCommandImpl);
            SetDrawColorCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(SetDrawColorCommandImpl);
            // These Reactive.Bindings commands have no can-execute source; each does its work in
            // the Subscribe handler and is released with Disposer.
            LayoutInitSourceCommand = new ReactiveCommand<object>().DisposeWith(Disposer);
            LayoutInitSourceCommand.Subscribe(LayoutInitSourceCommandImpl);
            AdjustColorCommand = new ReactiveCommand<object>().DisposeWith(Disposer);
            AdjustColorCommand.Subscribe(RecordSliderAdjustment);
            ImageEnhanceCommand = new ReactiveCommand<object>().DisposeWith(Disposer);
            // Forwards to the editing item only when it is a VideoTrackBaseItem; for any other
            // item, or none, nothing happens.
            ImageEnhanceCommand.Subscribe(o => (TrackItem.EditingItem.Value as VideoTrackBaseItem)?.ImageEnhanceCommand.Execute(o));
            // The title is passed to the shared folder picker, and the folder string it returns
            // goes to SetRecCloudDirectory.
            ChooseOutputDirCommand = ReactiveUI.ReactiveCommand.CreateFromObservable<string, string>(
                title => CommonObservable.Instance.CommandSelectFolder.Execute(title));
            ChooseOutputDirCommand.Subscribe(SetRecCloudDirectory);
            PreviewMouseDownCommand = ReactiveUI.ReactiveCommand.CreateFromTask<MouseButtonEventArgs>(HandleTrackMouseDownAsync);
            PreviewMouseMoveCommand = ReactiveUI.ReactiveCommand.CreateFromTask<MouseEventArgs>(PreviewMouseMoveCommandImpl);
            PreviewMouseUpCommand = ReactiveUI.ReactiveCommand.CreateFromTask<MouseButtonEventArgs>(PreviewMouseUpCommandImpl);
            ContextMenuOpeningCommand = ReactiveUI.ReactiveCommand.CreateFromTask<ContextMenuEventArgs>(ContextMenuOpeningCommandImpl);
            // Marking is gated by canMark, which includes the editing item.
            MarkDownPointCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(MarkDownPointCommandImpl, canMark);
            MarkPointChangedCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(MarkPointChangedCommandImpl);
            DeleteMarkPointCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(DeleteMarkPointCommandImpl);
            DeleteAllMarkPointCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(DeleteAllMarkPointCommandImpl);
            EditMarkPointCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(EditMarkPointCommandImpl);
            DeleteCustomStyleCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(DeleteCustomStyleCommandImpl);
            BoxSelectionCommand = ReactiveUI.ReactiveCommand.CreateFromTask<object>(ExecuteSelectCommand);
            // Runs synchronously, ignores its argument, and uses the view model's own Canceller
            // token instead of a per-run token.
            ReplaceMaterialCommand = ReactiveUI.ReactiveCommand.Create<object>(o => ReplaceMaterial(Canceller.Token));

            // Paste is offered once something has been copied.
            CopyCommand.Subscribe(_ => CopiedItemsData = string.Concat(OutputMedia.Current.Value?.Items.Select(track => track.CopyString) ?? new string[0]));
            // Each change of IsPreviewTextMotion is passed to SetTextDesignable.
            IsPreviewTextMotion.Subscribe(SetTextDesignable);
            LanguageManager.Instance.CurrentLanguageChanged.Subscribe(OnLanguageChanged);

            // Called last, so observers set up there can rely on every command and property above.
            InitObservers();
        }

        /// <summary>
        /// Adds the description at the play-head position.
        /// </summary>
        private void AddTasks(DescriptionBase item)
        {
            AddDescriptionAtPointPosition(item);
        }

        /// <summary>
        /// LoadSource and LoadSource2 both forward unchanged to InitSourceAsync.
        /// </summary>
        private Task LoadSource(InitSourceParam param, CancellationToken token)
        {
            return InitSourceAsync(param, token);
        }

        private Task LoadSource2(InitSourceParam param, CancellationToken token)
        {
            return InitSourceAsync(param, token);
        }

        /// <summary>
        /// Loads the timeline into the player. Every source kind plays the current output media.
        /// </summary>
        private Task InitSource(int sourceType, object param, CancellationToken token = default(CancellationToken), bool isFirst = false)
        {
            // Returns a finished task without loading when cancelled or when no media is current;
            // sourceType and isFirst are not read, and a param that is not an InitSourceParam
            // arrives as null.
            if (token.IsCancellationRequested || OutputMedia.Current.Value == null)
            {
                return Task.CompletedTask;
            }
            return EventDrivenAsync(OutputMedia.Current.Value, param as InitSourceParam);
        }

        /// <summary>
        /// Forwards to SetOperationValueAsync so callers get a Task.
        /// </summary>
        private Task SetCurrentItem(TrackItem trackItem)
        {
            return SetOperationValueAsync(trackItem);
        }

        /// <summary>
        /// The tracks argument is not used; the change is applied synchronously unless cancellation
        /// was requested.
        /// </summary>
        private Task ExecuteCommitOperations(Tuple<TrackItem[], object> changed, ITrack[] tracks, CancellationToken token)
        {
            if (!token.IsCancellationRequested)
            {
                OnOutputMediaItemChanged(changed);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Callers pass (current, previous), while OnEditingItemChanged takes (previous, current),
        /// so the order is swapped here; Commit and Save swap the same way.
        /// </summary>
        private Task Switch(IEditable curr, IEditable prev)
        {
            OnEditingItemChanged(prev, curr);
            return Task.CompletedTask;
        }

        private Task Commit(IEditable curr, IEditable prev)
        {
            OnEditingSubtitleChanged(prev, curr);
            return Task.CompletedTask;
        }

        private Task Save(IEditable curr, IEditable prev)
        {
            OnEditingItemStateReset(prev, curr);
            return Task.CompletedTask;
        }

        /// <summary>
        /// With text selected this turns it into speech; otherwise the first selected audio, video
        /// or image clip is turned into subtitles.
        /// </summary>
        private async Task AudioTextConvertAsync(object o, CancellationToken token)
        {
            // Read before the command runs, so the branch below follows the selection as it was
            // when the command started.
            var hasText = TrackItem.SelectedItems.OfType<TextItem>().Any();
            await AudioTextConvertCommandImpl(o, token);
            if (hasText || token.IsCancellationRequested)
            {
                return;
            }
            // Audio tracks are converted first, then video, then image, each awaited before the
            // next, so the conversions don't overlap.
            var tracks = OutputMedia.Current.Value.Items;
            foreach (var track in tracks.OfType<AudioTrack>())
            {
                await ConvertSelectedAudioToTextAsync(track);
            }
            foreach (var track in tracks.OfType<VideoTrack>())
            {
                await ConvertSelectedVideoToTextAsync(track);
            }
            foreach (var track in tracks.OfType<ImageTrack>())
            {
                await ConvertSelectedFrameImageToTextAsync(track);
            }
        }

        private async Task TextToAudioAsync(object o, CancellationToken token)
        {
            // An explicit TextItem argument takes priority over the first selected text item.
            var selectedTextItem = o as TextItem ?? TrackItem.SelectedItems.OfType<TextItem>().FirstOrDefault();
            if (selectedTextItem == null || token.IsCancellationRequested)
            {
                return;
            }
            // The limit check runs on the thread pool, and a false result ends the command without
            // converting.
            if (!await Task.Run(() => IsWithinTextLimit(selectedTextItem), token))
            {
                return;
            }
            // The text length is recorded before TextToAudio starts.
            RecordTextToAudioLength(selectedTextItem);
            await TextToAudio();
        }
    }
}
