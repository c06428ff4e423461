/*
 * Builds and keeps current the observable menu lists that the UI binds to: the tray menu, the left
 * and right parts of the main menu, the edit and source context menus, the import, record and
 * record-class buttons, and the text context menu. One lazily created instance fills most of these
 * lists in its constructor. The recent-files list, the language list and the edit menu are rebuilt
 * later, by the public CreateMenusLeftFileRecentOpen and CreateMenusEdit methods, by the
 * LanguageInfosChanged subscription and by the edit submenu's open command. Visibility comes
 * partly from App build flags read once, when an item is built, and partly from ReactiveUI
 * bindings to Passport view-model properties and to IsEnglishShow; those bindings are registered
 * with Disposer. Every builder clears and refills its list inside SuppressChangeNotifications and
 * is marked Synchronized, so no two of them run at once on the same instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Zenvitor.VideoEditor.Components.MVVMLight.Command;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Model.Track;
using Zenvitor.VideoEditor.ViewModel;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Zenvitor.VideoEditor.Infrastructure
{
    /// <summary>
    /// Singleton holder for every menu list. The first read of Instance runs the constructor, which
    /// reads ViewModelLocator, LanguageManager and App state, so those must already be usable at
    /// that point.
    /// </summary>
    internal class MenuManager : ReactiveObjectEx
    {
        /// <summary>
        /// ExecutionAndPublication lets only one thread run the constructor; concurrent callers
        /// wait and then receive that same instance, so the lists and subscriptions are created
        /// once.
        /// </summary>
        static readonly Lazy<MenuManager> LazyInstance = new Lazy<MenuManager>(() => new MenuManager(), LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// Undo, redo, copy and paste items that head the edit menu whenever a source item is the
        /// context. CreateMenusEdit also puts them into MenusSource when it has no items of its
        /// own.
        /// </summary>
        public readonly MenuItemModel[] DefaultSourceMenuItemModels;

        /// <summary>
        /// Same four entries as DefaultSourceMenuItemModels, with the same keys, commands and
        /// gestures, but as separate objects. They are used for the edit menu when nothing is
        /// selected and no source context applies.
        /// </summary>
        public readonly MenuItemModel[] DefaultMenuItemModels;

        /// <summary>
        /// Backing field for IsRecodClassVisb.
        /// </summary>
        private bool _isRecodClassVisb;

        /// <summary>
        /// Backing field for IsEnglishShow.
        /// </summary>
        private bool _isEnglishShow;

        /// <summary>
        /// Order matters here: every ReactiveList is created before any builder runs, because
        /// CreateMenusLeft and CreateMenusRight embed MenusLeftFileRecentOpen, MenusEdit and
        /// MenusRightLanguages as child lists of their items.
        /// </summary>
        private MenuManager()
        {
            // At startup only German hides the record-class entry. With a null LanguageManager or
            // Current, LongName is null, null == "German" is false, and the flag comes out true.
            IsRecodClassVisb = !(LanguageManager.Instance?.Current?.LongName == "German");
            // True only when the current language is not ChineseSimplified and none of the four
            // App flags is set. A null Current gives null != "ChineseSimplified", which is true,
            // so the flags alone decide. The Facebook item in CreateMenusRight binds its
            // visibility to this value.
            IsEnglishShow = LanguageManager.Instance?.Current?.LongName != "ChineseSimplified" && !App.IsOEM && !App.IsTabao && !App.IsNotZenvitor;
            // Built before the lists because CreateMenusEdit(null, true) below reads this array.
            DefaultSourceMenuItemModels = new[]
                                          {
                                              new MenuItemModel(false) {TextKey = "undo", Command = App.UndoCommand, InputGestureText = "Ctrl+Z"},
                                              new MenuItemModel(false) {TextKey = "redo", Command = App.RedoCommand, InputGestureText = "Ctrl+Y"},
                                              new MenuItemModel(false) {TextKey = "copy", Command = ViewModelLocator.Instance.AreaOperating.CopyCommand, InputGestureText = "Ctrl+C"},
                                              new MenuItemModel(false) {TextKey = "paste", Command = ViewModelLocator.Instance.AreaOperating.PasteCommand, InputGestureText = "Ctrl+V"},
                                          };
            DefaultMenuItemModels = new[]
                                    {
                                        new MenuItemModel(false) {TextKey = "undo", Command = App.UndoCommand, InputGestureText = "Ctrl+Z"},
                                        new MenuItemModel(false) {TextKey = "redo", Command = App.RedoCommand, InputGestureText = "Ctrl+Y"},
                                        new MenuItemModel(false) {TextKey = "copy", Command = ViewModelLocator.Instance.AreaOperating.CopyCommand, InputGestureText = "Ctrl+C"},
                                        new MenuItemModel(false) {TextKey = "paste", Command = ViewModelLocator.Instance.AreaOperating.PasteCommand, InputGestureText = "Ctrl+V"},
                                    };
            // Empty lists first; the builders that follow fill them. MenusLeftFileRecentOpen and
            // MenusRightLanguages stay empty until their own rebuild methods run.
            MenusTray = new ReactiveList<MenuItemModel>();
            MenusLeft = new ReactiveList<MenuItemModel>();
            MenusLeftFileRecentOpen = new ReactiveList<MenuItemModel>();
            MenusRight = new ReactiveList<MenuItemModel>();
            MenusRightLanguages = new ReactiveList<MenuItemModel>();
            MenusSource = new ReactiveList<MenuItemModel>();
            MenusSourceImport = new ReactiveList<MenuItemModel>();
            MenusEdit = new ReactiveList<MenuItemModel>();
            MenusRecord = new ReactiveList<MenuItemModel>();
            MenusRecodClass = new ReactiveList<MenuItemModel>();
            MenusTextRight = new ReactiveList<MenuItemModel>();
            // Builds the fixed menus. CreateMenusEdit(null, true) takes the source branch with no
            // items, so MenusSource and MenusEdit both receive DefaultSourceMenuItemModels and no
            // separator.
            CreateMenusTray();
            CreateMenusLeft();
            CreateMenusRight();
            CreateMenusEdit(null, true);
            CreateMenusSourceImport();
            CreateMenusRecord();
            CreateMenusRecordClass();
            CreateMenusTextRight();
            // Each list of language infos that is published rebuilds the language submenu through
            // CreateMenusRightLanguages. Canceller.Token is passed so the subscription is tied to
            // that token.
            LanguageManager.Instance.LanguageInfosChanged.Subscribe(CreateMenusRightLanguages, Canceller.Token);
            // The two visibility flags are recomputed on every language change.
            // RaiseAndSetIfChanged raises only when a value actually flips, so the bound Facebook
            // item updates only then.
            LanguageManager.Instance.CurrentLanguageChanged.Subscribe(lang =>
            {
                IsRecodClassVisb = !(LanguageManager.Instance?.Current?.LongName == "German" || LanguageManager.Instance?.Current?.LongName == "French" || App.IsOEM);
                // Same rule as the startup value of IsEnglishShow, re-evaluated against the new
                // current language.
                IsEnglishShow = LanguageManager.Instance?.Current?.LongName != "ChineseSimplified" && !App.IsOEM && !App.IsTabao && !App.IsNotZenvitor;
            });
        }

        /// <summary>
        /// Thread-safe accessor. Reading it the first time builds every menu.
        /// </summary>
        public static MenuManager Instance => LazyInstance.Value;

        /// <summary>
        /// Tray icon menu: show the main window, a separator, and exit.
        /// </summary>
        public ReactiveList<MenuItemModel> MenusTray { get; }

        /// <summary>
        /// Top-level left menu entries, built once by CreateMenusLeft.
        /// </summary>
        public ReactiveList<MenuItemModel> MenusLeft { get; }

        /// <summary>
        /// Children of the "recent_open" file entry. They are refilled in place by
        /// CreateMenusLeftFileRecentOpen, so the file menu never needs rebuilding.
        /// </summary>
        public ReactiveList<MenuItemModel> MenusLeftFileRecentOpen { get; }

        /// <summary>
        /// Right-hand menu strip, built once by CreateMenusRight; its items change through bindings
        /// rather than rebuilds.
        /// </summary>
        public ReactiveList<MenuItemModel> MenusRight { get; }

        /// <summary>
        /// Children of the "languages" settings entry, replaced whenever LanguageInfosChanged
        /// publishes.
        /// </summary>
        public ReactiveList<MenuItemModel> MenusRightLanguages { get; }

        /// <summary>
        /// Context items for the selected source item. Only CreateMenusEdit writes it, and only
        /// when isFromSource is true.
        /// </summary>
        public ReactiveList<MenuItemModel> MenusSource { get; }

        /// <summary>
        /// Single "import" button holding its three import choices.
        /// </summary>
        public ReactiveList<MenuItemModel> MenusSourceImport { get; }

        /// <summary>
        /// Single "record" button holding the screen, phone and camera choices.
        /// </summary>
        public ReactiveList<MenuItemModel> MenusRecord { get; }

        /// <summary>
        /// Children of the "edit" top-level entry. RefreshEditMenus refills them each time that
        /// submenu opens.
        /// </summary>
        public ReactiveList<MenuItemModel> MenusEdit { get; }

        /// <summary>
        /// Single record-class button item.
        /// </summary>
        public ReactiveList<MenuItemModel> MenusRecodClass { get; }

        /// <summary>
        /// Cut, copy and paste entries for the text context menu.
        /// </summary>
        public ReactiveList<MenuItemModel> MenusTextRight { get; }

        /// <summary>
        /// Raises a property change only when the value differs, so observers of this flag are not
        /// woken by repeated equal assignments from the language handler.
        /// </summary>
        [Reactive]
        public bool IsRecodClassVisb
        {
            get { return _isRecodClassVisb; }
            set { this.RaiseAndSetIfChanged(ref _isRecodClassVisb, value); }
        }

        /// <summary>
        /// Same notify-on-change pattern. The WhenAnyValue binding in CreateMenusRight relies on
        /// this notification to show or hide the Facebook item.
        /// </summary>
        [Reactive]
        public bool IsEnglishShow
        {
            get { return _isEnglishShow; }
            set { this.RaiseAndSetIfChanged(ref _isEnglishShow, value); }
        }


        /// <summary>
        /// Synchronized takes the instance monitor for the whole call. Because Monitor is
        /// reentrant, a builder that calls another builder on the same thread does not deadlock.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void CreateMenusTray()
        {
            // Suppression keeps bound views from reacting to the clear and to each add separately
            // while the list is emptied and refilled.
            using (MenusTray.SuppressChangeNotifications())
            {
                // Clearing first makes a repeat call replace the entries instead of appending
                // duplicates.
                MenusTray.Clear();
                MenusTray.AddRange(new MenuItemModel[]{
                                                          new MenuItemModel(false)
                                                          {
                                                              TextKey = "show_mainwindow",
                                                              Command = ViewModelLocator.Instance.WindowMain.ShowMainWindowCommand,
                                                          },
                                                          MenuItemModel.Separator,
                                                            new MenuItemModel(false)
                                                          {
                                                              TextKey = "exit_the_program",
                                                              Command = ViewModelLocator.Instance.WindowMain.ExitProgramCommand,
                                                          }
                                                      });
            }
        }

        /// <summary>
        /// Builds the import button. Its file and subtitle choices share one ImportCommand and
        /// differ only in the filter passed as CommandParameter.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void CreateMenusSourceImport()
        {
            // Suppressed for the same reason as in the other builders, so the button's children
            // are swapped in one step.
            using (MenusSourceImport.SuppressChangeNotifications())
            {
                // Clearing first keeps a repeat call from leaving two import buttons.
                MenusSourceImport.Clear();
                MenusSourceImport.AddRange(new MenuItemModel[]{
                                                          new MenuItemModel(false)
                                                          {
                                                              // The top item sets a 16-unit preserved height with
                                                              // Uniform stretch, plus three icon states; its
                                                              // children set only normal and hover icons.
                                                              PreseveHeight=16.0,
                                                              PreseveStretch=Stretch.Uniform,
                                                              IconNormal ="pack://application:,,,/Resources/Source/import-normal.svg",
                                                              IconHover = "pack://application:,,,/Resources/Source/import-hover.svg",
                                                              IconDown = "pack://application:,,,/Resources/Source/import-down.svg",
                                                              TextKey = "import",
                                                              Children =
                                                              {
                                                                  new MenuItemModel(false)
                                                                  {
                                                                      // "import_file" and "import_subtitle" both run
                                                                      // ImportCommand; FilterMedia and FilterSubtitle from
                                                                      // FileAssociation decide which file types the
                                                                      // command is given. "import_folder" has no
                                                                      // parameter.
                                                                      IconNormal ="pack://application:,,,/Resources/Source/import-files-normal.svg",
                                                                      IconHover = "pack://application:,,,/Resources/Source/import-files-hover.svg",
                                                                      TextKey = "import_file",
                                                                      Command = ViewModelLocator.Instance.AreaSource.File.ImportCommand,
                                                                      CommandParameter = FileAssociation.Instance.FilterMedia
                                                                  },
                                                                  new MenuItemModel(false)
                                                                  {
                                                                      IconNormal ="pack://application:,,,/Resources/Source/right-openFolder-normal.svg",
                                                                      IconHover = "pack://application:,,,/Resources/Source/right-openFolder-hover.svg",
                                                                      TextKey = "import_folder",
                                                                      Command = ViewModelLocator.Instance.AreaSource.File.ImportFolderCommand
                                                                  },
                                                                  new MenuItemModel(false)
                                                                  {
                                                                      IconNormal ="pack://application:,,,/Resources/Source/import-text-normal.svg",
                                                                      IconHover = "pack://application:,,,/Resources/Source/import-text-hover.svg",
                                                                      TextKey = "import_subtitle",
                                                                      Command = ViewModelLocator.Instance.AreaSource.File.ImportCommand,
                                                                      CommandParameter = FileAssociation.Instance.FilterSubtitle
                                                                  }
                                                              }
                                                          },
                                                      });
            }
        }

        /// <summary>
        /// Builds the record button. The whole button is hidden for OEM builds, which also hides
        /// the three choices beneath it.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void CreateMenusRecord()
        {
            // Suppressed and cleared first, as in the other builders.
            using (MenusRecord.SuppressChangeNotifications())
            {
                // Clearing first keeps a repeat call from adding a second record button.
                MenusRecord.Clear();
                MenusRecord.AddRange(new MenuItemModel[]{
                    new MenuItemModel(false)
                    {
                        // Visibility here is fixed when this list is built: IsVisible is computed
                        // once from App flags and not bound to anything.
                        PreseveHeight=16.0,
                        PreseveStretch=Stretch.Uniform,
                        IconNormal ="pack://application:,,,/Resources/Source/recorder-normal.svg",
                        IconHover = "pack://application:,,,/Resources/Source/recorder-hover.svg",
                        IconDown = "pack://application:,,,/Resources/Source/recorder-down.svg",
                        TextKey = "record",
                        IsVisible = !App.IsOEM,
                        Children =
                        {
                            new MenuItemModel(false)
                            {
                                // All three choices run the same RecordCommand and are
                                // distinguished by the string parameter: "RecordScreen",
                                // "RecordPhone" or "RecordCamera". The phone choice is hidden when
                                // IsTabao is set.
                                IconNormal ="pack://application:,,,/Resources/Source/record-computer.svg",
                                IconHover = "pack://application:,,,/Resources/Source/record-computer-hover.svg",
                                TextKey = "record_screen",
                                Command = ViewModelLocator.Instance.AreaSource.File.RecordCommand,
                                CommandParameter = "RecordScreen"
                            },
                            new MenuItemModel(false)
                            {
                                IconNormal ="pack://application:,,,/Resources/Source/record-phone.svg",
                                IconHover = "pack://application:,,,/Resources/Source/record-phone-hover.svg",
                                TextKey = "record_phone",
                                IsVisible = !App.IsTabao,
                                Command = ViewModelLocator.Instance.AreaSource.File.RecordCommand,
                                CommandParameter = "RecordPhone"
                            },
                            new MenuItemModel(false)
                            {
                                IconNormal ="pack://application:,,,/Resources/Source/record-webcamera.svg",
                                IconHover = "pack://application:,,,/Resources/Source/record-webcamera-hover.svg",
                                TextKey = "record_camera",
                                Command = ViewModelLocator.Instance.AreaSource.File.RecordCommand,
                                CommandParameter = "RecordCamera"
                            }
                        }

                    },
                });
            }
        }

        /// <summary>
        /// Builds the record-class button: one item with no children that runs RecordCommand with
        /// "RecordClass", the same command the record choices use.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void CreateMenusRecordClass()
        {
            // Suppressed and cleared first, as in the other builders.
            using (MenusRecodClass.SuppressChangeNotifications())
            {
                // Clearing first makes a repeat call replace the single item.
                MenusRecodClass.Clear();
                MenusRecodClass.AddRange(new MenuItemModel[]{
                    new MenuItemModel(false)
                    {
                        // Unlike the record button, this item carries the command itself, so
                        // clicking it records at once rather than opening a submenu.
                        PreseveHeight=16.0,
                        PreseveStretch=Stretch.Uniform,
                        IconNormal ="pack://application:,,,/Resources/Source/record-computer1.svg",
                        IconHover = "pack://application:,,,/Resources/Source/record-computer1-hover.svg",
                        IconDown = "pack://application:,,,/Resources/Source/record-computer1-down.svg",
                        Command = ViewModelLocator.Instance.AreaSource.File.RecordCommand,
                        TextKey = "record_class",
                        CommandParameter = "RecordClass"
                    },
                });
            }
        }

        /// <summary>
        /// Builds the main left menu: file, edit, output, help, video templates and AI tools. The
        /// edit entry is filled lazily on open through RefreshEditMenus.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void CreateMenusLeft()
        {
            // The suppression spans the construction of the helper items and their bindings, and
            // then the clear and refill.
            using (MenusLeft.SuppressChangeNotifications())
            {
                // Cached for the file menu's import submenu, which uses its File commands.
                var sourceCategory = ViewModelLocator.Instance.AreaSource;
                MenuItemModel tempQuestionnaire = new MenuItemModel(false)
                {
                    ToolTipKey = "questionnaire",
                    IsVisible = LanguageManager.Instance?.Current?.LongName == "ChineseSimplified" && !App.IsOEM,
                    TextKey ="questionnaire",
                    Command = ViewModelLocator.Instance.Passport.QuestionnaireCommand
                };
                ViewModelLocator.Instance.Passport.WhenAnyValue(model => model.ShowQuestionnaireButton)
                        .BindTo(tempQuestionnaire, model => model.IsVisible).DisposeWith(Disposer);
                // Use-guide submenu placed under help. The language-based IsVisible set here is
                // only a starting value; the binding below overwrites it.
                MenuItemModel tempUseGuide = new MenuItemModel(false)
                {
                    ToolTipKey = "use_guide",
                    IsVisible = LanguageManager.Instance?.Current?.LongName == "ChineseSimplified" && !App.IsOEM,
                    TextKey="use_guide",
                    Children =
                    {
                        new MenuItemModel(false)
                        {
                            // Each guide entry passes its own key as CommandParameter to the
                            // shared UseGuideCommand; the keys used are 1 to 4, 6 and 7.
                            TextKey ="use_guide1",
                            CommandParameter="use_guide1",
                            Command = ViewModelLocator.Instance.WindowMain.UseGuideCommand
                        },
                        new MenuItemModel(false)
                        {
                            TextKey ="use_guide2",
                            CommandParameter="use_guide2",
                            Command = ViewModelLocator.Instance.WindowMain.UseGuideCommand
                        },
                        new MenuItemModel(false)
                        {
                            TextKey ="use_guide3",
                            CommandParameter="use_guide3",
                            Command = ViewModelLocator.Instance.WindowMain.UseGuideCommand
                        },
                        new MenuItemModel(false)
                        {
                            TextKey ="use_guide4",
                            CommandParameter="use_guide4",
                            Command = ViewModelLocator.Instance.WindowMain.UseGuideCommand
                        },
                        new MenuItemModel(false)
                        {
                            TextKey ="use_guide6",
                            CommandParameter="use_guide6",
                            Command = ViewModelLocator.Instance.WindowMain.UseGuideCommand
                        },
                        new MenuItemModel(false)
                        {
                            TextKey ="use_guide7",
                            CommandParameter="use_guide7",
                            Command = ViewModelLocator.Instance.WindowMain.UseGuideCommand
                        }
                    }
                };
            
                // WhenAnyValue publishes the current value on subscribe, so the use-guide entry's
                // visibility follows Passport.ShowQuestionnaireButton right away, not the language
                // rule above.
                ViewModelLocator.Instance.Passport.WhenAnyValue(model => model.ShowQuestionnaireButton)
                        .BindTo(tempUseGuide, model => model.IsVisible).DisposeWith(Disposer);
                // The list gets file, then edit, built from MenusEdit and given a SubmenuOpened
                // RelayCommand that calls RefreshEditMenus, then output_media, which sends "tab"
                // to ExportCommand, then help, video templates and AI tools.
                MenusLeft.Clear();
                MenusLeft.AddRange(new MenuItemModel[]{
                    new MenuItemModel(false)
                    {
                        // The file menu holds new project, open, recent files, save, save as,
                        // import and exit. Its "recent_open" entry is built from
                        // MenusLeftFileRecentOpen, so refilling that list changes this submenu.
                        TextKey = "file",
                        Children =
                        {
                            new MenuItemModel(false)
                            {
                                // Each aspect-ratio entry shows the ratio as its text key and
                                // passes a matching template file name to NewProjectCommand. For
                                // example, choosing "21:9" runs the command with "21_9.ve".
                                TextKey = "new_project",
                                Children =
                                {
                                    new MenuItemModel(false)
                                    {
                                        // The ratio strings double as TextKey values, so they go
                                        // through the same key lookup as the other entries.
                                        TextKey = "16:9",
                                        Command = ViewModelLocator.Instance.WindowMain.NewProjectCommand,
                                        CommandParameter= "16_9.ve"
                                    },
                                    new MenuItemModel(false)
                                    {
                                        TextKey = "9:16",
                                        Command = ViewModelLocator.Instance.WindowMain.NewProjectCommand,
                                        CommandParameter= "9_16.ve"
                                    },
                                    new MenuItemModel(false)
                                    {
                                        TextKey = "4:3",
                                        Command = ViewModelLocator.Instance.WindowMain.NewProjectCommand,
                                        CommandParameter= "4_3.ve"
                                    },
                                    new MenuItemModel(false)
                                    {
                                        TextKey = "3:4",
                                        Command = ViewModelLocator.Instance.WindowMain.NewProjectCommand,
                                        CommandParameter= "3_4.ve"
                                    },
                                    new MenuItemModel(false)
                                    {
                                        TextKey = "1:1",
                                        Command = ViewModelLocator.Instance.WindowMain.NewProjectCommand,
                                        CommandParameter= "1_1.ve"
                                    },
                                    new MenuItemModel(false)
                                      {
                                          TextKey = "6:7",
                                          Command = ViewModelLocator.Instance.WindowMain.NewProjectCommand,
                                          CommandParameter= "6_7.ve"
                                      },
                                    new MenuItemModel(false)
                                    {
                                        TextKey = "21:9",
                                        Command = ViewModelLocator.Instance.WindowMain.NewProjectCommand,
                                        CommandParameter= "21_9.ve"
                                    }
                                }
                            },
                            new MenuItemModel(false)
                            {
                                TextKey = "open_project",
                                InputGestureText = "Ctrl+O",
                                Command = ViewModelLocator.Instance.WindowMain.OpenProjectCommand
                            },
                            new MenuItemModel(MenusLeftFileRecentOpen)
                            {
                                TextKey = "recent_open",
                            },
                            MenuItemModel.Separator,
                            new MenuItemModel(false)
                            {
                                TextKey = "save",
                                InputGestureText = "Ctrl+S",
                                Command = ViewModelLocator.Instance.WindowMain.SaveProjectCommand
                            },
                            new MenuItemModel(false)
                            {
                                TextKey = "save_as",
                                InputGestureText = "Ctrl+Shift+S",
                                Command = ViewModelLocator.Instance.WindowMain.SaveProjectAsCommand
                            },
                            MenuItemModel.Separator,
                            new MenuItemModel(false)
                            {
                                TextKey = "import",
                                Children =
                                {
                                    new MenuItemModel(false)
                                    {
                                        // This import submenu offers only media files and folders;
                                        // the subtitle import exists only on the import button
                                        // built by CreateMenusSourceImport.
                                        TextKey = "import_file",
                                        Command = sourceCategory.File.ImportCommand,
                                        CommandParameter = FileAssociation.Instance.FilterMedia
                                    },
                                    new MenuItemModel(false)
                                    {
                                        TextKey = "import_folder",
                                        Command = sourceCategory.File.ImportFolderCommand
                                    }
                                }
                            },
                            MenuItemModel.Separator,
                            new MenuItemModel(false)
                            {
                                TextKey = "exit_the_program",
                                InputGestureText = "Alt+F4",
                                Command = App.ExitCommand
                            }
                        }
                    },
                    new MenuItemModel(MenusEdit)
                     {
                        TextKey = "edit",
                        SubmenuOpened = new RelayCommand<object>(RefreshEditMenus)
                    },
                    new MenuItemModel(false)
                    {
                        TextKey = "output_media",
                        Command = ViewModelLocator.Instance.AreaOperating.ExportCommand,
                        CommandParameter = "tab"
                    },
                    new MenuItemModel(false)
                    {
                        TextKey = "help",
                        Children =
                        {
                            new MenuItemModel(false)
                            {
                                // Help entries are filtered by App flags when built: feedback is
                                // hidden for OEM, and format conversion is hidden for three other
                                // flags. tech_support opens Urls.Instance.Support for non-OEM
                                // builds except when IsTabao is set. contact_technical_support
                                // appears only for OEM builds without IsTabao. The whole help menu
                                // is hidden when IsSimpleOem is set.
                                TextKey = "feedback",
                                Command = ViewModelLocator.Instance.WindowMain.FeedbackCommand,
                                IsVisible=!App.IsOEM
                            },
                            new MenuItemModel(false)
                            {
                                TextKey = "ile_format_conversion",
                                Command = ViewModelLocator.Instance.WindowMain.FormatConversionCommand,
                                IsVisible = !App.IsEaseUS && !App.IsTabao &&!App.IsStoreType
                            },
                            tempUseGuide,
                            new MenuItemModel(false)
                            {
                                TextKey = "tech_support",
                                Command = ReactiveCommand.CreateFromObservable(() => CommonObservable.Instance.CommandOpenUrl.Execute(Urls.Instance.Support)),
                                IsVisible=!App.IsTabao
                            },
                            new MenuItemModel(false)
                            {
                                TextKey = "contact_technical_support",
                                Command = ViewModelLocator.Instance.WindowMain.TechnicalSupportCommand,
                                IsVisible=App.IsOEM && !App.IsTabao
                            },

                        },
                        IsVisible=!App.IsSimpleOem
                    },
                    new MenuItemModelWithRightDot
                    {
                        ToolTipKey = "video_templates",
                        TextKey ="video_templates",
                        Command=ViewModelLocator.Instance.Passport.VideoTemplateseCommand,
                        IsVisible=LanguageManager.Instance?.Current?.LongName != "ChineseSimplified" && !App.IsTabao && !App.IsOEM && !App.IsAceThinker
                    },
                    new MenuItemModelWithRightDot
                    {
                        TextKey = "AITools",
                        IsVisible = !App.IsOEM && !App.IsChineseRegion,
                        OnSubmenuOpened=RefreshAIToolsMenus,
                        IsDotVisible=!ConfigFiles.HasOpenedAiTools,
                        Children =
                        {
                            new MenuItemModel(false)
                            {
                                // Each AI entry opens a fixed URL through CommonObservable's
                                // CommandOpenUrl. They differ only in URL, icons and optional
                                // preserved height, which is 16 for AiChatVideo and 22 for
                                // AiChatGPT. The parent's IsDotVisible is read from
                                // ConfigFiles.HasOpenedAiTools once, at build time, and opening
                                // the submenu calls RefreshAIToolsMenus.
                                TextKey="AiChatVideo",
                                PreseveHeight=16,
                                PreseveStretch=Stretch.Uniform,
                                Command = ReactiveCommand.CreateFromObservable(() => CommonObservable.Instance.CommandOpenUrl.Execute(Urls.Instance.AIChatVideo)),
                                IconNormal = "pack://application:,,,/Resources/Setting/aichatvideo.png",
                                IconHover= "pack://application:,,,/Resources/Setting/aichatvideo_hover.png",
                                IconDown= "pack://application:,,,/Resources/Setting/aichatvideo_hover.png",

                            },
                              new MenuItemModel(false)
                            {
                                TextKey="Aisubtitles",
                                PreseveStretch=Stretch.Uniform,
                                Command = ReactiveCommand.CreateFromObservable(() => CommonObservable.Instance.CommandOpenUrl.Execute(Urls.Instance.AISubtitle)),
                                IconNormal = "pack://application:,,,/Resources/Setting/aisubtitle.png",
                                IconHover= "pack://application:,,,/Resources/Setting/aisubtitle_hover.png",
                                IconDown= "pack://application:,,,/Resources/Setting/aisubtitle_hover.png",

                            },
                                new MenuItemModel(false)
                            {
                                TextKey="AiChatGPT",
                                 PreseveHeight=22,
                                Command = ReactiveCommand.CreateFromObservable(() => CommonObservable.Instance.CommandOpenUrl.Execute(Urls.Instance.AIChat)),
                               PreseveStretch=Stretch.Uniform,
                                IconNormal = "pack://application:,,,/Resources/Setting/aichat.svg",
                                IconHover= "pack://application:,,,/Resources/Setting/aichat_hover.svg",
                                IconDown= "pack://application:,,,/Resources/Setting/aichat_hover.svg",
                            },
                             new MenuItemModel(false)
                            {
                                TextKey="AiPicManage",
                                PreseveStretch=Stretch.Uniform,
                                Command = ReactiveCommand.CreateFromObservable(() => CommonObservable.Instance.CommandOpenUrl.Execute(Urls.Instance.AIImage)),
                                IconNormal = "pack://application:,,,/Resources/Setting/aiImage.png",
                                IconHover= "pack://application:,,,/Resources/Setting/aiImage_hover.png",
                                IconDown= "pack://application:,,,/Resources/Setting/aiImage_hover.png",

                            },
                           
                            new MenuItemModel(false)
                            {
                                TextKey="AiGitmind",
                                PreseveStretch=Stretch.Uniform,
                                Command = ReactiveCommand.CreateFromObservable(() => CommonObservable.Instance.CommandOpenUrl.Execute(Urls.Instance.AIGitMind)),
                                IconNormal = "pack://application:,,,/Resources/Setting/aigitmind.png",
                                IconHover= "pack://application:,,,/Resources/Setting/aigitmind_hover.png",
                                IconDown= "pack://application:,,,/Resources/Setting/aigitmind_hover.png",

                            },
                              new MenuItemModel(false)
                            {
                                TextKey="AiChatDoc",
                                PreseveStretch=Stretch.Uniform,
                                Command = ReactiveCommand.CreateFromObservable(() => CommonObservable.Instance.CommandOpenUrl.Execute(Urls.Instance.AIChatDoc)),
                                IconNormal = "pack://application:,,,/Resources/Setting/aichatdoc.png",
                                IconHover= "pack://application:,,,/Resources/Setting/aichatdoc_hover.png",
                                IconDown= "pack://application:,,,/Resources/Setting/aichatdoc_hover.png",

                            },
                        }
                    }

                });
            }
        }

        /// <summary>
        /// Replaces the recent-files submenu with one "Empty" entry that has no command, so the
        /// submenu never opens with no children.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void CreateMenusLeftFileRecentOpenEmpty()
        {
            // Suppressed so the switch from paths to the placeholder happens in one step.
            using (MenusLeftFileRecentOpen.SuppressChangeNotifications())
            {
                // Clearing first drops any previous paths, separator and clear entry.
                MenusLeftFileRecentOpen.Clear();
                // The placeholder is a fresh item on each call.
                MenusLeftFileRecentOpen.Add(new MenuItemModel(false)
                {
                    TextKey = "Empty"
                });
            }
        }

        /// <summary>
        /// Builds the right-hand strip in this order: tutorial, Facebook, online service, VIP,
        /// account, upgrade, messages and the settings menu. Most visibility and text here is
        /// driven by Passport bindings rather than by rebuilds.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void CreateMenusRight()
        {
            // The suppression covers both the binding setup and the final refill.
            using (MenusRight.SuppressChangeNotifications())
            {

                // The message button starts hidden. Its badge count and dot are bound below to
                // Passport.NewMessageCount and Passport.ShowNewMessageDot.
                MenuItemModelWithNumber tempMessage = new MenuItemModelWithNumber(false)
                {
                    ToolTipKey = "tip_menu_message",
                    IconNormal = "pack://application:,,,/Resources/Setting/top-message-normal.svg",
                    IconHover = "pack://application:,,,/Resources/Setting/top-message-hover.svg",
                    IconDown = "pack://application:,,,/Resources/Setting/top-message-down.svg",
                    Command = ViewModelLocator.Instance.Passport.ShowMessageCommand,
                    IsVisible = false
                };
                // Because WhenAnyValue publishes immediately, the badge count matches Passport as
                // soon as the item exists, and then tracks every change.
                ViewModelLocator.Instance.Passport.WhenAnyValue(model => model.NewMessageCount)
                        .BindTo(tempMessage, model => model.MessageCount).DisposeWith(Disposer);
                // Same for the dot: the item's IsDotVisible follows Passport.ShowNewMessageDot.
                ViewModelLocator.Instance.Passport.WhenAnyValue(model => model.ShowNewMessageDot)
                        .BindTo(tempMessage, model => model.IsDotVisible).DisposeWith(Disposer);

                // Account button. Its visibility is fixed by two App flags when built, and it has
                // no binding.
                MenuItemModelWithDot tempAccount = new MenuItemModelWithDot(false)
                {
                    ToolTipKey = "tip_menu_account",
                    IconNormal = "pack://application:,,,/Resources/Setting/top-account-normal.svg",
                    IconHover = "pack://application:,,,/Resources/Setting/top-account-hover.svg",
                    IconDown = "pack://application:,,,/Resources/Setting/top-account-down.svg",
                    IsVisible = !App.IsEaseUS && !App.IsSimpleOem,
                    TextKey = "tip_menu_account",
                    Command = ViewModelLocator.Instance.Passport.ShowAccountCommand
                };

                // Upgrade button. All three icon states use the same lock image, and it opens the
                // same ShowAccountCommand as the account button; only its visibility, bound to
                // Passport.IsShowUpgrade, sets it apart.
                MenuItemModelImageText tempUpgrade = new MenuItemModelImageText
                {
                    ToolTipKey = "Upgrade",
                    IconNormal = "pack://application:,,,/Resources/Setting/lock.svg",
                    IconHover = "pack://application:,,,/Resources/Setting/lock.svg",
                    IconDown = "pack://application:,,,/Resources/Setting/lock.svg",
                    TextKey = "Upgrade",
                    TextBrush= (Brush)new BrushConverter().ConvertFromString("#FDFDFD"),
                    Command = ViewModelLocator.Instance.Passport.ShowAccountCommand
                };
                // Visibility of the upgrade button follows Passport.IsShowUpgrade from the moment
                // of subscription.
                ViewModelLocator.Instance.Passport.WhenAnyValue(model => model.IsShowUpgrade)
                        .BindTo(tempUpgrade, model => model.IsVisible).DisposeWith(Disposer);
                // The starting visibility repeats the IsEnglishShow formula; the binding that
                // follows then keeps the item in step with that property.
                MenuItemModel tempMenuFacebook = new MenuItemModel(false)
                                                          {
                                                              ToolTipKey = "Facebook",
                                                              IsVisible = LanguageManager.Instance?.Current?.LongName != "ChineseSimplified" && !App.IsOEM && !App.IsTabao && !App.IsNotZenvitor,
                                                              TextKey = "facebook",
                                                              Command = ViewModelLocator.Instance.Passport.FacebookCommunicationCommand
                                                          };
                // Binding to this instance's IsEnglishShow means the language-change handler in
                // the constructor decides this item's visibility later on.
                this.WhenAnyValue(model => model.IsEnglishShow)
                        .BindTo(tempMenuFacebook, model => model.IsVisible).DisposeWith(Disposer);
                // Tutorial entry on the strip. Its visibility is fixed by App flags when built.
                MenuItemModel tempTutorial = new MenuItemModel(false)
                {
                    TextKey = "tutorial",
                    IsVisible = !App.IsEaseUS && !App.IsTabao && !App.IsSimpleOem,
                    Command = ReactiveCommand.CreateFromObservable(() =>
                                                      {
                                                        // Records a "tutorial_click" usage value before
                                                        // opening the page. The settings-menu tutorial entry
                                                        // opens the same page without recording this value.
                                                        BehaviorHelper.FunctionUsing.SetData("tutorial_click", "1");
                                                        // Falls back to the support URL when Faq is null,
                                                        // empty or whitespace. For example, Faq of "  "
                                                        // opens Urls.Instance.Support.
                                                        return CommonObservable.Instance.CommandOpenUrl.Execute(!string.IsNullOrWhiteSpace(Urls.Instance.Faq) ? Urls.Instance.Faq : Urls.Instance.Support);
                                                    }),
                };
                // Online-service entry. The language-based IsVisible is only a starting value; the
                // binding below replaces it.
                MenuItemModel tempQuestionnaire = new MenuItemModel(false)
                {
                    ToolTipKey = "online-service",
                    IsVisible = LanguageManager.Instance?.Current?.LongName == "ChineseSimplified" && !App.IsOEM && !App.IsTabao,
                    TextKey = "online-service",
                    Command = ViewModelLocator.Instance.Passport.OnlineServiceCommand
                };
                // From subscription on, this entry is shown exactly when
                // Passport.ShowQuestionnaireButton is true.
                ViewModelLocator.Instance.Passport.WhenAnyValue(model => model.ShowQuestionnaireButton)
                        .BindTo(tempQuestionnaire, model => model.IsVisible).DisposeWith(Disposer);
                // VIP entry. Its starting visibility and "open_vip" text are replaced by the
                // bindings below, so Passport decides both whether it shows and which text key it
                // uses.
                MenuItemModelText tempGetVip = new MenuItemModelText
                {
                    ToolTipKey = "open_vip",
                    IsVisible = !App.IsVideoCruise,
                    TextKey = "open_vip",
                    TextBrush = (Brush)new BrushConverter().ConvertFromString("#EAA145"),
                    CommandParameter = "getVip",
                    Command = ViewModelLocator.Instance.Passport.OrderCommand
                };
                MenuItemModelText tempBuyVip = new MenuItemModelText
                {
                    ToolTipKey = "buy_1",
                    IsVisible = App.IsVideoCruise,
                    TextKey = "buy_1",
                    TextBrush = (Brush)new BrushConverter().ConvertFromString("#EAA145"),
                    CommandParameter = "getVip",
                    Command = ViewModelLocator.Instance.Passport.OrderCommand
                };
                MenuItemModelText tempActivate = new MenuItemModelText
                {
                    ToolTipKey = "activate",
                    IsVisible = App.IsVideoCruise,
                    TextKey = "activate",
                    TextBrush = (Brush)new BrushConverter().ConvertFromString("#EAA145"),
                    Command = ViewModelLocator.Instance.Passport.ShowActiveCommand
                };
                // Visibility of the VIP entry follows Passport.ShowOpenVipButton.
                ViewModelLocator.Instance.Passport.WhenAnyValue(model => model.ShowOpenVipButton)
                        .BindTo(tempGetVip, model => model.IsVisible).DisposeWith(Disposer);
                ViewModelLocator.Instance.Passport.WhenAnyValue(model => model.ShowOpenVipButton)
                        .BindTo(tempBuyVip, model => model.IsVisible).DisposeWith(Disposer);
                ViewModelLocator.Instance.Passport.WhenAnyValue(model => model.ShowOpenVipButton)
                        .BindTo(tempActivate, model => model.IsVisible).DisposeWith(Disposer);
                // TextKey and ToolTipKey are both bound to ShowOpenVipButtonText, so the label and
                // tooltip always show the same key.
                ViewModelLocator.Instance.Passport.WhenAnyValue(model => model.ShowOpenVipButtonText)
                        .BindTo(tempGetVip, model => model.TextKey).DisposeWith(Disposer);
                ViewModelLocator.Instance.Passport.WhenAnyValue(model => model.ShowOpenVipButtonText)
                        .BindTo(tempGetVip, model => model.ToolTipKey).DisposeWith(Disposer);
                // The order in AddRange is the display order. The settings entry comes last, and
                // its "languages" child is built from MenusRightLanguages, so rebuilding that list
                // updates this submenu.
                MenusRight.Clear();
                MenusRight.AddRange(new MenuItemModel[]{
                                                            tempTutorial,
                                                           tempMenuFacebook,
                                                           tempQuestionnaire,
                                                           tempGetVip,
                                                            tempAccount,
                                                            tempUpgrade,
                                                            tempMessage,

                                                           new MenuItemModel(false)
                                                            {
                                                                ToolTipKey = "tip_menu_settings",
                                                                IconNormal = "pack://application:,,,/Resources/Setting/top-menu-normal.svg",
                                                                IconHover = "pack://application:,,,/Resources/Setting/top-menu-hover.svg",
                                                                IconDown = "pack://application:,,,/Resources/Setting/top-menu-down.svg",
                                                                Children = {
                                                                               new MenuItemModel(false)
                                                                               {
                                                                                   // Settings children are settings, languages,
                                                                                   // tutorial video (hidden for OEM), tutorial, check
                                                                                   // update, product page and about, with separators
                                                                                   // after languages and after tutorial. The tutorial
                                                                                   // child uses the same Faq-or-Support rule as the
                                                                                   // strip button.
                                                                                   TextKey = "settings",
                                                                                   IconNormal = "pack://application:,,,/Resources/Setting/menu-set-normal.svg",
                                                                                    IconHover = "pack://application:,,,/Resources/Setting/menu-set-hover.svg",
                                                                                   Command = ViewModelLocator.Instance.WindowMain.SettingCommand
                                                                               },
                                                                               new MenuItemModel(MenusRightLanguages)
                                                                               {
                                                                                   TextKey = "languages",
                                                                               },
                                                                               MenuItemModel.Separator,
                                                                               new MenuItemModel(false)
                                                                               {
                                                                                   TextKey = "tutorial_video",
                                                                                   IsVisible = !App.IsOEM,
                                                                                   IconNormal = "pack://application:,,,/Resources/Setting/menu-videotutorial-normal.svg",
                                                                                   IconHover = "pack://application:,,,/Resources/Setting/menu-videotutorial-hover.svg",
                                                                                   Command = ReactiveCommand.CreateFromObservable(() => CommonObservable.Instance.CommandOpenUrl.Execute(Urls.Instance.VideoTutorial))
                                                                               },
                                                                               new MenuItemModel(false)
                                                                               {
                                                                                   TextKey = "tutorial",
                                                                                   IsVisible = !App.IsEaseUS && !App.IsTabao && !App.IsSimpleOem,
                                                                                   Command = ReactiveCommand.CreateFromObservable(() => CommonObservable.Instance.CommandOpenUrl.Execute(!string.IsNullOrWhiteSpace(Urls.Instance.Faq) ? Urls.Instance.Faq : Urls.Instance.Support))
                                                                               },
                                                                      MenuItemModel.Separator,
                                                                      new MenuItemModel(false)
                                                                      {
                                                                          TextKey = "check_update",
                                                                          IconNormal = "pack://application:,,,/Resources/Setting/menu-refresh-normal.svg",
                                                                          IconHover = "pack://application:,,,/Resources/Setting/menu-refresh-hover.svg",
                                                                          Command = ViewModelLocator.Instance.WindowMain.CheckUpdateCommand,
                                                                          IsVisible=!App.IsTabao && !App.IsVideoCruise && !App.IsSimpleOem
                                                                      },
                                                                      new MenuItemModel(false)
                                                                      {
                                                                          TextKey = "product_page",
                                                                          Command = ReactiveCommand.CreateFromObservable(() => CommonObservable.Instance.CommandOpenUrl.Execute(Urls.Instance.ProductPage)),
                                                                          IsVisible = !App.IsTabao && !App.IsSimpleOem
                                                                      },
                                                                               new MenuItemModel(false)
                                                                               {
                                                                                   TextKey = "about",
                                                                                   Command = ViewModelLocator.Instance.WindowMain.AboutCommand
                                                                               }
                                                                       }
                                                            }
                                                        });
            }
        }

        /// <summary>
        /// Rebuilds the language submenu from the given infos. Each entry shows DisplayName as
        /// literal text, not a key, and sends ShortName to ChangeLanguageCommand.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void CreateMenusRightLanguages(IEnumerable<LanguageInfo> infos)
        {
            // Suppressed so the old language list is swapped for the new one in one step.
            using (MenusRightLanguages.SuppressChangeNotifications())
            {
                // Clearing first keeps a repeat publication from stacking a second set of
                // languages.
                MenusRightLanguages.Clear();
                // Select is lazy; AddRange enumerates it here, so each entry and its subscription
                // are created at this point, once per info.
                MenusRightLanguages.AddRange(infos.Select(info =>
                    {
                        // IsChecked starts as Current == info, so the current language is ticked
                        // before any change is published.
                        MenuItemModel menu = new MenuItemModel(false)
                        {
                            PreseveHeight = 24,
                            Text = info.DisplayName,
                            Command = LanguageManager.Instance.ChangeLanguageCommand,
                            CommandParameter = info.ShortName,
                            IsCheckable = true,
                            IsChecked = LanguageManager.Instance.Current == info
                        };
                        // Every later language change maps to true for the matching entry and
                        // false for all others. For example, switching to the second info ticks
                        // only that entry.
                        LanguageManager.Instance.CurrentLanguageChanged.Select(s => s == info)
                            .BindTo(menu, model => model.IsChecked).DisposeWith(Disposer);
                        // The fully set-up entry becomes one child of the language submenu.
                        return menu;
                    }));
            }
        }

        /// <summary>
        /// Refills the recent-files submenu from Setting.Instance.Recent, or shows the placeholder
        /// when that list is empty.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void CreateMenusLeftFileRecentOpen()
        {
            // The settings list is read directly; nothing is copied or filtered before it is used.
            var recent = Model.Setting.Instance.Recent;
            // An empty list hands over to the placeholder builder. Because the monitor is
            // reentrant, calling that Synchronized method here is fine.
            if (recent.IsEmpty())
            {
                CreateMenusLeftFileRecentOpenEmpty();
                return;
            }
            // Suppressed so paths, separator and clear entry appear together.
            using (MenusLeftFileRecentOpen.SuppressChangeNotifications())
            {
                MenusLeftFileRecentOpen.Clear();
                // Reversed, so the last element of Recent is listed first. For example, Recent [a,
                // b, c] gives c, b, a, then the separator and the clear entry. Each entry shows
                // the raw path and passes it to OpenRecentProjectCommand.
                MenusLeftFileRecentOpen.AddRange(recent.AsEnumerable().Reverse().Select(path => new MenuItemModel(false)
                                                                                               {
                                                                                                   Text = path,
                                                                                                   Command = ViewModelLocator.Instance.WindowMain.OpenRecentProjectCommand,
                                                                                                   CommandParameter = path
                                                                                               }));
                // A separator and a "clear_recent_open_file" entry always follow the paths.
                MenusLeftFileRecentOpen.AddRange(new[]
                                                     {
                                                         MenuItemModel.Separator,
                                                         new MenuItemModel(false)
                                                         {
                                                             TextKey = "clear_recent_open_file",
                                                             Command = ReactiveCommand.CreateFromTask(async token =>
                                                                                                          {
                                                                                                              // The clear runs through SafeInvokeAsync on the
                                                                                                              // application at Normal dispatcher priority, with
                                                                                                              // the command's cancellation token passed along.
                                                                                                              await Application.Current.SafeInvokeAsync(() =>
                                                                                                                 {
                                                                                                                     // Clearing the stored list comes before the
                                                                                                                     // placeholder is shown, so the settings and the
                                                                                                                     // submenu agree afterward.
                                                                                                                     Model.Setting.Instance.Recent.Clear();
                                                                                                                     // Replaces the submenu with the "Empty" placeholder,
                                                                                                                     // as the empty branch above does.
                                                                                                                     CreateMenusLeftFileRecentOpenEmpty();
                                                                                                                 }, token, DispatcherPriority.Normal);
                                                                                                          })
                                                         }
                                                     });
            }
        }


        /// <summary>
        /// Sets the edit menu, and with isFromSource also MenusSource. The four cases are: no items
        /// and not from source gives the defaults only; no items from source gives the source
        /// defaults in both lists; items not from source gives just those items; items from source
        /// gives MenusSource = items and MenusEdit = source defaults, a separator, then the items.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void CreateMenusEdit(IEnumerable<MenuItemModel> items = null, bool isFromSource = false)
        {
            // The items are materialized once, so a lazy sequence is enumerated a single time and
            // the same objects go into both lists.
            var itemsArray = items?.ToArray();
            // Only source contexts touch MenusSource; track contexts leave it as it was.
            if(isFromSource)
                using (MenusSource.SuppressChangeNotifications())
                {
                    // Clearing first makes MenusSource hold only this call's items.
                    MenusSource.Clear();
                    // Only null falls back to the defaults; an empty non-null sequence leaves
                    // MenusSource empty.
                    MenusSource.AddRange(itemsArray ?? DefaultSourceMenuItemModels);
                }
            // Suppressed so the edit submenu is swapped in one step while it opens.
            using (MenusEdit.SuppressChangeNotifications())
            {
                // Clearing first keeps previous context items out of the new menu.
                MenusEdit.Clear();
                // Source contexts always start with undo, redo, copy and paste. Track contexts get
                // the defaults only when there are no items at all.
                if (isFromSource)
                    MenusEdit.AddRange(DefaultSourceMenuItemModels);
                else if (itemsArray == null)
                    MenusEdit.AddRange(DefaultMenuItemModels);
                // The separator appears only between the source defaults and real items. For
                // example, an empty array from source gives the four defaults followed by a
                // separator with nothing after it.
                if (isFromSource && itemsArray != null)
                    MenusEdit.Add(MenuItemModel.Separator);
                // Caller items always come last, after any defaults and separator.
                if (itemsArray != null)
                    MenusEdit.AddRange(itemsArray);
            }
        }

        /// <summary>
        /// Builds the three-entry text context menu. Its entries use AreaOperating's commands and
        /// have no gesture text.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void CreateMenusTextRight()
        {
            // Suppressed and cleared first, as in the other builders.
            using (MenusTextRight.SuppressChangeNotifications())
            {
                // Clearing first keeps a repeat call from duplicating cut, copy and paste.
                MenusTextRight.Clear();
                MenusTextRight.AddRange(new MenuItemModel[]{
                                                               new MenuItemModel(false)
                                                               {
                                                                   // Copy and paste here use the same commands as the
                                                                   // edit defaults; cut appears only in this menu.
                                                                   TextKey="cut",
                                                                     Command=ViewModelLocator.Instance.AreaOperating.CutCommand
                                                               },
                                                               new MenuItemModel(false)
                                                               {
                                                                   TextKey="copy",
                                                                     Command=ViewModelLocator.Instance.AreaOperating.CopyCommand
                                                               },
                                                               new MenuItemModel(false)
                                                               {
                                                                   TextKey="paste",
                                                                     Command=ViewModelLocator.Instance.AreaOperating.PasteCommand
                                                               }
                                                            }); 
            }
        }

        /// <summary>
        /// Runs each time the edit submenu opens and chooses its content. Selected timeline items
        /// come first, then a selected source item, and if neither is selected the defaults are
        /// used.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void RefreshEditMenus(object arg)
        {
            // Only selected track items that implement IContextMenu count; selected items without
            // it are ignored and cannot block the source check below.
            var itemProviders = TrackItem.SelectedItems.OfType<IContextMenu>().ToArray();
            if (itemProviders.Any())
            {
                // Two or more providers get the shared default context menu; exactly one provider
                // gets its own. Either way isFromSource is false, so MenusEdit holds only those
                // items, or the defaults if the provider returns null.
                CreateMenusEdit(itemProviders.Length > 1 ? TrackItem.CreateDefaultContextMenu(false) : itemProviders.FirstOrDefault()?.CreateContextMenu(), false);
                return;
            }
            // Reached only when no context-menu-capable track item is selected.
            var sourceCategory = ViewModelLocator.Instance.AreaSource;
            // Selected items from the File, Text, Filter and SourceOverLay lists are merged in
            // that order, so a selected file item wins over selected text, filter or overlay
            // items.
            var items = new[] {sourceCategory.File.Items.OfType<DescriptionBase>(), sourceCategory.Text.Items, sourceCategory.Filter.Items, sourceCategory.SourceOverLay.Items}.SelectMany(list => list).Where(item => item.IsSelected.Value).ToArray();
            if (items.Any())
            {
                // A null context menu from the item falls back to the source defaults in both
                // lists, because CreateMenusEdit treats null as no items.
                CreateMenusEdit(items.FirstOrDefault()?.CreateContextMenu(), true);
                return;
            }
            // With nothing selected anywhere, MenusEdit gets the plain defaults and MenusSource is
            // left unchanged.
            CreateMenusEdit();
        }

        /// <summary>
        /// Called when the AI tools submenu opens. It only records that it has been opened; the dot
        /// on the already built item is not changed here.
        /// </summary>
        private void RefreshAIToolsMenus()
        {
            // Persists the flag, which CreateMenusLeft reads for IsDotVisible when it builds the
            // menu.
            ConfigFiles.HasOpenedAiTools = true;
        }
    }
}
