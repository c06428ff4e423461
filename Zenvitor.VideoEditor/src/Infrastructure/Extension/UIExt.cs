/*
 * Collects WPF helpers for running code on a dispatcher's thread, walking logical and visual
 * trees, reading screen DPI and opening hyperlinks in a browser. Most helpers go through the
 * SafeInvoke family, which runs a delegate inline when the caller already owns the target object's
 * dispatcher and otherwise marshals it there, swallowing only TaskCanceledException. The
 * collection helpers, TryFreeze and EnsureParameters all go through SafeInvoke. The static
 * constructor runs before any member is used; it hooks every Hyperlink click in the process and
 * measures the screen size once. DPI values are read lazily on first access and cached in static
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Zenvitor.Infrastructure.Extension;

namespace Zenvitor.VideoEditor.Infrastructure.Extension
{
    static class UIExt
    {

        /// <summary>
        /// Runs on first use of any member, so the Hyperlink class handler is registered once per
        /// AppDomain and applies to every Hyperlink, including ones created later.
        /// </summary>
        static UIExt()
        {
            EventManager.RegisterClassHandler(typeof(Hyperlink), Hyperlink.ClickEvent, new RoutedEventHandler(OnHyperlinkClick));
            EnsureParameters();
        }
        /// <summary>
        /// Holds the primary screen size in device pixels, or null when there was no current
        /// application, main window or presentation source when EnsureParameters last ran.
        /// </summary>
        public static Vector? ScreenSize { get; set; }
        /// <summary>
        /// Can be called again later, for example once the main window exists, to refresh
        /// ScreenSize; any exception is swallowed and leaves the previous value in place.
        /// </summary>
        public static void EnsureParameters()
        {
            try
            {
                // SafeInvoke on a null Application.Current returns default(Vector?), so ScreenSize
                // becomes null rather than throwing.
                ScreenSize = Application.Current.SafeInvoke(application =>
                {
                    // The composition target exists only once the main window has a presentation
                    // source, which usually means it has been shown.
                    var d = PresentationSource.FromVisual(application.MainWindow)?.CompositionTarget;
                    // TransformToDevice maps the screen size from device-independent units to
                    // pixels; for example, 1280×720 at a 1.5 scale becomes 1920×1080.
                    return d?.TransformToDevice.Transform(new Vector(SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight)) ?? default(Vector?);
                });
            }
            catch { }
        }

        /// <summary>
        /// Freezes a freezable object if it can be frozen.
        /// </summary>
        /// <returns>The object.</returns>
        public static TObject TryFreeze<TObject>(this TObject @object)
            where TObject : Freezable
        {
            // Freeze must run on the thread that owns the object, so the check and the call go
            // through SafeInvoke; any failure is ignored and the object stays unfrozen.
            @object.SafeInvoke(o =>
            {
                try { if (o.CanFreeze) o.Freeze(); } catch { }
            });
            // The same instance is returned, frozen or not, so calls can be chained.
            return @object;
        }

        /// <summary>
        /// Enables the provided collection to be used by a thread other than the one that created it.
        /// </summary>
        /// <param name="collection">Collection.</param>
        /// <param name="lockObject">Lock object (collection object if null).</param>
        /// <returns>Collection.</returns>
        public static TObject EnableCollectionSynchronization<TObject>(this TObject collection, object lockObject = null)
            where TObject : System.Collections.IEnumerable
        {
            // A null collection is passed back unchanged without registering anything.
            if (collection != null)
            {
                // With no lock object given, the collection itself is the lock, so other threads
                // that touch it must lock on the collection instance.
                BindingOperations.EnableCollectionSynchronization(collection, lockObject ?? collection);
            }

            return collection;
        }

        /// <summary>
        /// Processes pending dispatcher operations down to background priority.
        /// </summary>
        public static void DoEvents(this Application application)
        {
            // A null application makes this a no-op.
            if (application != null)
            {
                var frame = new DispatcherFrame();
                // The callback is queued at Background priority, so it runs only after all pending
                // work of higher priority; its only job is to end the nested frame.
                application.Dispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(o =>
                {
                    ((DispatcherFrame)o).Continue = false;
                    return null;
                }), frame);
                // PushFrame blocks and pumps the calling thread's dispatcher until the callback
                // sets Continue to false.
                Dispatcher.PushFrame(frame);
            }
        }

        #region Multithread Exception-free Safe Dispather Framework 
        /// <summary>
        /// Exception-free alternative to Dispatcher.Invoke().
        /// Executes the specified delegate synchronously with specified arguments on the thread the Dispatcher is associated with.
        /// Cancellation exceptions are ignored.
        /// </summary>
        public static void SafeInvoke<TObject>(this TObject @object, Action action, CancellationToken token = default(CancellationToken), DispatcherPriority priority = DispatcherPriority.Normal)
            where TObject : System.Windows.Threading.DispatcherObject
        {
            // A null target, a null action or an already cancelled token makes the call a no-op.
            if (@object == null || action == null || token.IsCancellationRequested) return;

            // On the owning thread the action runs inline, without queuing, so the priority
            // argument has no effect there.
            if (@object.CheckAccess()) action();
            else
            {
                // Dispatcher.Invoke blocks until the action has run; exceptions thrown by the
                // action reach the caller, and only TaskCanceledException is swallowed.
                try { @object.Dispatcher.Invoke(action, priority, token); }
                catch (TaskCanceledException) { }
            }
        }
        public static void SafeInvoke<TObject>(this TObject @object, Action<TObject> action, CancellationToken token = default(CancellationToken), DispatcherPriority priority = DispatcherPriority.Normal)
            where TObject : System.Windows.Threading.DispatcherObject
        {
            if (@object == null || action == null || token.IsCancellationRequested) return;

            // The target is captured in a closure so the call fits the parameterless
            // Dispatcher.Invoke overload.
            Action safeAction = () => action(@object);
            if (@object.CheckAccess()) safeAction();
            else
            {
                try { @object.Dispatcher.Invoke(safeAction, priority, token); }
                catch (TaskCanceledException) { }
            }
        }
        public static TResult SafeInvoke<TObject, TResult>(this TObject @object, Func<TResult> function, CancellationToken token = default(CancellationToken), DispatcherPriority priority = DispatcherPriority.Normal)
            where TObject : System.Windows.Threading.DispatcherObject
        {
            // Any failed precondition, or a swallowed cancellation, falls through to
            // default(TResult), so callers can't tell a skipped call from a function that returned
            // the default.
            if (@object != null && function != null && !token.IsCancellationRequested)
            {
                if (@object.CheckAccess()) return function();
                else
                {
                    try { return @object.Dispatcher.Invoke(function, priority, token); }
                    catch (TaskCanceledException) { }
                }
            }
            return default(TResult);
        }
        public static TResult SafeInvoke<TObject, TResult>(this TObject @object, Func<TObject, TResult> function, CancellationToken token = default(CancellationToken), DispatcherPriority priority = DispatcherPriority.Normal)
            where TObject : System.Windows.Threading.DispatcherObject
        {
            if (@object != null && function != null && !token.IsCancellationRequested)
            {
                // Wraps the function so the target object is passed as its argument.
                Func<TResult> safeFunction = () => function(@object);
                if (@object.CheckAccess()) return safeFunction();
                else
                {
                    try { return @object.Dispatcher.Invoke(safeFunction, priority, token); }
                    catch (TaskCanceledException) { }
                }
            }
            return default(TResult);
        }

        /// <summary>
        /// Exception-free alternative to Dispatcher.InvokeAsync().
        /// Asynchronously executes the specified delegate synchronously with specified arguments on the thread the Dispatcher is associated with.
        /// Cancellation exceptions are ignored.
        /// </summary>
        public static async Task SafeInvokeAsync<TObject>(this TObject @object, Action action, CancellationToken token = default(CancellationToken), DispatcherPriority priority = DispatcherPriority.Normal)
            where TObject : System.Windows.Threading.DispatcherObject
        {
            if (@object == null || action == null || token.IsCancellationRequested) return;

            if (@object.CheckAccess()) action();
            else
            {
                // The dispatcher task becomes an observable so Catch can turn a
                // TaskCanceledException into one Unit value; awaiting an observable waits for it
                // to complete and yields its last value.
                await @object.Dispatcher.InvokeAsync(action, priority, token).Task.ToObservable().Catch((TaskCanceledException ex) => Observable.Return(Unit.Default)).GetAwaiter();
            }
        }
        public static async Task SafeInvokeAsync<TObject>(this TObject @object, Action<TObject> action, CancellationToken token = default(CancellationToken), DispatcherPriority priority = DispatcherPriority.Normal)
            where TObject : System.Windows.Threading.DispatcherObject
        {
            if (@object == null || action == null || token.IsCancellationRequested) return;

            // Binds the target object to the action so it matches the parameterless InvokeAsync
            // overload.
            Action safeAction = () => action(@object);

            if (@object.CheckAccess()) safeAction();
            else
            {
                await @object.Dispatcher.InvokeAsync(safeAction, priority, token).Task.ToObservable().Catch((TaskCanceledException ex) => Observable.Return(Unit.Default)).GetAwaiter();
            }
        }
        public static async Task<TResult> SafeInvokeAsync<TObject, TResult>(this TObject @object, Func<TResult> function, CancellationToken token = default(CancellationToken), DispatcherPriority priority = DispatcherPriority.Normal)
            where TObject : System.Windows.Threading.DispatcherObject
        {
            if (@object != null && function != null && !token.IsCancellationRequested)
            {
                if (@object.CheckAccess()) return function();
                else
                {
                    // On cancellation the Catch yields default(TResult), which becomes the awaited
                    // result.
                    return await @object.Dispatcher.InvokeAsync(function, priority, token).Task.ToObservable().Catch((TaskCanceledException ex) =>
                        Observable.Return(default(TResult)));
                }
            }
            return default(TResult);
        }
        public static async Task<TResult> SafeInvokeAsync<TObject, TResult>(this TObject @object, Func<TObject, TResult> function, CancellationToken token = default(CancellationToken), DispatcherPriority priority = DispatcherPriority.Normal)
            where TObject : System.Windows.Threading.DispatcherObject
        {
            if (@object != null && function != null && !token.IsCancellationRequested)
            {
                // Binds the target so the function can be queued through InvokeAsync.
                Func<TResult> safeFunction = () => function(@object);
                if (@object.CheckAccess()) return safeFunction();
                else
                {
                    return await @object.Dispatcher.InvokeAsync(safeFunction, priority, token).Task.ToObservable().Catch((TaskCanceledException ex) =>
                        Observable.Return(default(TResult)));
                }
            }
            return default(TResult);
        }
        /// <summary>
        /// Takes an async delegate; on the owning thread its Task is awaited directly, so the
        /// method finishes only when that Task does.
        /// </summary>
        public static async Task SafeInvokeAsync<TObject>(this TObject @object, Func<Task> function, CancellationToken token = default(CancellationToken), DispatcherPriority priority = DispatcherPriority.Normal)
            where TObject : System.Windows.Threading.DispatcherObject
        {
            if (@object != null && function != null && !token.IsCancellationRequested)
            {
                if (@object.CheckAccess()) await function();
                else
                {
                    // Only cancellation is ignored here. The Task returned by function is awaited
                    // as well, so completion means its work has finished.
                    try { await @object.Dispatcher.InvokeAsync(function, priority, token).Task.Unwrap(); }
                    catch (TaskCanceledException) { }
                }
            }
        }
        public static async Task SafeInvokeAsync<TObject>(this TObject @object, Func<TObject, Task> function, CancellationToken token = default(CancellationToken), DispatcherPriority priority = DispatcherPriority.Normal)
            where TObject : System.Windows.Threading.DispatcherObject
        {
            if (@object != null && function != null && !token.IsCancellationRequested)
            {
                // Wraps the function so it receives the target object and can be queued without
                // arguments.
                Func<Task> safeFunction = () => function(@object);
                if (@object.CheckAccess()) await safeFunction();
                else
                {
                    // Unwrap makes the awaited task follow the inner Task returned by the
                    // delegate, not just the moment the delegate returned it.
                    try { await @object.Dispatcher.InvokeAsync(safeFunction, priority, token).Task.Unwrap(); }
                    catch (TaskCanceledException) { }
                }
            }
        }
        public static async Task<TResult> SafeInvokeAsync<TObject, TResult>(this TObject @object, Func<Task<TResult>> function, CancellationToken token = default(CancellationToken), DispatcherPriority priority = DispatcherPriority.Normal)
            where TObject : System.Windows.Threading.DispatcherObject
        {
            if (@object != null && function != null && !token.IsCancellationRequested)
            {
                if (@object.CheckAccess()) return await function();

                // The first stage awaits dispatch and gives back the delegate's Task; if dispatch
                // is cancelled, a completed Task holding default(TResult) takes its place.
                var task = await @object.Dispatcher.InvokeAsync(function, priority, token).Task.ToObservable().Catch((TaskCanceledException ex) => Observable.Return(Task.FromResult(default(TResult))));
                // The second stage awaits the inner Task; cancellation of that Task also maps to
                // default(TResult), while its other exceptions propagate.
                return await task.ToObservable().Catch((TaskCanceledException ex) => Observable.Return(default(TResult)));
            }
            return default(TResult);
        }
        public static async Task<TResult> SafeInvokeAsync<TObject, TResult>(this TObject @object, Func<TObject, Task<TResult>> function, CancellationToken token = default(CancellationToken), DispatcherPriority priority = DispatcherPriority.Normal)
            where TObject : System.Windows.Threading.DispatcherObject
        {
            if (@object != null && function != null && !token.IsCancellationRequested)
            {
                // Binds the target object so the async function can be queued through InvokeAsync.
                Func<Task<TResult>> safeFunction = () => function(@object);

                if (@object.CheckAccess()) return await safeFunction();

                // Same two-stage wait as the overload above: the dispatch result first, then the
                // Task it produced.
                var task = await @object.Dispatcher.InvokeAsync(safeFunction, priority, token).Task.ToObservable().Catch((TaskCanceledException ex) => Observable.Return(Task.FromResult(default(TResult))));
                return await task.ToObservable().Catch((TaskCanceledException ex) => Observable.Return(default(TResult)));
            }
            return default(TResult);
        }

        /// <summary>
        /// Uses Safe Dispatcher if possible, otherwise falls back to direct call.
        /// </summary>
        public static void UnSafeInvoke<TObject>(this TObject @object, Action action, CancellationToken token = default(CancellationToken), DispatcherPriority priority = DispatcherPriority.Normal)
            where TObject : System.Windows.Threading.DispatcherObject
        {
            // Unlike SafeInvoke, a null target doesn't skip the work; only a null action or a
            // cancelled token does.
            if (action != null && !token.IsCancellationRequested)
            {
                // With no target there is no dispatcher to marshal to, so the action runs on the
                // calling thread.
                if (@object != null) @object.SafeInvoke(action, token, priority);
                else action();
            }
        }
        public static void UnSafeInvoke<TObject>(this TObject @object, Action<TObject> action, CancellationToken token = default(CancellationToken), DispatcherPriority priority = DispatcherPriority.Normal)
            where TObject : System.Windows.Threading.DispatcherObject
        {
            if (action != null && !token.IsCancellationRequested)
            {
                if (@object != null) @object.SafeInvoke(action, token, priority);
                else
                {
                    // Reached only when @object is null, so the action receives null as its
                    // argument.
                    Action safeAction = () => action(@object);
                    safeAction();
                }
            }
        }
        public static TResult UnSafeInvoke<TObject, TResult>(this TObject @object, Func<TResult> function, CancellationToken token = default(CancellationToken), DispatcherPriority priority = DispatcherPriority.Normal)
            where TObject : System.Windows.Threading.DispatcherObject
        {
            if (function != null && !token.IsCancellationRequested)
            {
                // A non-null target keeps SafeInvoke's rules, including default(TResult) on a
                // swallowed cancellation.
                if (@object != null) return @object.SafeInvoke(function, token, priority);
                return function();
            }
            return default(TResult);
        }
        public static TResult UnSafeInvoke<TObject, TResult>(this TObject @object, Func<TObject, TResult> function, CancellationToken token = default(CancellationToken), DispatcherPriority priority = DispatcherPriority.Normal)
            where TObject : System.Windows.Threading.DispatcherObject
        {
            if (function != null && !token.IsCancellationRequested)
            {
                if (@object != null) return @object.SafeInvoke(function, token, priority);

                // Reached only with a null target, so the function is called on the current thread
                // with null.
                Func<TResult> safeFunction = () => function(@object);
                return safeFunction();
            }
            return default(TResult);
        }
        #endregion

        /// <summary>
        /// With no dispatcher object given, the current Application is used; if both are null,
        /// SafeInvoke does nothing and the item is not added.
        /// </summary>
        public static void AddOnDispatcher<TCollection, TItem>(this TCollection list, TItem objects, CancellationToken token = default(CancellationToken), DispatcherObject dispatcherObject = null, DispatcherPriority priority = DispatcherPriority.Normal)
            where TCollection : ICollection<TItem> => (dispatcherObject ?? Application.Current).SafeInvoke(() => list.Add(objects), token, priority);

        /// <summary>
        /// objects is passed to AddRange unchanged, including its null default, and the whole range
        /// is added in one dispatcher call.
        /// </summary>
        public static void AddRangeOnDispatcher<TCollection, TItem>(this TCollection list, IEnumerable<TItem> objects = null, CancellationToken token = default(CancellationToken), DispatcherObject dispatcherObject = null, DispatcherPriority priority = DispatcherPriority.Normal)
           where TCollection : ICollection<TItem> => (dispatcherObject ?? Application.Current).SafeInvoke(() => list.AddRange(objects), token, priority);

        /// <summary>
        /// The comparer, null by default, is passed straight to AddRangeDistinct together with the
        /// items, and the whole operation runs in a single dispatcher call.
        /// </summary>
        public static void AddRangeDistinctOnDispatcher<TCollection, TItem>(this TCollection list, IEnumerable<TItem> objects = null, CancellationToken token = default(CancellationToken), IEqualityComparer<TItem> comparer = null, DispatcherObject dispatcherObject = null, DispatcherPriority priority = DispatcherPriority.Normal)
            where TCollection : ICollection<TItem> => (dispatcherObject ?? Application.Current).SafeInvoke(() => list.AddRangeDistinct(objects, comparer), token, priority);

        /// <summary>
        /// Yields one entry per item index; the value is null for any item whose container has not
        /// been generated, such as virtualized items off screen.
        /// </summary>
        public static IEnumerable<DependencyObject> GetItemContainers(this System.Windows.Controls.ItemsControl itemsControl)
        {
            for (var i = 0; i < itemsControl.Items.Count; i++)
            {
                yield return itemsControl.ItemContainerGenerator.ContainerFromIndex(i);
            }
        }

        /// <summary>
        /// These overloads pass a null dispatcher, so the dispatcher is taken from the target
        /// object or the current Application.
        /// </summary>
        public static bool EnsureAccess(MethodBase method) => EnsureAccess((Dispatcher)null, method, null);
        public static bool EnsureAccess(MethodBase method, params object[] parameters) => EnsureAccess((Dispatcher)null, method, null, parameters);
        public static bool EnsureAccess(MethodBase method, object o) => EnsureAccess((Dispatcher)null, method, o);
        public static bool EnsureAccess(MethodBase method, object o, params object[] parameters) => EnsureAccess((Dispatcher)null, method, o, parameters);
        /// <summary>
        /// Returns true when the caller already has access and should go on; otherwise it runs
        /// method on the dispatcher thread, waits for it, and returns false so the caller can stop.
        /// </summary>
        public static bool EnsureAccess(Dispatcher dispatcher, MethodBase method, object o, params object[] parameters)
        {
            if (dispatcher == null)
            {
                // Lookup order: an explicit dispatcher, then the target's own dispatcher, then the
                // application's; with none of these an ArgumentException is thrown.
                var dispatcherObject = o as DispatcherObject;
                if (dispatcherObject != null) dispatcher = dispatcherObject.Dispatcher;
                else if (Application.Current != null) dispatcher = Application.Current.Dispatcher;
                else throw new ArgumentException("SR.UIHelpers_NoDispatcher", "dispatcher");
            }

            bool result = dispatcher.CheckAccess();
            // The delegate gets o as its instance and parameters as its argument array, so
            // method.Invoke(o, parameters) runs on the dispatcher thread and this call blocks
            // until it completes.
            if (!result) dispatcher.Invoke(DispatcherPriority.Normal, (Delegate)new InvokeMethodDelegate(method.Invoke), o, new object[] { parameters });
            return result;
        }
        /// <summary>
        /// Matches MethodBase.Invoke(object, object[]) so it can be bound directly as a delegate.
        /// </summary>
        private delegate object InvokeMethodDelegate(object o, object[] parameters);

        /// <summary>
        /// Uses the object's own dispatcher and passes the object as the instance to invoke on.
        /// </summary>
        public static bool EnsureAccess(this DispatcherObject o, MethodBase method, params object[] parameters) => EnsureAccess(o.Dispatcher, method, o, parameters);

        /// <summary>
        /// The start element is tested first, so it is returned if it matches; the result is null
        /// if nothing up to the logical root matches.
        /// </summary>
        public static DependencyObject FindLogicalAncestor(this DependencyObject startElement, Predicate<DependencyObject> condition)
        {
            var current = startElement;
            while (current != null && !condition(current)) current = LogicalTreeHelper.GetParent(current);
            return current;
        }
        public static T FindLogicalAncestorByType<T>(this DependencyObject startElement)
            where T : DependencyObject => (T)FindLogicalAncestor(startElement, o => o is T);
        public static DependencyObject FindLogicalRoot(this DependencyObject startElement)
        {
            DependencyObject current = null;
            // Walks the parent chain and keeps the last non-null node; a null start gives null,
            // and a parentless start returns itself.
            for (var parent = startElement; parent != null; parent = LogicalTreeHelper.GetParent(parent)) current = parent;
            return current;
        }

        /// <summary>
        /// Same rules as FindLogicalAncestor, but following visual parents, so elements such as
        /// template parts are reached.
        /// </summary>
        public static DependencyObject FindVisualAncestor(this DependencyObject startElement, Predicate<DependencyObject> condition)
        {
            var current = startElement;
            while (current != null && !condition(current)) current = VisualTreeHelper.GetParent(current);
            return current;
        }
        public static T FindVisualAncestorByType<T>(this DependencyObject startElement)
            where T : DependencyObject => (T)FindVisualAncestor(startElement, o => o is T);
        /// <summary>
        /// Lazy, nearest first, and starting with startElement itself; unlike FindVisualAncestor it
        /// keeps walking after a match up to the visual root.
        /// </summary>
        public static IEnumerable<DependencyObject> FindVisualAncestors(this DependencyObject startElement, Predicate<DependencyObject> condition)
        {
            var current = startElement;
            while (current != null)
            {
                if (condition(current)) yield return current;
                current = VisualTreeHelper.GetParent(current);
            }
        }
        public static IEnumerable<T> FindVisualAncestorsByType<T>(this DependencyObject startElement)
            where T : DependencyObject => FindVisualAncestors(startElement, o => o is T).OfType<T>();

        /// <summary>
        /// Depth-first pre-order search: the node is tested before its children, and the first
        /// match along the leftmost branch wins, so for a Grid holding [Border[TextBlock],
        /// TextBlock] searching for TextBlock returns the one inside the Border.
        /// </summary>
        public static DependencyObject FindVisualDescendant(this DependencyObject startElement, Predicate<DependencyObject> condition)
        {
            if (startElement != null)
            {
                if (condition(startElement)) return startElement;

                for (var i = 0; i < VisualTreeHelper.GetChildrenCount(startElement); i++)
                {
                    var child = FindVisualDescendant(VisualTreeHelper.GetChild(startElement, i), condition);
                    if (child != null) return child;
                }
            }
            return null;
        }
        public static T FindVisualDescendantByType<T>(this DependencyObject startElement)
            where T : DependencyObject => (T)FindVisualDescendant(startElement, o => o is T);
        /// <summary>
        /// Lazy pre-order enumeration of every match; each level of depth adds one nested iterator,
        /// so very deep trees cost more per yielded item.
        /// </summary>
        public static IEnumerable<DependencyObject> FindVisualDescendants(this DependencyObject startElement, Predicate<DependencyObject> condition)
        {
            if (startElement != null)
            {
                if (condition(startElement)) yield return startElement;

                for (var i = 0; i < VisualTreeHelper.GetChildrenCount(startElement); i++)
                {
                    foreach (var child in FindVisualDescendants(VisualTreeHelper.GetChild(startElement, i), condition))
                    {
                        // The recursive call never yields null, so this check doesn't filter
                        // anything.
                        if (child != null) yield return child;
                    }
                }
            }
        }
        public static IEnumerable<T> FindVisualDescendantsByType<T>(this DependencyObject startElement)
            where T : DependencyObject => FindVisualDescendants(startElement, o => o is T).OfType<T>();

        /// <summary>
        /// Returns the first node in the parent chain with no visual parent, which is startElement
        /// itself when it is already detached.
        /// </summary>
        public static DependencyObject FindVisualRoot(this DependencyObject startElement) => FindVisualAncestor(startElement, o => VisualTreeHelper.GetParent(o) == null);

        public static IEnumerable<Visual> GetVisualChildren(this Visual parent)
        {
            // The child count is read once, so children added or removed during enumeration are
            // not seen.
            var count = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < count; i++)
            {
                yield return (Visual)VisualTreeHelper.GetChild(parent, i);
            }
        }

        #region DpiTransformPointsFromScreenToDevice
        /// <summary>
        /// Every DPI property calls EnsureDpiData first, so values are read on first access and
        /// cached for the life of the process.
        /// </summary>
        public static Matrix DpiTransformToDevice
        {
            get
            {
                EnsureDpiData();
                return _dpiTransformToDevice;
            }
        }
        public static Matrix DpiTransformFromDevice
        {
            get
            {
                EnsureDpiData();
                return _dpiTransformFromDevice;
            }
        }
        public static double DpiX
        {
            get
            {
                EnsureDpiData();
                return _dpiX;
            }
        }
        public static double DpiY
        {
            get
            {
                EnsureDpiData();
                return _dpiY;
            }
        }
        /// <summary>
        /// _dpiX of zero marks data not yet read; readings come from GDI+ through a 1×1 bitmap, and
        /// are not refreshed if the DPI changes later.
        /// </summary>
        private static void EnsureDpiData()
        {
            if (_dpiX == 0)
            {
                using (var bmp = new Bitmap(1, 1))
                using (var graphics = Graphics.FromImage(bmp))
                {
                    _dpiX = graphics.DpiX;
                    _dpiY = graphics.DpiY;
                }

                _dpiTransformToDevice = System.Windows.Media.Matrix.Identity;
                // The device scale is DPI over 96; at 144 DPI both factors are 1.5.
                _dpiTransformToDevice.Scale(_dpiX / 96.0, _dpiY / 96.0);

                _dpiTransformFromDevice = System.Windows.Media.Matrix.Identity;
                // The inverse scale, 96 over DPI; at 144 DPI this gives about 0.667, undoing the
                // transform above.
                _dpiTransformFromDevice.Scale(96.0 / _dpiX, 96.0 / _dpiY);
            }
        }
        #endregion

        #region Safe Browser Launch
        // Use this property to control whether hyperlinks invoke the web browser automatically.
        public static bool IsAutomaticBrowserLaunchEnabled { get; set; }

        // Use this method to launch a browser safely (in effort to make it difficult to spoof/deception)
        public static void LaunchBrowser(Uri uri)
        {
            // Relative URIs are dropped silently, since there is no base to resolve them against.
            if (!uri.IsAbsoluteUri)
            {
                return;
            }
            // At most MaxBrowserRequests (3) launches may be queued or running; requests beyond
            // that are dropped, not deferred.
            if (_launchBrowserRequests >= MaxBrowserRequests)
            {
                return;
            }
            // The counter is raised before queuing and lowered in the callback's finally, so every
            // queued request is counted exactly once.
            Interlocked.Increment(ref _launchBrowserRequests);
            // The launch runs on a thread-pool thread so the UI thread is not blocked while the
            // URL is opened.
            ThreadPool.QueueUserWorkItem(LaunchBrowserCallback, uri);
        }

        private static void LaunchBrowserCallback(Object state)
        {
            try
            {
                var uri = state as Uri;
                // A non-Uri state returns early, but the finally block still lowers the counter,
                // keeping it balanced.
                if (!(state is Uri)) return;
                // The absolute string form is handed to the OpenUrl extension method.
                uri.AbsoluteUri.OpenUrl();
            }
            finally
            {
                Interlocked.Decrement(ref _launchBrowserRequests);
            }
        }

        // This handles all hyperlink clicks:
        private static void OnHyperlinkClick(object sender, RoutedEventArgs e)
        {
            // Runs for every Hyperlink click through the class handler registered in the static
            // constructor.
            if (IsAutomaticBrowserLaunchEnabled)
            {
                // Hyperlinks without a NavigateUri are ignored; others still pass LaunchBrowser's
                // absolute-URI and concurrency checks.
                var navigateUri = ((Hyperlink)e.Source).NavigateUri;
                if (navigateUri != null) LaunchBrowser(navigateUri);
            }
        }

        #endregion

        #region Declarations
        /// <summary>
        /// The two DPI matrices are filled only by EnsureDpiData and read only through the DPI
        /// properties.
        /// </summary>
        private static Matrix _dpiTransformToDevice;
        private static Matrix _dpiTransformFromDevice;
        /// <summary>
        /// Zero means not yet measured; EnsureDpiData uses this as its sentinel.
        /// </summary>
        private static double _dpiX;
        private static double _dpiY;
        /// <summary>
        /// Shared between the UI thread and thread-pool callbacks, so it is changed only through
        /// Interlocked.
        /// </summary>
        private static int _launchBrowserRequests;
        private const int MaxBrowserRequests = 3;
        #endregion
    }
}
