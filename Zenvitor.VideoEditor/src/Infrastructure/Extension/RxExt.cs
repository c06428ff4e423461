/*
 * Helpers that tie disposal to a CompositeDisposable or a CancellationToken, and pair each value
 * of an observable with the one before it. Those pairs either dispose the value that was replaced
 * or go to App.ActionManager.SetPropertyEx as new and old values. Other helpers wrap the Win32
 * folder browser and the WPF open and save file dialogs as deferred observables. Each subscription
 * to these shows a new dialog through Application.Current.SafeInvokeAsync and emits one result,
 * with an empty result on cancel.
 */
using Zenvitor.Infrastructure.Api;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Localization.Helper;
using ReactiveUI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Environment = System.Environment;
using IO = System.IO;

namespace Zenvitor.VideoEditor.Infrastructure.Extension
{
    using Reactive.Bindings;
    static partial class RxExt
    {
        /// <summary>
        /// This overload marshals lParam as a Unicode string, and the folder callback uses it to
        /// send a path with SetSelection.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage",
            CharSet = CharSet.Unicode)]
        static extern IntPtr SendMessage(IntPtr hWnd, NativeMethods.FolderBrowserDialogMessage msg, IntPtr wParam, string lParam);

        /// <summary>
        /// This overload passes lParam as a raw pointer value, and the folder callback uses it to
        /// turn the OK button on or off through EnableOk.
        /// </summary>
        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr hWnd, NativeMethods.FolderBrowserDialogMessage msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// When the disposables are disposed, the collection's IDisposable items are copied to an
        /// array, the list is cleared unless it is read-only, and each copied item is disposed. The
        /// copy is taken before Clear, so items are still reached after the list is emptied. A null
        /// collection registers nothing, and a null CompositeDisposable is ignored. The collection
        /// is returned for chaining.
        /// </summary>
        public static T ListDisposeWith<T>(this T collection, CompositeDisposable disposables) where T : IList
        {
            if (collection != null)
            {
                disposables?.Add(Disposable.Create(() =>
                {
                    var array = collection.OfType<IDisposable>().ToArray();
                    if (collection.IsReadOnly == false) collection.Clear();
                    array.ForEach(item => item?.Dispose());
                }));
            }
            return collection;
        }

        /// <summary>
        /// Registers a cleanup that calls action with the object when the disposables are disposed.
        /// Nothing is registered when the object or the action is null, and the object is returned
        /// unchanged.
        /// </summary>
        public static T DisposeWith<T>(this T @object, Action<T> action, CompositeDisposable disposables)
        {
            if ((object)@object != null && action != null)
            {
                disposables?.Add(Disposable.Create(() => action(@object)));
            }
            return @object;
        }

        /// <summary>
        /// Adds the object as a one-item array through AddRangeDistinct, and only when both it and
        /// the CompositeDisposable are non-null.
        /// </summary>
        public static T DisposeWithDistinct<T>(this T disposable, CompositeDisposable disposables) where T : IDisposable
        {
            if ((object)disposable != null && disposables != null)
            {
                disposables.AddRangeDistinct<CompositeDisposable, IDisposable>(new IDisposable[] { disposable });
            }
            return disposable;
        }

        /// <summary>
        /// Disposes each value once a different value replaces it. The last value received is never
        /// disposed here.
        /// </summary>
        public static void DisposeWhenChanged<T>(this IObservable<T> property, CancellationToken token = default) where T : IDisposable
        {
            if (property == null || token.IsCancellationRequested) return;

            // The Subject feeds both sides of the Zip. It is wired up before the source is
            // subscribed, so no source value reaches it unpaired.
            var behavior = new Subject<T>().DisposeWith(token);
            // StartWith(default) followed by SkipLast(1) lags the stream by one. For values A then
            // B, the left side yields default, then A, while the Subject yields A, then B. Zip
            // produces (default, A) and (A, B), so A is disposed when B arrives, and the null
            // default is skipped by ?. Pushing the same instance again fails the Equals check and
            // disposes nothing.
            behavior
              .StartWith(default(T))
              .SkipLast(1)
              .Zip(behavior, (prev, curr) => new { prev, curr })
              .Where(items => !Equals(items.prev, items.curr))
              .Subscribe(items => items.prev?.Dispose(), token);

            // Connecting the source last starts the flow into the pairing above. This subscription
            // is tied to the token, so cancelling it stops the flow.
            property
              .Subscribe(behavior)
              .DisposeWith(token);
        }

        /// <summary>
        /// Zip pairs items by index. Here the left side is default followed by the property's
        /// values, and the right side is the property's values. For values v1, v2 this gives
        /// (default, v1) and (v1, v2), so v1 is disposed when v2 replaces it. The property is
        /// subscribed twice, once for each side of the Zip.
        /// </summary>
        public static ReactiveProperty<T> DisposeWhenChanged<T>(this ReactiveProperty<T> property, CancellationToken token = default) where T : IDisposable
        {
            if (token.IsCancellationRequested || property == null) return property;

            property
              .StartWith(default(T))
              .Zip(property, (prev, curr) => new { prev, curr })
              .Where(items => !Equals(items.prev, items.curr))
              .Subscribe(items => items.prev?.Dispose(), token);

            return property;
        }

        /// <summary>
        /// Each change is passed to App.ActionManager.SetPropertyEx with the property, the new
        /// value, the previous value and the member name "Value". The first change is paired with
        /// default(T), because StartWith with SkipLast(1) lags the stream by one, as in
        /// DisposeWhenChanged. Pairs are not filtered, so an equal value is passed on too.
        /// </summary>
        public static ReactiveProperty<T> AddUndoRedo<T>(this ReactiveProperty<T> property, CancellationToken token = default)
        {
            if (token.IsCancellationRequested || property == null) return property;

            property
              .StartWith(default(T))
              .SkipLast(1)
              .Zip(property, (prev, curr) => new { prev, curr })
              .Subscribe(items => App.ActionManager.SetPropertyEx(property, items.curr, items.prev, "Value"), token);

            return property;
        }

        /// <summary>
        /// Works like the ReactiveProperty overload, but for any INotifyPropertyChanged member
        /// chosen by an expression. Its name comes from ExtractPropertyName and is passed to
        /// SetPropertyEx.
        /// </summary>
        public static TInstance AddUndoRedo<TInstance, TProperty>(this TInstance instance, System.Linq.Expressions.Expression<Func<TInstance, TProperty>> property, CancellationToken token = default) where TInstance : System.ComponentModel.INotifyPropertyChanged
        {
            if (instance == null || property == null || token.IsCancellationRequested) return instance;

            var propertyName = property.ExtractPropertyName();

            // A Subject lets the WhenAnyValue stream feed both sides of the Zip through one
            // subscription. ReactiveUI's WhenAnyValue emits the current value first, so the first
            // pair recorded is (default, current value).
            var behavior = new Subject<TProperty>().DisposeWith(token);
            behavior
              .StartWith(default(TProperty))
              .SkipLast(1)
              .Zip(behavior, (prev, curr) => new { prev, curr })
              .Subscribe(items => App.ActionManager.SetPropertyEx(instance, items.curr, items.prev, propertyName), token);

            instance
              .WhenAnyValue(property)
              .Subscribe(behavior)
              .DisposeWith(token);

            return instance;
        }

        /// <summary>
        /// Defer with FromAsync opens a fresh dialog on each subscription and emits the chosen
        /// folder, or an empty string on cancel. ConfigureAwait(false) keeps the continuation off
        /// the captured context.
        /// </summary>
        public static IObservable<string> GetFolderPath(object initialDirectory = null)
        {
            return Observable.Defer(() =>
              {
                  return Observable.FromAsync(Fun);
                  async Task<string> Fun()
                  {
                      return await Application.Current.SafeInvokeAsync(() =>
                      {
                          var desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                          var showNewFolderButton = true;
                          var title = LanguageManager.Instance["tip_button_select_dir"];
                          var rootFolder = Environment.SpecialFolder.Desktop;
                          var initialPath = Convert.ToString(initialDirectory);
                          var windowHandle = NativeMethods.GetActiveWindow();
                          var rootPidl = IntPtr.Zero;
                          var resultPidl = IntPtr.Zero;

                          // If both lookups throw, rootPidl stays IntPtr.Zero, and
                          // SHBrowseForFolder then roots the tree at the desktop.
                          void LocateRootFolder()
                          {
                              try
                              {
                                  NativeMethods.SHGetSpecialFolderLocation(windowHandle, rootFolder, ref rootPidl);
                              }
                              catch
                              {
                                  try
                                  {
                                      NativeMethods.SHGetSpecialFolderLocation(windowHandle, Environment.SpecialFolder.Desktop, ref rootPidl);
                                  }
                                  catch
                                  {
                                  }
                              }
                          }

                          LocateRootFolder();

                          try
                          {
                              // The callback updates this captured variable on each selection
                              // change. ValidateFailed reads it later to resolve a folder name the
                              // user typed.
                              var selectedPath = string.Empty;
                              NativeMethods.BrowseCallbackProc browseCallbackProc = (hwnd, msg, lParam, lpData) =>
                              {
                                  switch (msg)
                                  {
                                      // When the dialog is ready, it moves to the owner window's
                                      // top-left corner. SWP_NOSIZE and SWP_NOZORDER keep its size
                                      // and z-order. A wParam of 1 on SetSelection means lParam is
                                      // a path string rather than a PIDL.
                                      case NativeMethods.FolderBrowserDialogMessage.Initialized:
                                          if (windowHandle != IntPtr.Zero)
                                          {
                                              try
                                              {
                                                  var rect = new NativeMethods.RECT();
                                                  if (NativeMethods.GetWindowRect(windowHandle, ref rect))
                                                  {
                                                      NativeMethods.SetWindowPos(new System.Runtime.InteropServices.HandleRef((object)null, hwnd), NativeMethods.TopHandleRef, rect.Left, rect.Top, 0, 0, NativeMethods.SetWindowPosFlags.SWP_NOSIZE | NativeMethods.SetWindowPosFlags.SWP_NOZORDER);
                                                  }
                                              }
                                              catch
                                              {
                                              }
                                          }
                                          if (!string.IsNullOrWhiteSpace(initialPath)) SendMessage(hwnd, NativeMethods.FolderBrowserDialogMessage.SetSelection, new IntPtr(1), initialPath);
                                          break;
                                      case NativeMethods.FolderBrowserDialogMessage.SelChanged:
                                          // On a selection change, lParam is the new item's PIDL,
                                          // which is read into a buffer of 260 characters
                                          // (MAX_PATH). OK is enabled only when the item maps to a
                                          // file-system path, and otherwise the stored path is set
                                          // to empty.
                                          if (lParam != IntPtr.Zero)
                                          {
                                              var stringBuilder = new StringBuilder(260);
                                              var hasPath = NativeMethods.SHGetPathFromIDList(lParam, stringBuilder);
                                              selectedPath = hasPath ? stringBuilder.ToString() : string.Empty;
                                              SendMessage(hwnd, NativeMethods.FolderBrowserDialogMessage.EnableOk, IntPtr.Zero, hasPath ? new IntPtr(1) : IntPtr.Zero);
                                          }
                                          break;
                                      case NativeMethods.FolderBrowserDialogMessage.ValidateFailedA:
                                      case NativeMethods.FolderBrowserDialogMessage.ValidateFailedW:
                                          // Runs when the edit box holds a name that is not an
                                          // existing folder. The name is combined with the current
                                          // selection, or with the desktop when the selection has
                                          // no root. For example, "C:\Videos" and "Clips" give
                                          // "C:\Videos\Clips". A rooted entry replaces the base,
                                          // as Path.Combine does. The folder is created if
                                          // missing, then selected, or OK is disabled if it still
                                          // does not exist.
                                          if (lParam != IntPtr.Zero)
                                          {
                                              var userEnteredText = msg == NativeMethods.FolderBrowserDialogMessage.ValidateFailedA
                                                  ? Marshal.PtrToStringAnsi(lParam)
                                                  : Marshal.PtrToStringUni(lParam);
                                              var fullPath = IO.Path.Combine(!string.IsNullOrWhiteSpace(IO.Path.GetPathRoot(selectedPath)) ? selectedPath : desktopDir, userEnteredText ?? string.Empty);
                                              if (!IO.Directory.Exists(fullPath))
                                              {
                                                  try
                                                  {
                                                      IO.Directory.CreateDirectory(fullPath);
                                                  }
                                                  catch
                                                  {
                                                  }
                                              }
                                              if (IO.Directory.Exists(fullPath))
                                              {
                                                  SendMessage(hwnd, NativeMethods.FolderBrowserDialogMessage.SetSelection, new IntPtr(1), fullPath);
                                              }
                                              else
                                              {
                                                  SendMessage(hwnd, NativeMethods.FolderBrowserDialogMessage.EnableOk, IntPtr.Zero, IntPtr.Zero);
                                              }
                                          }
                                          // Returning nonzero from ValidateFailed keeps the dialog
                                          // open, so the user confirms the new selection. Other
                                          // messages return 0.
                                          return 1;
                                  }
                                  return 0;
                              };
                              var browseInfo = new NativeMethods.BrowseInfo
                              {
                                  hwndOwner = windowHandle,
                                  lpfn = browseCallbackProc,
                                  lpszTitle = title,
                                  pidlRoot = rootPidl,
                                  pszDisplayName = new string('\0', 260),
                                  ulFlags = NativeMethods.BrowseInfoFlags.ReturnOnlyFsDirs | NativeMethods.BrowseInfoFlags.EditBox | NativeMethods.BrowseInfoFlags.Validate | NativeMethods.BrowseInfoFlags.NewDialogStyle
                              };
                              if (!showNewFolderButton)
                              {
                                  browseInfo.ulFlags |= NativeMethods.BrowseInfoFlags.NoNewFolderButton;
                              }
                              // SHBrowseForFolder returns IntPtr.Zero when the user cancels, and
                              // the method then returns an empty string.
                              resultPidl = NativeMethods.SHBrowseForFolder(ref browseInfo);
                              if (resultPidl != IntPtr.Zero)
                              {
                                  var resultBuilder = new StringBuilder(260);
                                  NativeMethods.SHGetPathFromIDList(resultPidl, resultBuilder);
                                  return resultBuilder.ToString();
                              }
                              return string.Empty;
                          }
                          finally
                          {
                              // Both PIDLs are freed here whether the dialog succeeded, was
                              // cancelled or threw. Marshal.FreeCoTaskMem ignores IntPtr.Zero.
                              Marshal.FreeCoTaskMem(rootPidl);
                              Marshal.FreeCoTaskMem(resultPidl);
                          }
                      }).ConfigureAwait(false);
                  }
              });
        }

        /// <summary>
        /// Shows a new OpenFileDialog on each subscription. CheckFileExists is set, and the
        /// selected paths are emitted, or an empty array on cancel. The filter object is converted
        /// with Convert.ToString.
        /// </summary>
        public static IObservable<string[]> GetOpenFilePaths(object filter = null, bool multiselect = true)
        {
            return Observable.Defer(() =>
            {
                return Observable.FromAsync(Fun);
                async Task<string[]> Fun()
                {
                    return await Application.Current.SafeInvokeAsync(() =>
                    {
                        var ofd = new Microsoft.Win32.OpenFileDialog
                        {
                            Filter = Convert.ToString(filter),
                            Multiselect = multiselect,
                            CheckFileExists = true
                        };
                        if (ofd.ShowDialog() == true) return ofd.FileNames.ToArray();
                        else return new string[] { };
                    }).ConfigureAwait(false);
                }
            });
        }

        /// <summary>
        /// Emits a pair whose key is oldFile and whose value is the chosen save path, or an empty
        /// string on cancel. When newFilename is empty, it defaults to oldFile's name without its
        /// extension, and that extension becomes DefaultExt.
        /// </summary>
        public static IObservable<KeyValuePair<string, string>> GetSaveAsFilePath(object filter = null, string newFilename = null, string oldFile = null, bool overwritePrompt = true)
        {
            var ext = IO.Path.GetExtension(oldFile);
            if (string.IsNullOrEmpty(newFilename) && oldFile != null) newFilename = IO.Path.GetFileNameWithoutExtension(oldFile);
            var filterIndex = 0;
            var filterStr = Convert.ToString(filter);
            if (!string.IsNullOrEmpty(filterStr) && !string.IsNullOrEmpty(ext))
            {
                // Picks the filter entry that matches the old extension. The filter is split on
                // '|', the odd entries are the patterns, and each is split on ';'. With
                // "Video|*.mp4;*.mov|Audio|*.mp3" and ".mp3", the patterns are "*.mp4;*.mov" and
                // "*.mp3". The match is at index 1, so filterIndex becomes 2, because FilterIndex
                // is 1-based. With no match it stays 0.
                var idx = filterStr.Split("|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Where((s, i) => i % 2 == 1).Select((s, i) => new { s, i }).FirstOrDefault(item => item.s.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Any(s => s.EndsWith(ext, StringComparison.OrdinalIgnoreCase)));
                if (idx != null)
                    filterIndex = idx.i + 1;
            }
            // The filter index and file name are computed once, when this method is called, so
            // every subscription opens its dialog with the same settings.
            return Observable.Defer(() =>
            {
                return Observable.FromAsync(Fun);
                async Task<KeyValuePair<string, string>> Fun()
                {
                    return await Application.Current.SafeInvokeAsync(() =>
                    {
                        // The dialog always opens on the desktop, whatever folder oldFile is in.
                        var sfd = new Microsoft.Win32.SaveFileDialog()
                        {
                            Filter = filterStr,
                            FilterIndex = filterIndex,
                            FileName = newFilename,
                            DefaultExt = ext,
                            OverwritePrompt = overwritePrompt,
                            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                        };
                        return new KeyValuePair<string, string>(oldFile, sfd.ShowDialog() == true ? sfd.FileName : string.Empty);
                    }).ConfigureAwait(false);
                }
            });
        }
    }
}
