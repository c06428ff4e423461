using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using Zenvitor.CommUtilities.Native;
using Zenvitor.CommUtilities.Native.Common;
using Zenvitor.Infrastructure.Api;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.View;
using Microsoft.Win32;
using MahApps.Metro.Controls;
using Zenvitor.VideoEditor;
using Zenvitor.VideoEditor.Components.Orc.FileAssociation.Services.Extensions;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.Services;
using Zenvitor.VideoEditor.Undo;
using Zenvitor.VideoEditor.ViewModel;
using Reactive.Bindings.Extensions;
using ReactiveUI;
using ServiceStack.Text;
using Splat;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace Zenvitor.VideoEditor
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public class App : Application, ISingleInstanceApp, IStyleConnector
	{
		public const string UniqueString = "Zenvitor.VideoEditor.70CC3333-9A5C-47BA-A373-48D16BDF4566.App.SingleInstance";
		public const string CrashedCacheProjectKey = "Zenvitor.VideoEditor.CrashedCacheProject";

		internal static readonly string AppdataDir;
		internal static readonly string LocalAppdataDir;
		internal static readonly string ProgramDataDir;
		internal static readonly string DocumentDir;
		internal static readonly string TempDir;
		internal static readonly string RenamedCacheDir;
		internal static readonly string ResourceDir;
		internal static readonly string BackGroundPictureDir;
		internal static readonly string ListeningTestDir;
		internal static readonly string ConvertFilePath;
		internal static readonly string ExtractAudioPath;
		internal static readonly string CustomStylePath;
		internal static readonly string CacheProjectPath;
		internal static readonly string TransDir;

		private LogCallback logCallback;

		private bool _contentLoaded;

		static App()
		{
			AppdataDir =
				Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
					"\\Zenvitor\\VideoEditor");

			LocalAppdataDir =
				Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
					"\\Zenvitor\\VideoEditor");

			ProgramDataDir =
				Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Zenvitor\\VideoEditor");

			DocumentDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
				@"Zenvitor\VideoEditor");

			TempDir = Path.Combine(DocumentDir, "temp");

			RenamedCacheDir = Path.Combine(TempDir, "RenamedCache");

			ResourceDir = Path.Combine(AppdataDir, "Resource");

			BackGroundPictureDir = Path.Combine(ResourceDir, "picture");

			ListeningTestDir = Path.Combine(ResourceDir, "listeningtest");

			ConvertFilePath = Path.Combine(ResourceDir, "convertfile");

			ExtractAudioPath = Path.Combine(ResourceDir, "extractaudio");

			CustomStylePath = Path.Combine(ResourceDir, "sutitlestyle");

			CacheProjectPath = Path.Combine(DocumentDir, "Project");

			TransDir = Path.Combine(DocumentDir, "temp", "trans");

			ActionManager = new ActionManagerEx(300);

			var version = typeof(App).Assembly.GetName().Version;
			VersionCode = version.Major.ToString();
			VersionShort = version.Minor.ToString();
			VersionLong = VersionCode + "." + VersionShort + "." + version.Build;
			VersionRevision = version.Revision.ToString();
			Version = "v" + VersionLong + $" ({VersionRevision})";

			SubmitLogSubject.Subscribe(tuple => SubmitLog(tuple.Item1, tuple.Item2));
		}

		#region Media Play Dll
		[DllImport("gdi32")]
		public static extern int AddFontResource(string lpFileName);
		#endregion Media Play Dll

		#region ISingleInstanceApp Members

		public bool SignalExternalCommandLineArgs(string[] args)
		{
			AnotarLogger.InfoFormat("Startup Next. args={0}",
				string.Join(" ", args.Skip(1)));

			try
			{
				ViewModelLocator.Instance.WindowMain.ShowMainWindowCommand.Execute(null);

				var files = args.Skip(1).Where(File.Exists).ToArray();
				if (files.Any())
				{
					var path = files.FirstOrDefault();
					if (File.Exists(path))
					{
						Current?.SafeInvoke(() => ViewModelLocator.Instance.WindowMain.OpenRecentProjectCommand.Execute(path));
					}
				}
			}
			catch (Exception e)
			{
				AnotarLogger.ErrorFormat("error in SignalExternalCommandLineArgs,{0}", e.Message);
			}

			return true;
		}

		#endregion

		#region public static property

		public static bool IsDrateVan => false;

		public static bool IsVideoCruise => false;

		public static bool IsSuperCut => false;

		public static bool IsEvdeNex => false;

		public static bool IsVEditor => false;

		public static bool IsSimpleOem => false;

		public static bool IsOEM => false;

		public static bool IsNotZenvitor => false;

		public static bool IsVelreDex => false;

		public static bool IsEvritra => false;

		public static bool IsEaseUS => false;

		public static bool IsAceThinker => false;

		public static bool IsLenovo => false;

		public static bool IsGalnoTra => false;

		public static bool IsAffOEM => AppType.ToLower().StartsWith("aff");

		public static bool IsTabao => false;

		public static bool IsBdb => AppType == "ads-bd-b" || AppType == "ads-bdb" || AppType == "aps-bd-b" ||
		                            AppType == "aps-bdb";

		public static bool IsSaasB => AppType == "saas-b";

		public static bool IsStoreType => AppType.Contains("chn-store");

		public static bool IsTrackExpand => true;

		public static bool IsSupport2K => MemorySize >= 3;


		public static bool IsChineseRegion { get; set; }

		public static string RegionName => IsChineseRegion ? "zh" : "en";

		public static bool IsApowerrecInvoke { get; set; }

		public static bool IsPrivevelInvoke { get; set; }

		public static string SetupGuid { get; set; }

		public static bool HasSaved { get; set; }

		public static bool DoTrackOption { get; set; }

		public static string TheExitWay { get; set; }

		#endregion
		internal static readonly ActionManagerEx ActionManager;

		public App()
		{
			Current.Events().DispatcherUnhandledException.Subscribe(OnDispatcherUnhandledException);
			TaskScheduler.UnobservedTaskException += OnTaskSchedulerOnUnobservedTaskException;
			AppDomain.CurrentDomain.UnhandledException += OnCurrentDomainOnUnhandledException;
			AppDomain.CurrentDomain.FirstChanceException += CurrentDomain_FirstChanceException;
		}

		[CLSCompliant(false)]
		public static ICommand UndoCommand { get; private set; }

		[CLSCompliant(false)]
		public static ICommand RedoCommand { get; private set; }

		[CLSCompliant(false)]
		public static ICommand ExitCommand { get; private set; }

		internal static string VersionCode { get; }
		internal static string VersionShort { get; }
		internal static string VersionLong { get; }
		internal static string VersionRevision { get; }
		internal static string Version { get; }

		internal static string Company { get; } = "Zenvitor";
		internal static string Product { get; } = "Zenvitor Video Editor";
		internal static string AppName { get; set; }


		/// <summary>
		/// Install flavour from Config.ini [Main]; must stay above AppType, which reads it. Null
		/// when the config cannot be loaded.
		/// </summary>
		internal static AppInstallInfo AppInfo { get; } = LoadAppInfo();

		internal sealed class AppInstallInfo
		{
			public string Type { get; set; }
			public string PackageType { get; set; }
			public string PurchaseType { get; set; }
		}

		private static AppInstallInfo LoadAppInfo()
		{
			try
			{
				ConfigFiles.Load();
				return new AppInstallInfo { Type = ConfigFiles.AppType, PackageType = ConfigFiles.PackageType, PurchaseType = ConfigFiles.PurchaseType };
			}
			catch (Exception e)
			{
				// AnotarLogger is declared further down, so it is not assigned yet here.
				log4net.LogManager.GetLogger(typeof(App)).Error("Load config", e);
				return null;
			}
		}

		internal static string AppType { get; } = AppInfo?.Type ?? "";

		internal static string PackageType { get; } = AppInfo?.PackageType;

		internal static string PurchaseType { get; } = AppInfo?.PurchaseType;

		internal static DateTime StartTime { get; } = DateTime.Now;

		internal static DateTime StartPartTime { get; set; } = DateTime.Now;

		internal static bool NotSafe { get; private set; }
		internal static bool IsRecCloudVersion { get; set; }

		internal static enumProductID AppID
		{
			get
			{
				var type = AppType?.ToLowerInvariant();

				switch (type)
				{
					default:
						return enumProductID.BeeCut;
				}
			}
		}

		internal static bool IsStartWithProject { get; private set; }

		internal static int MaterialNumber { get; set; }

		public static double MemorySize { get; set; }

		public static double MemoryAvailable { get; set; }

		internal static bool SupportGL { get; private set; }

		internal static bool DelayImport { get; set; }

		internal static List<Tuple<string, Action>> ImportActions { get; } = new List<Tuple<string, Action>>();

		internal static ISubject<Tuple<string, string>> SubmitLogSubject { get; } = new Subject<Tuple<string, string>>();

		protected override void OnStartup(StartupEventArgs e)
		{
			//do not add logic before the splash screen is rendered (includes resources e.g. fonts, images, ...)
			const string msg = "Startup";
			AnotarLogger.Info($"{msg}");


			SetupGuid = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0).ToString();

			Icon ic = null;
			var stream = App.GetResourceStream(
					  new Uri("pack://application:,,,/Resources/logo.ico"));
			if (stream != null)
			{
				ic = new Icon(stream.Stream, 256, 256);
			}
			var language = string.IsNullOrEmpty(ConfigFiles.Language)
				? "English"
				: ConfigFiles.Language;
			var product = GetProductInfo((int)AppID, language);
			AppName = product.Name;
			var appinfo = GetCommAppInfo(language);
			var productInfo = new Zenvitor.CommUtilities.Native.CommProductInfo()
			{
				HomeUrl = product.HomeUrl,
				ProductUrl = product.ProductUrl,
				ForumUrl = product.ForumUrl,
				FAQUrl = product.FAQUrl,
				SupportUrl = product.SupportUrl,
				StoreUrl = IsRecCloudVersion ? RecCloudService.PurchaseUrl : product.StoreUrl
			};
			var windowInfo = new Zenvitor.CommUtilities.Native.CommWindowInfo()
			{
				Icon = ic ?? Icon.ExtractAssociatedIcon(ResourceAssembly.Location)
			};
			//Natives initialize
			Zenvitor.CommUtilities.Native.CommNative.Init(appinfo, productInfo, windowInfo,null);

			Zenvitor.CommUtilities.Services.Http.HttpConfig.SetSpareDomains(Zenvitor.CommUtilities.Native.Config.Domains);


			BehaviorHelper.Funnel.SetData("StartBegin", "1");

			StartPartTime = DateTime.Now;
			var startPartTmpan = new TimeSpan(StartPartTime.Ticks)
				.Subtract(new TimeSpan(StartTime.Ticks));
			BehaviorHelper.Funnel.SetData("start_duration_part1_1",
				$"{startPartTmpan.TotalSeconds}");

			try
			{
				Directory.CreateDirectory(AppdataDir);
				Directory.CreateDirectory(LocalAppdataDir);
				Directory.CreateDirectory(ProgramDataDir);
				Directory.CreateDirectory(DocumentDir);
				Directory.CreateDirectory(TempDir);
				Directory.CreateDirectory(RenamedCacheDir);
				Directory.CreateDirectory(BackGroundPictureDir);
				Directory.CreateDirectory(ResourceDir);
				if (!File.Exists(ListeningTestDir))
				{
					Directory.CreateDirectory(ListeningTestDir);
				}

				if (!File.Exists(ConvertFilePath))
				{
					Directory.CreateDirectory(ConvertFilePath);
				}

				if (!File.Exists(ExtractAudioPath))
				{
					Directory.CreateDirectory(ExtractAudioPath);
				}

				if (!File.Exists(CacheProjectPath))
				{
					Directory.CreateDirectory(CacheProjectPath);
				}

				if (!File.Exists(CustomStylePath))
				{
					Directory.CreateDirectory(CustomStylePath);
				}
			}
			catch (Exception ex)
			{
				BehaviorHelper.Waring.SetData("create_dir_failed", ex.Message);
			}

			var processName = Path.GetFileNameWithoutExtension(
				Uri.UnescapeDataString(new UriBuilder(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).Path));

			SubmitUserBehaviorService.SubmitSystemEvent(processName);

			Task.Run(() =>
			{
				ConfigFiles.IsRunning = "True";
				ConfigFiles.Save();
				logCallback = SubmitLog;
				MediaLib.SetErrorLogCallback(logCallback);
			});

			const string msg2 = "Startup, init over.";
			AnotarLogger.Info($"{msg2}");

			try
			{
				var canUndoChanged = Observable
						.FromEventPattern(h => ActionManager.CollectionChanged += h,
							h => ActionManager.CollectionChanged -= h)
						.Select(pattern => ActionManager.CanUndo)
					.StartWith(ActionManager.CanUndo);
				UndoCommand = ReactiveCommand.Create(() =>
				{
					BehaviorHelper.UndoRedo.SetData("Undo", 1);
					ActionManager.Undo();

					if (TrackItem.EditingItem.Value != null)
					{
						if (TrackItem.EditingItem.Value is MediaExtensionItem)
						{
							MessageBus.Current.SendMessage<InitSourceParam>(null, "EditOnTrack");
                        }
                    }
					else
					{
						MessageBus.Current.SendMessage<InitSourceParam>(null, "InitSource");
					}
					CommandManager.InvalidateRequerySuggested();
					SubtitleEdit.AssCommon.SetCacheAss(TrackItem.TrackDesignerSource.Value, false);
				}, canUndoChanged);

				RedoCommand = new Components.MVVMLight.Command.RelayCommand(() =>
				{
					BehaviorHelper.UndoRedo.SetData("Redo", 1);
					ActionManager.Redo();
					if (TrackItem.EditingItem.Value != null)
					{
						if (TrackItem.EditingItem.Value is MediaExtensionItem)
						{
							MessageBus.Current.SendMessage<InitSourceParam>(null, "EditOnTrack");
						}
					}
					else
					{
						MessageBus.Current.SendMessage<InitSourceParam>(null, "InitSource");
					}
					CommandManager.InvalidateRequerySuggested();
					SubtitleEdit.AssCommon.SetCacheAss(TrackItem.TrackDesignerSource.Value, false);
				}, () => ActionManager.CanRedo);

				ExitCommand = ReactiveCommand.Create(() =>
				{
					TheExitWay = "exit_by_mune_or_alt_f4";
					Current.MainWindow?.Close();
				});
				ActionManager.CollectionChanged += (b, c) => { };
			}
			catch
			{
				// ignored
			}


			// The text library list is found by its selection (the library lists share one template, so a list is
			// loaded once for all its tabs); AfterDownload of a text template selects it again.
			EventManager.RegisterClassHandler(typeof(Controls.ListBoxEx), Selector.SelectionChangedEvent, new RoutedEventHandler(ListboxValue_Loaded));
			// The rename boxes (a popup whose child is the TextBox) take the focus when opened and close on Enter.
			EventManager.RegisterClassHandler(typeof(System.Windows.Controls.Primitives.Popup), FrameworkElement.LoadedEvent, new RoutedEventHandler((popup, args) =>
			{
				if (!((popup as System.Windows.Controls.Primitives.Popup).Child is TextBox)) return;
				(popup as System.Windows.Controls.Primitives.Popup).Opened -= Popup_OnOpened;
				(popup as System.Windows.Controls.Primitives.Popup).Opened += Popup_OnOpened;
			}));
			EventManager.RegisterClassHandler(typeof(TextBox), UIElement.KeyDownEvent, new KeyEventHandler((box, args) =>
			{
				if ((box as TextBox).Parent is System.Windows.Controls.Primitives.Popup) Textbox_OnKeyDown(box, args);
			}));

			JsConfig.EscapeUnicode = true;

			Task.Run(() =>
			{
				RefreshOpGlSupport();

				try
				{
					LogBasicInfos();
				}
				catch
				{
					// ignored
				}
			});


			PlayerService.InitializeMediaLib();
			PlayerService.Initialize();

			LoadingOrder += "PlayerService,";

			Current.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
			{
				Observable.Timer(TimeSpan.FromSeconds(2)).Subscribe(l => UpdateAssociations());

				if (DelayImport)
				{
					WindowMain.MainLoaded.Where(loaded => loaded).Take(1).Delay(TimeSpan.FromSeconds(1)).ObserveOnUIDispatcher().Subscribe(async l =>
					{
						await ReImport();
					});
				}
			}));


			var commTest = Environment.GetCommandLineArgs().Skip(1).FirstOrDefault(File.Exists);
			if (File.Exists(commTest))
			{
				IsStartWithProject = true;
				var vm = ViewModelLocator.Instance.WindowMain;
				vm.InitMessage();
				vm.DirectlyOpen(commTest);
				vm.HasCacheFile.Value = false;
				StartupUri = new Uri("pack://application:,,,/View/WindowMain.xaml", UriKind.RelativeOrAbsolute);
			}

			var fromversion =
				Environment.GetCommandLineArgs().Skip(1).FirstOrDefault(s => s?.StartsWith("/fromversion=") ?? false)
					?.Substring(13);
			if (!string.IsNullOrWhiteSpace(fromversion) && System.Version.Parse(fromversion) < new System.Version(1, 2, 7))
			{
				DelayImport = true;
				const string log = "DelayImport";
				AnotarLogger.Info($"{log}");
			}

			var fromap = Environment.GetCommandLineArgs().Skip(1).FirstOrDefault(s => s?.StartsWith("fromapowerrec") ?? false);
			if (!string.IsNullOrWhiteSpace(fromap))
			{
				IsApowerrecInvoke = true;
			}

			Task.Factory.StartNew(() => GetPhisicalMemory());

			var now = DateTime.Now;
			startPartTmpan = new TimeSpan(now.Ticks)
				.Subtract(new TimeSpan(StartPartTime.Ticks));
			StartPartTime = now;
			BehaviorHelper.Funnel.SetData("start_duration_part1_2",
				$"{startPartTmpan.TotalSeconds}");

			base.OnStartup(e);
		}

		public static CommAppInfo GetCommAppInfo(string language)
		{
			var appinfo = new CommAppInfo()
			{
				AppID = Convert.ToInt16(AppID),
				Name = ProductService.GetCommProductIdentify((int)AppID),
				LocalizedName = GetProductInfo((int)AppID, ConfigFiles.Language).Name,
				AppType = AppType,
				AppVersion = Version.Split('(')[0].Trim(),
				Language = language,
			};

            if (PurchaseType != "3" || PackageType == "3")
            {
                if (!IsVideoCruise && !IsRecCloudVersion && !IsEvritra && !IsVelreDex && !IsDrateVan)
                {
                    appinfo.ExtendType = enumExtendType.TextAudioConvert;
                }
            }

            return appinfo;
		}

		private static void instalFonts()
		{
			Task.Run(() =>
			{
				try
				{
					var fontFolder = Path.Combine(ProgramDataDir, "Data\\Fonts");
					var fontFolder2 = Path.Combine(ProgramDataDir, "Data\\Fonts2");
					var extensions = new List<string> { ".TTF", ".OTF" };

					if (!Directory.Exists(fontFolder2))
					{
						Directory.CreateDirectory(fontFolder2);
					}

					Directory.GetFileSystemEntries(fontFolder).ForEach(file =>
					{
						try
						{
							if (extensions.Contains(Path.GetExtension(file).ToUpper()))
							{
								File.Copy(file, Path.Combine(fontFolder2, Path.GetFileName(file)));
							}
						}
						catch (Exception)
						{
							// ignored
						}
					});
					Directory.GetFileSystemEntries(fontFolder2).ForEach(file =>
					{
						AddFontResource(file);
					});
				}
				catch (Exception)
				{
					// ignored
				}
			});
		}

		private static void InitialPart()
		{
			Task.Run(() =>
			{
				var d = Urls.Instance.HomePage;
			});
		}

		protected override void OnExit(ExitEventArgs e)
		{
			base.OnExit(e);

			SourceFile.ClearConvertProcess();
			KuaiShouUploadeService.Instance.Dispose();

			ConfigFiles.IsRunning = "False";
			ConfigFiles.Save();
			ViewModelLocator.Instance.WindowMain.ResaveAutoSave();
			PlayerService.Shutdown();

			ImageProcessDeinitialize();

			BehaviorHelper.Funnel.SetData("Exit", TheExitWay);
			ViewModelLocator.Cleanup();

			Thread.Sleep(2000);

			if (CommNative.CommAppInfo != null && CommNative.CommAppInfo.AppID != 0)
			{
				CommNative.Dispose();
			}

			GC.WaitForPendingFinalizers();

			const string log = "Exit";
			AnotarLogger.Info($"{log}");
		}


		public static double TotalMemory { get; set; }

		private static void GetPhisicalMemory()
		{
			try
			{
				var p = new ManagementObjectSearcher(); // 用于查询一些如系统信息的管理对象
				p.Query = new SelectQuery("Win32_PhysicalMemory", "", new string[] { "Capacity" });
				var resultOfManagementObject = p.Get().GetEnumerator(); //注：Windows Management Instrumentation (WMI)

				long physicalMemroy = 0;
				while (resultOfManagementObject.MoveNext())
				{
					var item = resultOfManagementObject.Current; // 采集对象
					if (null != item.Properties["Capacity"].Value)
					{
						try
						{
							physicalMemroy += long.Parse(item.Properties["Capacity"].Value.ToString());
						}
						catch
						{
							MemorySize = 0;
							AnotarLogger.InfoFormat("MemorySize={0},MaterialNumber={1}", "查询失败", MaterialNumber.ToString());
							return;
						}
						//total memory
					}
				}

				var mb = 1024f;
				var result = (double)physicalMemroy;
				var startCountTime = 0;
				while (result >= mb)
				{
					result = result / mb;
					startCountTime++;
				}

				MemorySize = Math.Round(result);

				MaterialNumber = MemorySize > 4 ? 200 : 100;



				if (MemorySize > 8)
				{
					TrackBasedObject.PreviewWidth = 1280;
					TrackBasedObject.PreviewHeight = 720;
				}
				else if (MemorySize > 4)
				{
					TrackBasedObject.PreviewWidth = 852;
					TrackBasedObject.PreviewHeight = 480;
				}
				else
				{
					TrackBasedObject.PreviewWidth = 640;
					TrackBasedObject.PreviewHeight = 360;
				}


				AnotarLogger.InfoFormat("MemorySize={0},MaterialNumber={1}", MemorySize.ToString(),
					MaterialNumber.ToString());
				BehaviorHelper.Funnel.SetData("memory_size", MemorySize.ToString());
			}
			catch (Exception e)
			{
				MemorySize = 0;
				AnotarLogger.InfoFormat("MemorySize={0},MaterialNumber={1}", e.ToString(), MaterialNumber.ToString());
			}
		}

		private static void LogBasicInfos()
		{
			var list = new ArrayList();
			try
			{
				using (var col = new ManagementClass("Win32_Processor").GetInstances())
				{
					list.AddRange(col.OfType<ManagementBaseObject>().Select(mo =>
						new
						{
							Processor = new
							{
								Name = mo["Name"],
								Role = mo["Role"],
								DeviceID = mo["DeviceID"],
								Caption = mo["Caption"],
								v = $"{mo["NumberOfLogicalProcessors"]} @ {mo["NumberOfEnabledCore"]}({mo["NumberOfCores"]})"
							}
						}).ToArray());
					col.OfType<ManagementBaseObject>().Select(mo => mo["Name"]?.ToString()).ToList().ForEach(o => BehaviorHelper.FunctionUsing.SetData("cpu_info", o) );
				}
			}
			catch
			{
				// ignored
			}

			try
			{
				var performanceInfo = new NativeMethods.PerformanceInformation();
				NativeMethods.GetPerformanceInfo(out performanceInfo, Marshal.SizeOf(performanceInfo));
				MemoryAvailable = Math.Round((performanceInfo.PhysicalAvailable.ToInt64() * performanceInfo.PageSize.ToInt64()) * 1.0 / 1024 / 1024 / 1024, 4);
				list.Add(
					new
					{
						MemoryStatus = new
						{
							Physical_Available =
								$"{(performanceInfo.PhysicalAvailable.ToInt64() * performanceInfo.PageSize.ToInt64()).ToFileSizeFormat()}",
							Physical_Total = $"{(performanceInfo.PhysicalTotal.ToInt64() * performanceInfo.PageSize.ToInt64()).ToFileSizeFormat()}",
							Page_Size = $"{performanceInfo.PageSize.ToInt64().ToFileSizeFormat()}",
							Paging_File_Commit_Limit = $"{(performanceInfo.CommitTotal.ToInt64() * performanceInfo.PageSize.ToInt64()).ToFileSizeFormat()}",
							Paging_File_Kernel_Limit = $"{(performanceInfo.KernelTotal.ToInt64() * performanceInfo.PageSize.ToInt64()).ToFileSizeFormat()}",
							File_Cache = $"{(performanceInfo.SystemCache.ToInt64() * performanceInfo.PageSize.ToInt64()).ToFileSizeFormat()}"
						}
					});
			}
			catch
			{
				// ignored
			}

			try
			{
				list.Add(
						new
						{
							Drives =
							DriveInfo.GetDrives()
									.OrderBy(info => info.Name)
									.Select(info =>
											info.Name + "=" +
											(!info.IsReady
													? "Is NOT Ready"
													: $"{info.VolumeLabel}({info.DriveType}, {info.DriveFormat}): {info.AvailableFreeSpace.ToFileSizeFormat()}({info.TotalFreeSpace.ToFileSizeFormat()})/{info.TotalSize.ToFileSizeFormat()}"))
									.ToArray()
						});
			}
			catch
			{
				// ignored
			}

			try
			{
				using (var col = new ManagementClass("Win32_OperatingSystem").GetInstances())
				{
					list.AddRange(col.OfType<ManagementBaseObject>().Select(mo =>
						new
						{
							System = new
							{
								Platform = mo["Name"] ?? Environment.OSVersion,
								Version = mo["Version"] ?? Environment.OSVersion.Version,
								Architecture = mo["OSArchitecture"] ?? IntPtr.Size * 8,
								CodeSet = mo["CodeSet"] ?? Thread.CurrentThread.CurrentCulture,
							}
						}).ToArray());
				}
			}
			catch
			{
				// ignored
			}

			try
			{
				list.Add(new
				{
					Runtime = new
					{
						Assembly = ResourceAssembly.ToString(),
						Version = Environment.Version.ToString(),
						Bit = Environment.Is64BitProcess ? 64 : 32
					}
				});
			}
			catch
			{
				// ignored
			}

			try
			{
				var sb = new StringBuilder(20000);
				ImageProcessGetOpenGLLogs(sb, sb.Capacity);
				var temp = sb.ToString().Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
				if (temp.Length > 0 && ConfigFiles.ShouldShowGuide == "True")
				{
					string tempMaxSuppurt = "";
					temp.ForEach(gl =>
					{
						if (gl.Contains("OpenGL renderer:"))
						{
							BehaviorHelper.OpenGL.SetData("OpenGLRenderer", gl.Replace("OpenGL renderer:", ""));
						}
						if (gl.Contains("OpenGL support:"))
						{
							if (gl.Contains("true"))
							{
								tempMaxSuppurt = gl.Replace("OpenGL support:", "");
							}
							else
							{
								if (tempMaxSuppurt != "end")
								{
									BehaviorHelper.OpenGL.SetData("OpenglSupport", tempMaxSuppurt);
									tempMaxSuppurt = "end";
								}
								
							}
						}
					});
				}
				list.Add(new { OpenGL = temp });
			}
			catch
			{
				// ignored
			}

			try
			{
				var p = "Basic information:" + Environment.NewLine + list.Dump();
				AnotarLogger.Info($"{p}");
			}
			catch
			{
				// ignored
			}
		}

		private static void UpdateAssociations()
		{
			var applicationInfo = new Components.Orc.FileAssociation.Models.ApplicationInfo(
				Company, "Zenvitor.VideoEditor.Pro", Product, ResourceAssembly.Location,
				Path.Combine(ResourceDir, "Data", "project.ico"), false)
			{
				OriginFormatsArray = Helper.FileAssociation.ProjectFormatsArray
			};

			applicationInfo.SupportedExtensions.AddRange(Helper.FileAssociation.Instance.FormatsProject.Select(Path.GetExtension));


			try
			{
				Locator.Current.GetService<Components.Orc.FileAssociation.Services.Interfaces.IApplicationRegistrationService>()
					.UpdateRegistration(applicationInfo);
				const string msg = "Update registration.";
				AnotarLogger.Info($"{msg}");
			}
			catch
			{
				// ignored
			}

			try
			{
				var associationService = Locator.Current.GetService<Components.Orc.FileAssociation.Services.Interfaces.IFileAssociationService>();
				associationService.AssociateFilesWithApplication(applicationInfo.Name);
				applicationInfo.SupportedExtensions.ForEach(extension =>
				{
					associationService.AssociateFilesWithApplication(applicationInfo.Name, extension);
					associationService.AssociateFilesWithApplication(applicationInfo.Name + extension, extension);
				});
				const string msg = "Update association.";
				AnotarLogger.Info($"{msg}");
			}
			catch
			{
				// ignored
			}

			NativeMethods.SHChangeNotify(NativeMethods.SHChangeNotifyEvent.SHCNE_ASSOCCHANGED,
				NativeMethods.SHChangeNotifyFlags.SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
		}

		private static async Task ReImport()
		{
			if (DelayImport)
			{
				DelayImport = false;
				var importActionsRef = ImportActions.ToArray();
				if (importActionsRef.Any())
				{
					var p = $"ReImport: {importActionsRef.Length}";
					AnotarLogger.Info($"{p}");
					var tokenSource = new CancellationTokenSource();
					var fileImport = new FileImport()
					{
						Total = importActionsRef.Length * 100,
					};
					await DialogHostHelper.Show(new DialogContainer(fileImport, Localization.Helper.LanguageManager.Instance["importing"], "Pop/pop-import"
					)
					{ DialogButton = DialogButton.Cancel }, async (sender, args) =>
					{
						await Task.Run(() =>
						{
							foreach (var tuple in importActionsRef)
							{
								if (tokenSource.IsCancellationRequested) return;
								fileImport.FileName = tuple?.Item1;
								tuple?.Item2?.Invoke();
								fileImport.Progress += 100;
								Thread.Sleep(10);
							}
						}, tokenSource.Token);
						if (!args.Session.IsEnded)
						{
							args.Session.Close(false);
						}

					}, (sender, args) =>
					{
						tokenSource.Cancel();

					});
				}
			}
		}

		#region logging

		/// <summary> log4net instance </summary>
		private static log4net.ILog AnotarLogger = log4net.LogManager.GetLogger(typeof(App).Namespace);

		private void OnDispatcherUnhandledException(DispatcherUnhandledExceptionEventArgs args)
		{
			const string msg = "DispatcherUnhandledException";
			AnotarLogger.Error($"{msg}", args.Exception);
			SubmitLogSubject.OnNext(Tuple.Create(args.Exception?.ToString(), "DispatcherUnhandledException"));
			args.Handled = true;
		}

		private void OnTaskSchedulerOnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs args)
		{
			const string msg = "UnobservedTaskException";
			AnotarLogger.Error($"{msg}", args.Exception);
			SubmitLogSubject.OnNext(Tuple.Create(args.Exception?.ToString(), "UnobservedTaskException"));
			args.Exception?.Handle(exception => true);
			args.SetObserved();
		}

		private void OnCurrentDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs args)
		{
			if (args.IsTerminating)
			{
				const string msg = "AppDomain.UnhandledException";
				AnotarLogger.Fatal($"{msg}", args.ExceptionObject as Exception);
			}
			else
			{
				const string msg = "AppDomain.UnhandledException";
				AnotarLogger.Error($"{msg}", args.ExceptionObject as Exception);
			}

			SubmitLogSubject.OnNext(Tuple.Create(args.ExceptionObject?.ToString(), "AppDomain.UnhandledException"));
			if (args.IsTerminating)
			{
				Current.Shutdown();
			}
		}

		private void CurrentDomain_FirstChanceException(object sender, System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs e)
		{

		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public static void SubmitLog(string msg, string code = null)
		{
			try
			{
				SubmitUserBehaviorService.SubmitLog(new Zenvitor.CommUtilities.Report.LogInfo()
				{
					message = msg ?? string.Empty,
					code = code ?? string.Empty,
					exe = AppID.ToString("G"),
					exe_version = VersionRevision,
				});
			}
			catch (Exception exception)
			{
				const string msg1 = "SubmitLog";
				AnotarLogger.Warn($"{msg1}", exception);
			}
		}

		#endregion

		#region OpenGL

		[DllImport("MediaLib.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern int ImageProcessInitialize();//为了和底层符合故意写成大写

		[DllImport("MediaLib.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void ImageProcessDeinitialize();

		[DllImport("MediaLib.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void ImageProcessGetOpenGLLogs(StringBuilder str, int len);

		private static void SubmitLog(string msg, int code)
		{
			SubmitLog(msg, code.ToString());

			if (code == 0x0FFF0001)
			{
				var gcw = new Model.Popup.GraphicsCardWraning();
				Current?.SafeInvoke(() =>
				{
					var window = new PopWindow(gcw, Localization.Helper.LanguageManager.Instance["error"], "logo", null, GcwErrorPopClosed)
					{
						WindowStartupLocation = WindowStartupLocation.CenterScreen
					};
					window.ShowDialog();

					if (IsSimpleOem)
					{
						return;
					}
					if (window.DialogResult.Value)
					{
						Process.Start(Urls.Instance.GraphicsCardFAQ);
					}
				});
			}
		}

		/// <summary>
		/// 刷新，确认OpenGL能否正确初始化！防止底层代码在初始化时关闭程序！
		/// </summary>
		/// <returns>如果能正确的刷新，则认为OK，否则程序在这个方法内扑街！</returns>
		public static bool RefreshOpGlSupport()
		{
			if (SupportGL) return true;

			int val = ImageProcessInitialize();
			var msg = $"OpenGLInitialize Value: {val}";
			AnotarLogger.Info($"{msg}");

			SupportGL = val == 1;

			if (SupportGL && File.Exists(Path.Combine(AppdataDir, "noopengl")))
			{
				SupportGL = false;
			}

			if (SupportGL)
			{
				NativeMethods.PerformanceInformation performanceInfo = new NativeMethods.PerformanceInformation();
				NativeMethods.GetPerformanceInfo(out performanceInfo, Marshal.SizeOf(performanceInfo));
				TotalMemory = (performanceInfo.PhysicalTotal.ToInt64() * performanceInfo.PageSize.ToInt64() * 1.0) / (1024 * 1024 * 1024);
				if (TotalMemory < 3)
				{
					SupportGL = false;
				}

				

				msg = "SupportGL: " + SupportGL;
				AnotarLogger.Info($"{msg}");
			}


			return SupportGL;
		}
		#endregion OpenGL

		#region Zenvitor

		public static void NotSafeFunc()
		{
			if (CheckIfPirate())
			{
				NotSafe = true;
				var wrt = new Model.Popup.WraningTemplete
				{
					WraingText = Localization.Helper.LanguageManager.Instance["not_safe"],
				};

				Current?.SafeInvoke(() =>
				{
					var window = new PopWindow(wrt, Localization.Helper.LanguageManager.Instance["error"], "logo")
					{
						WindowStartupLocation = WindowStartupLocation.CenterScreen
					};
					window.ShowDialog();

					if (window.DialogResult.Value)
					{
						BehaviorHelper.Waring.SetData("PirateClick", "OK");
					}
					else
					{
						BehaviorHelper.Waring.SetData("PirateClick", "Close");
					}

					Task.Factory.StartNew(() =>
					{
						return Helper.CommonObservable.Instance.CommandOpenUrl.Execute($"{Urls.Instance.ProductPage}?Official");
					});

				});
			}
		}

		private static void SubmitLogFile()
		{
			var userlog = Path.Combine(AppdataDir, @"log");

			try
			{
				if (Directory.Exists(userlog) && Directory.EnumerateFiles(userlog, "*.dmp", SearchOption.AllDirectories).Count() > 0)
				{
					Directory.EnumerateFiles(userlog, "*", SearchOption.AllDirectories).ForEach(s =>
					{
						CommUtilities.Native.Feedback.AddLogFile(s);
					});


					CommUtilities.Native.Feedback.Description = "User info -- ";
					ManagementObjectSearcher disk = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMedia");
					string sn = null;
					foreach (ManagementObject mo in disk.Get())
					{
						sn = mo["SerialNumber"].ToString().Trim();
						break;
					}
					CommUtilities.Native.Feedback.Description += " Disk:" + sn;
					CommUtilities.Native.Feedback.Description += " Email:" + CommUtilities.Native.Passport.Passport.Instance.Email;
					CommUtilities.Native.Feedback.Description += ". This message is auto update error,don't reply!";
					CommUtilities.Native.Feedback.ContactEmail = "automatic";
					CommUtilities.Native.Feedback.FeedbackType = CommUtilities.enumFeedbackType.Automatic;

					CommUtilities.Native.Feedback.SubmitFeedback(false);
					var msg = $"Auto send log!";
					AnotarLogger.Info($"{msg}");
				}
			}
			catch (Exception ex)
			{
				var msg = $"Auto send log failed! " + ex.ToString();
				AnotarLogger.Error($"{msg}");
				return;
			}
		}

		private static void CheckLogFileSize()
		{
			var userlogPath = Path.Combine(AppdataDir, @"log");
			if (Directory.Exists(userlogPath))
			{
				var path = new DirectoryInfo(userlogPath);
				foreach (var file in path.GetFiles())
				{
					if (file.Length > 1024 * 1024 * 10)
					{
						try
						{
							File.Delete(file.FullName);
						}
						catch (Exception)
						{
							// ignored
						}
					}
				}
			}
		}

		#endregion

		#region              3 pirate

		private static void GcwErrorPopClosed(object sender, EventArgs e)
		{
		}

		private static bool CheckIfPirate()
		{
			return File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Zenvitor.CommUtilities.dll"));
		}

		#endregion

		#region Popup message box

		private CustomPopupPlacement[] GetPopupPlacement(Size popupSize, Size targetSize, Point offset)
		{
			var pt = SystemParameters.WorkArea.BottomRight;
			pt.Y -= popupSize.Height;
			return new[] { new CustomPopupPlacement(pt, PopupPrimaryAxis.Horizontal) };
		}

		private void Popup_OnOpened(object sender, EventArgs e)
		{
			var child = (sender as System.Windows.Controls.Primitives.Popup).Child as TextBox;
			child.Focus();
			child.SelectionStart = 0;
			if (child.Text.Contains("."))
			{
				child.SelectionLength = child.Text.LastIndexOf(".");
			}
			else
			{
				child.SelectionLength = child.Text.Length;
			}
		}

		private void Textbox_OnKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				var p = (sender as TextBox).TryFindParent<System.Windows.Controls.Primitives.Popup>();
				p.IsOpen = false;
			}
		}

		private void Popup_OnClosed(object sender, EventArgs e)
		{
		}

		private void Listbox_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			var listbox = sender as ListBox;
			(listbox.DataContext as SourceFile).IsLocalSelectVideoSingle =
				(listbox.DataContext as SourceFile).Items.Where(o => o.IsSelected.Value && o.MediaType == MediaType.Video).Count() == 1;
			SourceFile.RenameElement.Value = (FrameworkElement)listbox.ItemContainerGenerator.ContainerFromItem(listbox.SelectedItem);
		}

		private void TextSourceListBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var listbox = sender as ListBox;
			SourceText.RenameElement.Value =
				(FrameworkElement)listbox.ItemContainerGenerator.ContainerFromItem(listbox.SelectedItem);
		}

		#endregion Popup message box

		private void UIElement_OnMouseUp(object sender, MouseButtonEventArgs e)
		{
			(sender as FrameworkElement).Focus();
			if (ViewModelLocator.Instance.AreaSource.File.Items.Where(o => o.IsSelected.Value).Count() == 0)
			{
				(sender as ListBox).SelectedItems.Clear();
			}
		}

		private static void GetClouldJson()
		{
			Task.Run(() =>
			{
				MusicClouldJson = CommonMaterial.GetMaterialJasonByType1("cloud.effectType.audio");
			});

			Task.Run(() =>
			{
				FilterClouldJson = CommonMaterial.GetMaterialJasonByType1("cloud.effectType.filter");
			});

			Task.Run(() =>
			{
				TextClouldJson = CommonMaterial.GetMaterialJasonByType1("cloud.effectType.text");
			});

			Task.Run(() =>
			{
				OverLayClouldJson = CommonMaterial.GetMaterialJasonByType1("cloud.effectType.superposition");
			});

			Task.Run(() =>
			{
				TransClouldJson = CommonMaterial.GetMaterialJasonByType1("cloud.effectType.transition");
			});

			Task.Run(() =>
			{
				DlcClouldJson = CommonMaterial.GetMaterialJasonByType1("cloud.effectType.animation");
			});

			Task.Run(() =>
			{
				ImageClouldJson = CommonMaterial.GetMaterialJasonByType1("cloud.effectType.image");
			});

		}

		internal static Controls.ListBoxEx TextListBox { get; set; }

		internal static Controls.Common.TimeSpanEx DurationTimeTimeSpan { get; set; }

		internal static string MusicClouldJson { get; set; }

		internal static string DlcClouldJson { get; set; }

		internal static string TextClouldJson { get; set; }

		internal static string OverLayClouldJson { get; set; }

		internal static string FilterClouldJson { get; set; }

		internal static string TransClouldJson { get; set; }

		internal static string ImageClouldJson { get; set; }

		internal static string LoadingOrder { get; set; } = "";

		public static bool CheckNative { get; set; } = true;

		private void ListboxValue_Loaded(object sender, RoutedEventArgs e)
		{
			if ((sender as Controls.ListBoxEx).DataContext is SourceText)
			{
				TextListBox = sender as Controls.ListBoxEx;
			}
		}

		public static string GetRegionCode()
		{
			var key = Registry.CurrentUser.OpenSubKey(@"Control Panel\International\Geo");
			var geoID = key.GetValue("Nation").ToString();
			var cultures = CultureInfo.GetCultures(CultureTypes.SpecificCultures);
			var ri =
				cultures.Select(x => new RegionInfo(x.ToString())).FirstOrDefault(r => r.GeoId == Int32.Parse(geoID));
			return ri.TwoLetterISORegionName;
		}

		public static bool? GetChineseRegion(string regionCode = "")
		{
			return Zenvitor.CommUtilities.Native.Config.IsChineseRegion;
		}


		public static Product GetProductInfo(int appid, string language)
		{
			return IsEvritra
				? ProductService.GetProductInfo(appid, language, AppType, "", false)
				: ProductService.GetProductInfo(appid, language, AppType, "", true);
		}

		public static void SetDllCallDir()
		{
			AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
			{
				var name = new AssemblyName(args.Name).Name;
				if (name.EndsWith(".resources"))
				{
					return null;
				}

				var arch = (Environment.Is64BitProcess) ? "x64" : "x86";
				var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, arch, name + ".dll");
				if (File.Exists(file))
				{
					return System.Reflection.Assembly.LoadFrom(file);
				}

				file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ".dll");
				if (File.Exists(file))
				{
					return System.Reflection.Assembly.LoadFrom(file);
				}

				return null;
			};
		}

		#region Start up component

		[DebuggerNonUserCode]
		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		public void InitializeComponent()
		{
			if (_contentLoaded)
			{
				return;
			}
			_contentLoaded = true;
			this.StartupUri = new Uri("pack://application:,,,/View/Startup.xaml", UriKind.Absolute);
			System.Uri resourceLocater = new System.Uri("/Zenvitor Video Editor;component/app.xaml", System.UriKind.Relative);
			System.Windows.Application.LoadComponent(this, resourceLocater);
		}

		[DebuggerNonUserCode]
		[GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		void IStyleConnector.Connect(int connectionId, object target)
		{
			switch (connectionId)
			{
				case 1:
					((System.Windows.Controls.Primitives.Popup)(target)).Closed += new System.EventHandler(this.Popup_OnClosed);
					((System.Windows.Controls.Primitives.Popup)(target)).Opened += new System.EventHandler(this.Popup_OnOpened);
					return;
				case 2:
					((System.Windows.Controls.TextBox)(target)).KeyDown += new System.Windows.Input.KeyEventHandler(this.Textbox_OnKeyDown);
					return;
				case 3:
					((System.Windows.Controls.Primitives.Popup)(target)).Closed += new System.EventHandler(this.Popup_OnClosed);
					((System.Windows.Controls.Primitives.Popup)(target)).Opened += new System.EventHandler(this.Popup_OnOpened);
					return;
				case 4:
					((System.Windows.Controls.TextBox)(target)).KeyDown += new System.Windows.Input.KeyEventHandler(this.Textbox_OnKeyDown);
					return;
				case 5:
					((System.Windows.Controls.Primitives.Popup)(target)).Closed += new System.EventHandler(this.Popup_OnClosed);
					((System.Windows.Controls.Primitives.Popup)(target)).Opened += new System.EventHandler(this.Popup_OnOpened);
					return;
				case 6:
					((System.Windows.Controls.TextBox)(target)).KeyDown += new System.Windows.Input.KeyEventHandler(this.Textbox_OnKeyDown);
					return;
				case 7:
					((System.Windows.Controls.Primitives.Popup)(target)).Closed += new System.EventHandler(this.Popup_OnClosed);
					((System.Windows.Controls.Primitives.Popup)(target)).Opened += new System.EventHandler(this.Popup_OnOpened);
					return;
				case 8:
					((System.Windows.Controls.TextBox)(target)).KeyDown += new System.Windows.Input.KeyEventHandler(this.Textbox_OnKeyDown);
					return;
			}
		}

		/// <summary>
		/// Application Entry Point.
		/// </summary>
		[System.Diagnostics.DebuggerNonUserCode]
		[System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
		[System.STAThreadAttribute()]
		public static void Main()
		{
			App app = new App();
			app.InitializeComponent();
			app.Run();
		}

		#endregion
	}
}
