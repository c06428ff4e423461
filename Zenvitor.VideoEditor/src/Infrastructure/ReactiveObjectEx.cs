/*
 * A base class for reactive models that adds a static property-change event shared by all
 * subclasses, plus a disposal scheme. Each instance owns a CompositeDisposable, and subclasses add
 * subscriptions to it. That container is seeded with a cancellation source, so disposing it also
 * cancels Canceller's token. Both Dispose and the finalizer check the Disposing and Disposed
 * flags, so the cleanup body runs at most once.
 */
using System;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Threading;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Zenvitor.VideoEditor.Infrastructure
{
    [Serializable]
    [DataContract, JsonObject]
    public class ReactiveObjectEx : ReactiveObject, IDisposable
    {
        /// <summary>
        /// 静态属性变化事件的处理程序，绝大多数对象都需要监听一些静态属性变化来实现一些操作。
        /// </summary>
        public static event EventHandler<PropertyChangedEventArgs> StaticPropertyChanged = delegate { };

        /// <summary>
        /// 用于引发静态属性变化事件的方法
        /// </summary>
        /// <param name="propertyName">属性名称，一般情况下不需要显式给出，平台可以自动处理。</param>
        protected static void OnStaticPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The sender is null because the event is static. The empty delegate initializer keeps
            // the event from being null, so no check is needed here.
            StaticPropertyChanged(null, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Lifetime objects are runtime-only and are excluded from serialization.
        /// </summary>
        [IgnoreDataMember]
        protected CompositeDisposable Disposer { get; }

        [IgnoreDataMember]
        protected CancellationTokenSource Canceller { get; }

        [IgnoreDataMember]
        [Reactive]
        protected bool Disposing { get; private set; }

        [IgnoreDataMember]
        [Reactive]
        protected bool Disposed { get; private set; }

        protected ReactiveObjectEx()
        {
            Canceller = new CancellationTokenSource();
            // CancellationDisposable cancels Canceller when Disposer is disposed. Any work
            // watching Canceller.Token therefore stops along with the subscriptions.
            Disposer = new CompositeDisposable(new CancellationDisposable(Canceller));
        }

        ~ReactiveObjectEx()
        {
            // The finalizer path passes false. The base Dispose(false) then skips Disposer,
            // leaving the managed objects it holds untouched.
            if (!Disposed && !Disposing)
            {
                Disposing = true;
                Dispose(false);
                Disposing = false;
                Disposed = true;
            }
        }

        public void Dispose()
        {
            if (!Disposed && !Disposing)
            {
                Disposing = true;
                Dispose(true);
                // Called after cleanup so the finalizer will not run for an object that is already
                // disposed.
                GC.SuppressFinalize(this);
                Disposing = false;
                Disposed = true;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    // Any exception thrown while disposing the container is caught and discarded.
                    // Dispose() therefore still goes on to set Disposed.
                    Disposer?.Dispose();
                }
                catch
                {
                }
            }
        }
    }
}
