/*
 * Shows MaterialDesignThemes dialogs on a DialogHost that it picks itself, reaching the library's
 * private LoadedInstances set and ShowInternal method through reflection. The static constructor
 * looks up both members and registers the IsOpenedEx attached flag. Every Show overload funnels
 * into the four-argument version. That version chooses a free host, wraps the caller's opened and
 * closing handlers so they keep IsOpenedEx up to date, and awaits the dialog's result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using Zenvitor.Infrastructure.FastReflection;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using MaterialDesignThemes.Wpf;
using log4net;

namespace Zenvitor.VideoEditor.Helper {
    internal static class DialogHostHelper {
        private static readonly ILog AnotarLogger = LogManager.GetLogger("Zenvitor.VideoEditor.Helper.DialogHostHelper");

        private static readonly FieldInfo InfoLoadedInstances;

        private static readonly MethodInfo InfoShowInternal;

        public static readonly DependencyProperty IsOpenedExProperty;

        static DialogHostHelper()
        {
            IsOpenedExProperty = DependencyProperty.RegisterAttached("IsOpenedEx", typeof(bool), typeof(DialogHostHelper), new PropertyMetadata(false));
            InfoLoadedInstances = typeof(DialogHost).GetField("LoadedInstances", BindingFlags.NonPublic | BindingFlags.Static);
            InfoShowInternal = typeof(DialogHost).GetMethod("ShowInternal", BindingFlags.NonPublic | BindingFlags.Instance);
        }

        public static void SetIsOpenedEx(DependencyObject element, bool value)
        {
            element.SetValue(IsOpenedExProperty, value);
        }

        public static bool GetIsOpenedEx(DependencyObject element)
        {
            return (bool)element.GetValue(IsOpenedExProperty);
        }

        public static async Task<object> Show(object content)
        {
            return await Show(content, null, null);
        }

        public static async Task<object> Show(object content, DialogOpenedEventHandler openedEventHandler)
        {
            return await Show(content, openedEventHandler, null);
        }

        public static async Task<object> Show(object content, DialogClosingEventHandler closingEventHandler)
        {
            return await Show(content, null, closingEventHandler);
        }

        public static async Task<object> Show(object content, DialogOpenedEventHandler openedEventHandler, DialogClosingEventHandler closingEventHandler)
        {
            // The private set is static, so null is passed as the instance. The first host is only
            // the target SafeInvokeAsync is called on; the host itself is chosen inside the
            // lambda.
            var instances = InfoLoadedInstances.FastGetValue(null) as HashSet<DialogHost>;
            var invokeTask = instances?.FirstOrDefault()?.SafeInvokeAsync(async () => {
                var dialogHost = instances
                    .OrderByDescending(host => host.IsVisible && host.IsEnabled)
                    .ThenBy(host => {
                        List<DependencyObject> visualAncestors = new List<DependencyObject>();
                        DependencyObject targetObj = host;
                        // The walk continues across boundaries. After each run of visual
                        // ancestors, it carries on from the logical Parent, or else the
                        // TemplatedParent, of the last FrameworkElement found, and stops when
                        // neither exists. The count adds up every run.
                        do {
                            var objs = targetObj.FindVisualAncestors(o => true).ToArray();
                            visualAncestors.AddRange(objs);
                            targetObj = objs.OfType<FrameworkElement>().LastOrDefault()?.Parent ??
                                        objs.OfType<FrameworkElement>().LastOrDefault()?.TemplatedParent;
                        } while (targetObj != null);
                        return visualAncestors.Count;
                    })
                    .FirstOrDefault(host => !host.IsOpen && !GetIsOpenedEx(host));
                if (dialogHost != null) {
                    DialogOpenedEventHandler openedEventHandlerEx = (sender, args) => {
                        try {
                            openedEventHandler?.Invoke(sender, args);
                        }
                        finally {
                            // The flag is set even when the caller's handler throws, unless the
                            // session has already ended. A null Session still sets it, because
                            // null != true.
                            if (args.Session?.IsEnded != true && sender is DependencyObject senderObj) {
                                SetIsOpenedEx(senderObj, true);
                            }
                        }
                    };
                    DialogClosingEventHandler closingEventHandlerEx = (sender, args) => {
                        try {
                            closingEventHandler?.Invoke(sender, args);
                        }
                        finally {
                            // A cancelled closing keeps the flag, since the dialog stays open.
                            if (!args.IsCancelled && sender is DependencyObject senderObj) {
                                SetIsOpenedEx(senderObj, false);
                            }
                        }
                    };
                    try {
                        // The wrapped handlers go in place of the caller's so that IsOpenedEx
                        // follows the host's state. The result is awaited only when the call
                        // returns a Task<object>.
                        var showTask = InfoShowInternal.FastInvoke(dialogHost, new object[] { content, openedEventHandlerEx, closingEventHandlerEx }) as Task<object>;
                        if (showTask != null) {
                            return await showTask;
                        }
                    }
                    catch (Exception ex) {
                        // The exception is logged and not rethrown, so control falls through to
                        // the Observable fallback.
                        AnotarLogger.Error($"{nameof(DialogHost)}.{nameof(Show)}", ex);
                    }
                }

                return Observable.Return(default(object)).ToTask();
            });
            // With a missing or empty host set there is no first host, the lambda never runs, and
            // null is returned.
            return invokeTask == null ? null : await invokeTask;
        }
    }
}
