/*
 * Builds and runs the editor's main window: it records startup timing, wires window, system and
 * message-bus events to handlers, and owns a tray icon whose menu is rebuilt on each opening. The
 * constructor builds the UI and subscribes to events, and OnWindowLoaded finishes setup once a
 * window handle exists: the passport layer, menus, timing data and a delayed check for memory and
 * updates. Closing either hides the window or saves and shuts the app down, steered by
 * Setting.Instance flags such as ForceExit, ExitByTray and MinOnClosing. A background check of the
 * native library's signature, or its MD5 digest if that fails, sets App.CheckNative.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Zenvitor.CommUtilities.Native;
using Zenvitor.CommUtilities.Native.Passport;
using Zenvitor.VideoEditor.Controls.Windows;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.ViewModel;
using GuiLabs.Undo;
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json;
using Reactive.Bindings.Extensions;
using ReactiveUI;

namespace Zenvitor.VideoEditor.View
{
    using Reactive.Bindings;
	internal partial class WindowMain : WindowPM
    {
		/// <summary>
		/// Set to the construction time so OnWindowLoaded can time this window's startup from it.
		/// </summary>
		public DateTime? Step2Begin { get; }

		/// <summary>
		/// Disposed on Closed; it cancels _canceller and so ends every subscription made with its
		/// token.
		/// </summary>
		private readonly CompositeDisposable _disposer;

		private readonly CancellationTokenSource _canceller;

		/// <summary>
		/// Turns true once the dispatcher reaches Loaded priority after OnWindowLoaded.
		/// </summary>
		public static readonly ReactiveProperty<bool> MainLoaded = new ReactiveProperty<bool>();

		public static Point OperateingPoint;

		public static Point RightMenuPoint;

		/// <summary>
		/// Refreshes OperateingPoint and RightMenuPoint as the top-left corners of
		/// HostAreaOperating and PartMenusRight, in this window's coordinates.
		/// </summary>
		public static Action GetOperateinglocation;

		public static Func<Point> GetMainWidthAndHeight;

		private RecordingDialog recordingDialog;

		private double winTop;

		private double winLeft;

		private readonly FieldInfo _menuDropAlignmentField;

		private static ILog AnotarLogger = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        public ICommand MinimizeMainWindowCommand { get; }

		public WindowMain()
		{
			string info = "TimeTest SecondPart Begin.";
			WindowMain.AnotarLogger.Info(info);
			Step2Begin = new DateTime?(DateTime.Now);
			DateTime dateTime = DateTime.Now;
			TimeSpan timeSpan = new TimeSpan(dateTime.Ticks);
			// Time since the previous start mark, in seconds: a mark at 10:00:00.0 and now at
			// 10:00:02.5 report "2.5". The mark then moves to now for the next stage.
			TimeSpan elapsed = timeSpan.Subtract(new TimeSpan(App.StartPartTime.Ticks));
			App.StartPartTime = dateTime;
			BehaviorHelper.Funnel.SetData("start_duration_part2_1", elapsed.TotalSeconds.ToString());
			this.InitializeComponent();
			this._canceller = new CancellationTokenSource();
			this._disposer = new CompositeDisposable
			{
				new CancellationDisposable(this._canceller)
			};
            this.MinimizeMainWindowCommand = ReactiveUI.ReactiveCommand.Create(() => SystemCommands.MinimizeWindow(this), null, null);
			this.InitObservers();
			this.CreateTrayIcon();
			this.KeyDown += new KeyEventHandler(this.WindowMain_KeyDown);
			this.KeyUp += new KeyEventHandler(this.WindowMain_KeyUp);
			WindowMain.GetOperateinglocation = delegate
			{
				WindowMain.OperateingPoint = this.HostAreaOperating.TranslatePoint(default(Point), this);
				WindowMain.RightMenuPoint = this.PartMenusRight.TranslatePoint(default(Point), this);
			};
			// Reports the window's width and its height less 30.
			WindowMain.GetMainWidthAndHeight = (() => new Point(this.Width, this.Height - 30.0));
			// Private static behind SystemParameters.MenuDropAlignment; it is null if the runtime
			// lacks the field, which EnsureStandardPopupAlignment checks.
			this._menuDropAlignmentField = typeof(SystemParameters).GetField("_menuDropAlignment", BindingFlags.Static | BindingFlags.NonPublic);
			this.EnsureStandardPopupAlignment();
			// System setting changes can turn right-aligned drops back on, so the alignment is
			// enforced again on each change.
			SystemParameters.StaticPropertyChanged += this.SystemParameters_StaticPropertyChanged;
		}

		private void SystemParameters_StaticPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			this.EnsureStandardPopupAlignment();
		}

		private void EnsureStandardPopupAlignment()
		{
			// When the system drops menus right-aligned, the cached value is forced to false so
			// menus and popups open with standard left alignment.
			if (SystemParameters.MenuDropAlignment && this._menuDropAlignmentField != null)
			{
				this._menuDropAlignmentField.SetValue(null, false);
			}
		}

		/// <summary>
		/// The tray icon, which stays while the window is hidden on close (MinOnClosing): a double
		/// click shows the window, the menu lists MenuManager.MenusTray in the current language.
		/// </summary>
		private void CreateTrayIcon()
		{
			var tray = new System.Windows.Forms.NotifyIcon
			{
				Icon = CommNative.CommWindowInfo.Icon,
				Text = this.Title,
				ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(),
				Visible = true
			};
			tray.DoubleClick += (s, e) => ViewModelLocator.Instance.WindowMain.ShowMainWindowCommand.Execute(null);
			tray.ContextMenuStrip.Opening += (s, e) =>
			{
				// Clearing first stops items piling up from earlier openings.
				tray.ContextMenuStrip.Items.Clear();
				foreach (var item in MenuManager.Instance.MenusTray)
				{
					tray.ContextMenuStrip.Items.Add(item.IsSeparator ? (System.Windows.Forms.ToolStripItem)new System.Windows.Forms.ToolStripSeparator()
						: new System.Windows.Forms.ToolStripMenuItem(LanguageManager.Instance[item.TextKey], null, (o, a) => item.Command?.Execute(item.CommandParameter)));
				}
				// An empty strip starts cancelled; it has items now.
				e.Cancel = false;
			};
			// Disposing removes the icon from the notification area when the window closes.
			this.Closed += (s, e) => tray.Dispose();
		}

		/// <summary>
		/// Runs the opened entry's SubmenuOpened (the edit menu refreshes from the selection, the AI
		/// tools entry notes that it was opened).
		/// </summary>
		private void Menu_OnSubmenuOpened(object sender, RoutedEventArgs e)
		{
			((e.OriginalSource as FrameworkElement)?.DataContext as MenuItemModel)?.SubmenuOpened?.Execute(null);
		}

		private void WindowMain_KeyUp(object sender, KeyEventArgs e)
		{
			// A Ctrl release re-arms the press flag, so the next Ctrl press is counted.
			if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
			{
				GlobalVariable.IsStrikeUp = true;
				GlobalVariable.IsControlPress = false;
			}
		}

		private void WindowMain_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
			{
				// Auto-repeat sends more KeyDowns while Ctrl is held; IsStrikeUp lets only the
				// first of them set IsControlPress.
				if (GlobalVariable.IsStrikeUp)
				{
					GlobalVariable.IsStrikeUp = false;
					GlobalVariable.IsControlPress = true;
				}
			}
			if (e.Key == Key.M)
			{
				// Execute returns an observable, which does nothing until it is subscribed.
				ViewModelLocator.Instance?.AreaOperating?.MarkDownPointCommand.Execute(null).Subscribe();
			}
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			Style style = Application.Current.Resources["NHDButton"] as Style;
			// The NHDButton style is assigned to the minimize, maximize and close buttons alike.
			WindowButtonCommands.LightMinButtonStyle = style;
			WindowButtonCommands.LightMaxButtonStyle = style;
			WindowButtonCommands.LightCloseButtonStyle = style;
		}

		private void InitObservers()
		{
			WindowEvents events = this.Events();
			CancellationToken token = this._canceller.Token;
			events.Loaded.Subscribe(delegate(RoutedEventArgs args)
			{
				this.OnWindowLoaded(args);
			}, token);
			events.Closing.Subscribe(delegate(CancelEventArgs args)
			{
				this.OnWindowClosing(args);
			}, token);
			// Disposing _disposer cancels the token, so Closed ends the token-bound subscriptions,
			// this one included.
			events.Closed.ObserveOnUIDispatcher().Subscribe(delegate(EventArgs args)
			{
				this._disposer.Dispose();
			}, token);
			Application.Current.SessionEnding += delegate(object sender, SessionEndingCancelEventArgs args)
			{
				// ForceExit makes OnWindowClosing allow the close rather than cancel it or ask to
				// save.
				Setting.Instance.ForceExit = true;
				this.Close();
			};
			SystemEvents.SessionEnding += delegate(object sender, SessionEndingEventArgs args)
			{
				Setting.Instance.ForceExit = true;
				this.Close();
			};
			// The 40 ms throttle merges a burst of InitSource messages into one focus change after
			// the burst ends.
			MessageBus.Current.Listen<InitSourceParam>("InitSource").Throttle(TimeSpan.FromMilliseconds(40.0)).ObserveOn(this)
				.Subscribe(delegate(InitSourceParam _)
				{
					// Focus moves to the operating area unless a flyout is open on a subtitle
					// item.
					if (!FlyoutContainer.Instance.IsOpen || !FlyoutContainer.IsSubitleItem)
					{
						this.HostAreaOperating.Focus();
					}
				}, token);
			MessageBus.Current.Listen<bool>("Topmost").ObserveOnUIDispatcher().Subscribe(delegate(bool item)
			{
				// True restores a minimized window to its saved position; false saves the position
				// and minimizes.
				if (item)
				{
					if (this.WindowState == WindowState.Minimized)
					{
						this.WindowState = WindowState.Normal;
						this.Top = this.winTop;
						this.Left = this.winLeft;
					}
				}
				else
				{
					this.WindowState = WindowState.Minimized;
					this.winTop = this.Top;
					this.winLeft = this.Left;
				}
			});
			System.Collections.Generic.IEnumerable<IObservable<Unit>> sources = 
			from o in new IObservable<Unit>[]
			{
				this.WhenAnyValue<WindowMain, double>((WindowMain o) => o.Top).ToUnit<double>(),
				this.WhenAnyValue<WindowMain, double>((WindowMain o) => o.Left).ToUnit<double>()
			}
			select o;
			// Keeps winTop and winLeft current so a restore through the Topmost message returns
			// the window to where it was.
			Observable.Merge<Unit>(sources).Subscribe(delegate(Unit o)
			{
				this.winTop = this.Top;
				this.winLeft = this.Left;
			});
			IEnumerable<IObservable<Unit>> sources2 = 
			from o in new IObservable<Unit>[]
			{
				this.WhenAnyValue<WindowMain, double>((WindowMain o) => o.Width).ToUnit<double>(),
				this.WhenAnyValue<WindowMain, double>((WindowMain o) => o.Height).ToUnit<double>()
			}
			select o;
			Observable.Merge<Unit>(sources2).Subscribe(delegate(Unit o)
			{
				// After load, any width or height change places the recording dialog again,
				// starting from the origin.
				if (base.IsLoaded)
				{
					this.recordingDialog?.AdjustViewLocation.Invoke(new Point(0.0, 0.0));
				}
			});
			this.WhenAnyValue<WindowMain, double>((WindowMain o) => o.HostAreaOperating.ActualHeight).Subscribe(delegate(double o)
			{
				if (base.IsLoaded)
				{
					UserControlAreaOperating.SetPointSplitLocation("");
				}
			});
		}

		private void OnWindowLoaded(RoutedEventArgs e)
		{
            DateTime timeval;
            // Without Step2Begin, timing starts now, so SecondPartStart comes out near zero.
            if (Step2Begin!=null)
            {
                timeval = (DateTime)Step2Begin;
            }
            else
            {
                timeval = DateTime.Now;
            }
            App.ActionManager.IsRecording = true;
			this.recordingDialog = new RecordingDialog();
			this.RecordingDialog.Content = this.recordingDialog;
			MenuManager.Instance.CreateMenusLeftFileRecentOpen();
			// Runs 300 ms after the flyout has stayed closed: edit selections go back to 1, the
			// cached subtitle string is cleared and no item stays in editing.
			FlyoutContainer.Instance.WhenAnyValue((FlyoutContainer container) => container.IsOpen).Throttle(TimeSpan.FromMilliseconds(300.0)).Where((bool value) => !value)
				.Subscribe(delegate(bool value)
				{
					try
					{
						ViewModelLocator.Instance.AreaOperating.EditeSelect = 1;
						ViewModelLocator.Instance.AreaOperating.SubEditeSelect = 1;
					}
					catch 
					{
					}
					MediaLib.SetCacheAss("");
					TrackItem.ToEditItem.Value = null;
				}).DisposeWith(this._disposer);
            IntPtr handle = new WindowInteropHelper(this).Handle;
			// The passport UI is set up only while no handle is stored, that is, on the first
			// window to load.
			if (CommNative.CommWindowInfo.Handle == IntPtr.Zero)
			{
                Zenvitor.CommUtilities.Native.Passport.Passport.UIInit(handle,false);
			}
			CommNative.CommWindowInfo.Handle = handle;
			ViewModelLocator.Instance.Passport.InitLimites();
			ViewModelLocator.Instance.Passport.Initialize();
			DateTime dateTime = DateTime.Now;
			// A start with a project is timed from the app start; otherwise timing starts from
			// this window's constructor.
			if (App.IsStartWithProject)
			{
				TimeSpan timeSpan = new TimeSpan(dateTime.Ticks);
				TimeSpan ts = timeSpan.Subtract(new TimeSpan(App.StartTime.Ticks));
				BehaviorHelper.Time.SetData("ProjectPartStart", ts.TotalSeconds.ToString());
			}
			else
			{
				TimeSpan timeSpan = new TimeSpan(dateTime.Ticks);
				TimeSpan ts = timeSpan.Subtract(new TimeSpan(timeval.Ticks));
				BehaviorHelper.Time.SetData("SecondPartStart", ts.TotalSeconds.ToString());
			}
			string info = "TimeTest SecondPart.";
			WindowMain.AnotarLogger.Info(info);
			// Loaded priority puts this after the load work still queued; the one-second timer
			// then delays the lighter jobs: passport visibility, the second funnel time, the
			// memory tip and the silent update check.
			base.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(delegate
			{
				WindowMain.MainLoaded.Value = true;
				Observable.Timer(TimeSpan.FromSeconds(1.0)).ObserveOnUIDispatcher().Subscribe(delegate(long l)
				{
					ViewModelLocator.Instance.Passport?.SetVisib();
					var timeSpan = new TimeSpan(DateTime.Now.Ticks);
					var ts = timeSpan.Subtract(new TimeSpan(App.StartPartTime.Ticks));
					App.StartPartTime = DateTime.Now;
					BehaviorHelper.Funnel.SetData("start_duration_part2_2", ts.TotalSeconds.ToString());
					BehaviorHelper.Funnel.SetData("LoadingOrder", App.LoadingOrder);
					// The tip appears when under 1.0 of available memory is reported; the tip text
					// gives these figures in G.
					if (App.MemoryAvailable < 1.0)
					{
						DisplayMemoryTip();
					}
                    Updater.CheckSilent();
                }
				);
			}));
			if (!App.IsNotZenvitor)
			{
				// The file check runs off the UI thread; its result arrives in App.CheckNative
				// later.
				Task.Factory.StartNew(delegate
				{
					App.CheckNative = WindowMain.SendWpsBehaviorUser();
				});
			}
		}

        private void DisplayMemoryTip()
        {
            string note = string.Format("{0}（{1}{2}G，{3}{4}G）", LanguageManager.Instance["window_note"], LanguageManager.Instance["system_memory"], App.MemorySize, LanguageManager.Instance["available_memory"], Math.Round(App.MemoryAvailable, 2));
            Observable.Timer(TimeSpan.FromMilliseconds(200.0)).ObserveOnUIDispatcher().Subscribe(async p =>
            {
                var dialog = new DialogContainer(new TextBlock
                {
                    Width = 390,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                    Text = note,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                },
                LanguageManager.Instance["popupTips"],
                "logo",
                "")
                {
                    DialogButton = DialogButton.OK,
                    Width = 550,
                    Height = 250
                };
                var result = await DialogHostHelper.Show(dialog);
                // The result is compared in upper case, so "ok" and "Ok" also count as a click.
                if (result.ToString().ToUpper() == "OK")
                {
                    BehaviorHelper.FunctionUsing.SetData("memory_tip_click", "1");
                }
            });
        }

        /// <summary>
        /// Async void: the handler returns to WPF at its first await, so e.Cancel has to be set
        /// before that await; the close is then finished by Application.Shutdown.
        /// </summary>
        private async void OnWindowClosing(CancelEventArgs e)
		{
			if (Setting.Instance.ForceExit)
			{
				e.Cancel = false;
			}
			else
			{
				try
				{
					// If any top-level "is-*.tmp" folder in the temp path holds a
					// "setup_apoweredit.lock" file, the window closes with no save prompt; errors
					// while scanning are ignored.
					if (System.Linq.Enumerable.Any<string>(System.Linq.Enumerable.ToArray<string>(
						System.Linq.Enumerable.SelectMany<string, string>(Directory.GetDirectories(Path.GetTempPath(), "is-*.tmp", SearchOption.TopDirectoryOnly), (string dir) => Directory.GetFiles(dir, "setup_apoweredit.lock", SearchOption.TopDirectoryOnly))), new Func<string, bool>(File.Exists)))
					{
						e.Cancel = false;
						return;
					}
				}
				catch
				{
				}
				e.Cancel = true;
				// The flag is read and cleared so a tray exit applies to this one close only.
				bool exitByTray = Setting.Instance.ExitByTray;
				Setting.Instance.ExitByTray = false;
				if (Setting.Instance.MinOnClosing.Value && !exitByTray)
				{
					base.Hide();
				}
				else
				{
					Application.Current.MainWindow.Activate();
					string info = "Try Save...";
					WindowMain.AnotarLogger.Info(info);
					string text = "";
					try
					{
						text = await ViewModelLocator.Instance.WindowMain.TrySave(null,null,null);
					}
					catch (Exception ex)
					{
						info = ex.ToString();
						WindowMain.AnotarLogger.Error(info);
					}
					// Every result except "Cancel", an empty string after a failed save included,
					// sets ForceExit so the close that Shutdown causes goes through, then exits.
					if (text != "Cancel")
					{
						Setting.Instance.ForceExit = true;
						ConfigFiles.IsVip = (Zenvitor.CommUtilities.Native.Passport.Passport.Instance.IsActive ? "1" : "0");
						Application.Current.Shutdown();
					}
				}
			}
		}

		private void HostAreaOperating_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// The width is stored statically before the operating area's view model refreshes its
			// visibility.
			OperatingViewModel.OperateAreaWidth = (sender as ContentControl).ActualWidth;
			if (ViewModelLocator.Instance.AreaOperating != null)
			{
				ViewModelLocator.Instance.AreaOperating.SetVisibility();
			}
		}

		public static bool SendWpsBehaviorUser()
		{
			try
			{
				// A library whose signer subject contains the expected name passes; one signed by
				// another subject records a flag and fails.
				if (!System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(AppDomain.CurrentDomain.BaseDirectory + "Zenvitor.CommUtilities.Native.dll").Subject.Contains("Zenvitor Ltd"))
				{
					BehaviorHelper.UploadBehavior(new Dictionary<object, object>
					{
						{
							"system_start_check_native_false",
							"1"
						}
					});
					return false;
				}
				return true;
			}
			catch (Exception ex)
			{
				string info = ex.Message;
				WindowMain.AnotarLogger.Error(("" + info));
				Dictionary<object, object> dictionary = new Dictionary<object, object>();
				dictionary.Add("system_start_check_native_error_message", ex.Message);
				dictionary.Add("system_start_check_native_error_false", "1");
				BehaviorHelper.UploadBehavior(dictionary);
				try
				{
					dictionary.Clear();
					dictionary.Add("system_start_check_native_md5_start", "1");
					BehaviorHelper.UploadBehavior(dictionary);
					// Start and end markers around the hash show, in the recorded behavior data,
					// whether hashing finished.
					string text = WindowMain.CalculateMD5(AppDomain.CurrentDomain.BaseDirectory + "Zenvitor.CommUtilities.Native.dll");
					dictionary.Clear();
					dictionary.Add("system_start_check_native_md5_end", "1");
					BehaviorHelper.UploadBehavior(dictionary);
					if (text == "418F9CBA966C2F04DD5A1B0CEF602732")
					{
						dictionary.Clear();
						dictionary.Add("system_start_check_native_md5_true", "1");
						BehaviorHelper.UploadBehavior(dictionary);
						return true;
					}
				}
				catch (Exception ex2)
				{
					info = ex2.Message;
					WindowMain.AnotarLogger.Error(("" + info));
				}
				// Any hash mismatch or hashing error ends as false.
				return false;
			}
		}

		public static string CalculateMD5(string filePath)
		{
			string result;
			using (MD5 mD = System.Security.Cryptography.MD5.Create())
			{
				using (FileStream fileStream = System.IO.File.OpenRead(filePath))
				{
					byte[] array = mD.ComputeHash(fileStream);
					StringBuilder stringBuilder = new StringBuilder();
					// Each byte becomes two uppercase hex digits, such as 0x0A giving "0A", so an
					// MD5 yields 32 characters that match an uppercase constant exactly.
					for (int i = 0; i < array.Length; i = checked(i + 1))
					{
						stringBuilder.Append(array[i].ToString("X2"));
					}
					result = stringBuilder.ToString();
				}
			}
			return result;
		}
	}
}
