// Stand-in for ReactiveUI.WPF (not served on NuGet here): the WPF main-thread scheduler and change notification for dependency properties.
using System;
using System.ComponentModel;
using Expression = System.Linq.Expressions.Expression;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Splat;

namespace ReactiveUI.Wpf
{
    /// <summary>
    /// Found by name by ReactiveUI's start-up (InitializeReactiveUI), as the real package's is.
    /// </summary>
    public class Registrations : IWantsToRegisterStuff
    {
        public void Register(Action<Func<object>, Type> registerFunction)
        {
            registerFunction(() => new DependencyObjectObservableForProperty(), typeof(ICreatesObservableForProperty));
            if (!ModeDetector.InUnitTestRunner())
            {
                RxApp.MainThreadScheduler = new UiDispatcherScheduler();
            }
        }
    }

    /// <summary>
    /// Runs work on the dispatcher of the first thread that schedules while owning one (the UI
    /// thread); until then work runs on the calling thread.
    /// </summary>
    internal sealed class UiDispatcherScheduler : LocalScheduler
    {
        private IScheduler _dispatcher;

        public override IDisposable Schedule<TState>(TState state, TimeSpan dueTime, Func<IScheduler, TState, IDisposable> action)
        {
            if (_dispatcher == null)
            {
                var dispatcher = Dispatcher.FromThread(Thread.CurrentThread);
                if (dispatcher != null)
                {
                    _dispatcher = new DispatcherScheduler(dispatcher);
                }
            }
            return (_dispatcher ?? CurrentThreadScheduler.Instance).Schedule(state, dueTime, action);
        }
    }

    /// <summary>
    /// WhenAnyValue on a dependency property of a DependencyObject: signals each value change.
    /// </summary>
    internal sealed class DependencyObjectObservableForProperty : ICreatesObservableForProperty
    {
        public int GetAffinityForObject(Type type, string propertyName, bool beforeChanged = false)
        {
            return !beforeChanged && typeof(DependencyObject).IsAssignableFrom(type) && FindProperty(type, propertyName) != null ? 4 : 0;
        }

        public IObservable<IObservedChange<object, object>> GetNotificationForProperty(object sender, Expression expression, string propertyName, bool beforeChanged = false, bool suppressWarnings = false)
        {
            var descriptor = DependencyPropertyDescriptor.FromProperty(FindProperty(sender.GetType(), propertyName), sender.GetType());
            return Observable.Create<IObservedChange<object, object>>(observer =>
            {
                EventHandler handler = (s, e) => observer.OnNext(new ObservedChange<object, object>(sender, expression, default));
                descriptor.AddValueChanged(sender, handler);
                return Disposable.Create(() => descriptor.RemoveValueChanged(sender, handler));
            });
        }

        private static DependencyProperty FindProperty(Type type, string propertyName)
        {
            return type.GetField(propertyName + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)?.GetValue(null) as DependencyProperty;
        }
    }
}
