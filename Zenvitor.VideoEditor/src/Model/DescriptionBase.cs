/*
 * Base for library material descriptions. It holds shared metadata such as name, tags, validity
 * and collection state, implements ReactiveUI's property-change hooks by hand, and owns the
 * lifetime of its command and subscriptions. The CancellationTokenSource is wrapped into the
 * CompositeDisposable, so Dispose both cancels the token that ends the language subscription and
 * disposes AddToTrackCommand. Subclasses change behaviour through the virtual members: context
 * menu, display name, validity check, file change, restore, deserialization hook and the
 * add-to-track action.
 */
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.Model.Track;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reactive;
using System.Reactive.Disposables;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ReactiveUI.Fody.Helpers;
using Splat;

namespace Zenvitor.VideoEditor.Model {
    using Reactive.Bindings;
    [Serializable]
    internal class DescriptionBase : IReactiveObject, IEnableLogger, IContextMenu, ISelectable, IDisposable {
        /// <summary>
        /// Cancelled only through Disposer, which owns it via a CancellationDisposable.
        /// </summary>
        protected readonly CancellationTokenSource Canceller;
        protected readonly CompositeDisposable Disposer;

        public DescriptionBase() {
            // ReactiveUI 20 raises the events of a hand-made IReactiveObject only after these calls.
            this.SubscribePropertyChangingEvents();
            this.SubscribePropertyChangedEvents();
            // Canceller must exist before Disposer and before the language subscription, because
            // both use it.
            Canceller = new CancellationTokenSource();
            Disposer = new CompositeDisposable(new CancellationDisposable(Canceller));
            // DisposeWith adds the command to Disposer, so the command is disposed with this
            // object.
            AddToTrackCommand = ReactiveUI.ReactiveCommand.CreateFromTask(AddToTrackCommandImp).DisposeWith(Disposer);
            // TipName embeds a localized string, so its change is raised again whenever the
            // language changes.
            LanguageManager.Instance.CurrentLanguageChanged
                .Subscribe(s => this.RaisePropertyChanged(nameof(TipName)), Canceller.Token);
        }

        /// <summary>
        /// Null by default, meaning no menu items unless a subclass overrides.
        /// </summary>
        public virtual IEnumerable<MenuItemModel> CreateContextMenu() => null;

        public string CollectedDateTime { get; set; } = "";
        [Reactive]
        public string Tags { get; set; } = "";
        [Browsable(false)]
        public string Source { get; set; } = "";

        [Browsable(false)]
        public virtual object Data { get; set; } = new object();

        [JsonIgnore]
        [Browsable(false)]
        public ReactiveProperty<bool> IsSelected { get; } = new ReactiveProperty<bool>();

        [Browsable(false)]
        public TrackType TrackType { get; set; }

        [Browsable(false)]
        [Reactive]
        public bool IsEnabled { get; set; }

        [Reactive]
        public bool IsValid { get; set; }

        [Reactive]
        public bool IsVip { get; set; }
        public int OrderIndex { get; set; }

        [Reactive]
        public bool IsCollected { get; set; }

        [Browsable(false)]
        public virtual object Thumbnail { get; set; }

        [Browsable(false)]
        public string Name { get; set; }

        [Browsable(false)]
        [JsonIgnore]
        public string TipName => DisplayName + Environment.NewLine + LanguageManager.Instance["drag_to_track"];

        [Browsable(false)]
        [JsonIgnore]
        public virtual string DisplayName {
            get { return Name; }
            // Assignments are discarded; the shown name is Name unless a subclass overrides.
            set {; }
        }

        [JsonIgnore]
        public MaterialOperate CurrentOperate { get; set; }

        [JsonIgnore]
        public ReactiveCommand<Unit, Unit> AddToTrackCommand { get; }

        [JsonIgnore]
        public TrackItem RestoreTrackItem { get; set; }

        public bool HasHost { get; set; }

        public virtual bool CheckValid() {
            // Sets IsValid to true and returns that value; subclasses override to check something
            // specific.
            return IsValid = true;
        }

        public virtual void ChangeFile(string file) {

        }

        public virtual void Restore() {

        }

        public virtual string GetBehaviorName() => Name;

        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context) {
            OnDeserialized(context);
        }

        protected internal virtual void OnDeserialized(StreamingContext context) {
        }

        protected virtual async Task AddToTrackCommandImp(CancellationToken token) {
            // Does nothing beyond yielding once, so the command completes at once unless
            // overridden.
            await Task.Yield();
        }

        public event System.ComponentModel.PropertyChangingEventHandler PropertyChanging;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// These two methods are the IReactiveObject hooks through which ReactiveUI raises the
        /// events, including those for the [Reactive] properties.
        /// </summary>
        public void RaisePropertyChanging(System.ComponentModel.PropertyChangingEventArgs args) {
            PropertyChanging?.Invoke(this, args);
        }

        public void RaisePropertyChanged(PropertyChangedEventArgs args) {
            PropertyChanged?.Invoke(this, args);
        }

        ~DescriptionBase() {
            // The finalizer passes false, so Disposer is left alone on that path.
            Dispose(false);
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                // Exceptions from disposing the command or cancelling the token are swallowed, so
                // disposal does not throw from here.
                try {
                    Disposer.Dispose();
                }
                catch {
                    // ignored
                }
            }
        }
    }
}
