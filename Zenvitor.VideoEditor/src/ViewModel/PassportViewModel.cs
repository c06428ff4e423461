/*
 * Keeps the login and activation state from the native Passport singleton in step with bindable
 * properties that the UI reads, and exposes commands that open account, activation, order and
 * limit dialogs or web pages. Initialize must run once before the class is used. It creates
 * UserChanged, attaches handlers to Passport events and language changes, and turns the
 * RecCloudService account refresh on or off. Those handlers raise PropertyChanged for getters that
 * read the singleton directly. The command bodies and the helpers PassportActivatedStatusChanged
 * and SetVisib recompute the same visibility flags from IsActivated and the App and ConfigFiles
 * switches. State shared between calls is held in isInited, frontUserId and limitedDialog.
 */
using Zenvitor.Infrastructure.Extension;
using Zenvitor.CommUtilities.Native;
using Zenvitor.VideoEditor.Globals;
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Infrastructure;
using Zenvitor.VideoEditor.Infrastructure.Extension;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.Model;
using Zenvitor.VideoEditor.Services;
using Zenvitor.VideoEditor.View;
using log4net;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Passport = Zenvitor.CommUtilities.Native.Passport;

namespace Zenvitor.VideoEditor.ViewModel
{
    /// <summary>
    /// Most boolean properties here are computed getters with no backing field, so the UI only sees
    /// a change when a handler calls RaisePropertyChanged for that name.
    /// </summary>
    internal class PassportViewModel: ReactiveObjectEx
    {
        /// <summary>
        /// Set only as the last step of a successful Initialize. Until then the UserChanged
        /// subscriber ignores emissions, including the "" that the BehaviorSubject replays as soon
        /// as it is subscribed to.
        /// </summary>
        private bool isInited;
        /// <summary>
        /// Holds the user id from the previous RefreshRecCloud call. The UserChanged subscriber
        /// passes it as the old id next to the current UserId, before RefreshRecCloud overwrites
        /// it.
        /// </summary>
        private string frontUserId = "";//之前的用户id

        /// <summary>
        /// Hidden, closed and then set to null by LoginCommandImpl and OrderCommandImpl. Those
        /// calls use ?. so they are harmless when no dialog exists.
        /// </summary>
        private LimitedDialog limitedDialog;

        /// <summary>
        /// Hard-coded to true, so every branch that tests it takes the native Passport path.
        /// </summary>
        public bool IsUseNativeCommon
        {
            get
            {
                return true;
            }
        }

        public PassportViewModel()
        {
            ShowReminderCommand = ShowReminderCommand = ReactiveCommand.CreateFromTask<object, bool>(ShowReminderCommandImpl).DisposeWith(Disposer);

            ShowAccountCommand = ReactiveCommand.CreateFromTask<object>(ShowAccountCommandImpl).DisposeWith(Disposer);
            ShowActiveCommand = ReactiveCommand.CreateFromTask<object>(ShowActiveCommandImpl).DisposeWith(Disposer);

            ShowSoftIdCommand = ReactiveCommand.CreateFromTask<object>(ShowSoftIdCommandImpl).DisposeWith(Disposer);

            ShowMessageCommand = ReactiveCommand.CreateFromTask<object>(ShowMessageCommandImpl).DisposeWith(Disposer);

            LoginCommand = ReactiveCommand.CreateFromTask<object, bool>(LoginCommandImpl).DisposeWith(Disposer);
            RegisterCommand = ReactiveCommand.CreateFromTask<object, bool>(RegisterCommandImpl).DisposeWith(Disposer);

            OrderCommand = ReactiveCommand.Create<object>(OrderCommandImpl).DisposeWith(Disposer);

            FacebookCommunicationCommand = ReactiveCommand.Create(FacebookCommunicationCommandImpl).DisposeWith(Disposer);

            RenewCommand = ReactiveCommand.Create(RenewCommandImpl).DisposeWith(Disposer);

            ShowWechatGroupCommand = ReactiveCommand.CreateFromTask<object>(ShowWechatGroupCommandImpl).DisposeWith(Disposer);

            QuestionnaireCommand = ReactiveCommand.CreateFromTask<object>(QuestionnaireCommandImpl).DisposeWith(Disposer);

            VideoTemplateseCommand = ReactiveCommand.CreateFromTask<object>(VideoTemplateseCommandImpl).DisposeWith(Disposer);

            OnlineServiceCommand = ReactiveCommand.CreateFromTask<object>(OnlineServiceCommandImpl).DisposeWith(Disposer);


            //聊天消息提示信息
            this.WhenAnyValue(model => model.NewMessageCount)
                .Select(i => i > 0)
                .ToPropertyEx(this, model => model.ShowNewMessageDot)
                .DisposeWith(Disposer);

        }

        public ReactiveCommand<object, bool> ShowReminderCommand { get; }
        public ReactiveCommand<object, Unit> ShowAccountCommand { get; }
        public ReactiveCommand<object, Unit> ShowActiveCommand { get; }

        public ReactiveCommand<object, Unit> ShowSoftIdCommand { get; }

        public ReactiveCommand<object, Unit> ShowMessageCommand { get; }

        public ReactiveCommand<object, bool> RegisterCommand { get; }
        public ReactiveCommand<object, bool> LoginCommand { get; }

        public ReactiveCommand<object, System.Reactive.Unit> OrderCommand { get; }

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> FacebookCommunicationCommand { get; }

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> RenewCommand { get; }

        public ReactiveCommand<object, Unit> ShowWechatGroupCommand { get; }
        public ReactiveCommand<object, Unit> QuestionnaireCommand { get; }
        public ReactiveCommand<object, Unit> VideoTemplateseCommand { get; }
        public ReactiveCommand<object, Unit> OnlineServiceCommand { get; }

        /// <summary>
        /// Reads the service live on each access. Nothing is notified until RefreshRecCloud raises
        /// this name, and that also drives the WhenAnyValue subscription in Initialize.
        /// </summary>
        public bool IsRecCloudActivated => RecCloudService.IsActive;

        /// <summary>
        /// For example, in the rec-cloud version a user with an active RecCloudService account but
        /// an inactive Passport still counts as activated. In other versions only Passport counts.
        /// </summary>
        public bool IsActivated
        {
            get
            {
                // ReactiveUI 最夸张的问题，当使用 RaisePropertyChanged 更新依赖项的时候，PropertyChanged.Invoke 触发的顺序依然是乱序的
                // 因此不管通过何种方式，必须再使用 else 对条件进行排他，不同版本走不同的配置
                if (App.IsRecCloudVersion)
                    return RecCloudService.IsActive || Passport.Passport.Instance.IsActive;
                else
                    return Passport.Passport.Instance.IsActive;
            }
        }

        public bool IsLogin => Passport.Passport.Instance.IsLogin;
        /// <summary>
        /// Just the negation of Passport IsActive, so a user who never bought a license also reads
        /// as expired, whether logged in or not.
        /// </summary>
        public bool IsExpired => !Passport.Passport.Instance.IsActive;
        public string UserId => Passport.Passport.Instance.UserId;
        public int VoiceTextDuration => Passport.Passport.Instance.Duration;

        /// <summary>
        /// Shared by every instance and used for the Info and Fatal entries written during
        /// initialization and by ShowReminder.
        /// </summary>
        private static ILog AnotarLogger = LogManager.GetLogger("Zenvitor.VideoEditor.ViewModel.PassportViewModel");

        public string ExpiredDate => Passport.Passport.Instance.ExpireDate;
        public bool IsLifeTime => Passport.Passport.Instance.IsLifeTime;

        public string ApiToken => Passport.Passport.Instance.ApiToken;

        [ObservableAsProperty]
        public int? NewMessageCount { get; }

        [ObservableAsProperty]
        public bool ShowMessageButton { get; }

        /// <summary>
        /// True only when the count is above zero. A null count compares false with "i &gt; 0", so
        /// the dot stays hidden.
        /// </summary>
        [ObservableAsProperty]
        public bool ShowNewMessageDot { get; }

        /// <summary>
        /// Fed by the will-expire event in Initialize. Each event maps to true, and nothing in this
        /// class sets it back to false.
        /// </summary>
        [ObservableAsProperty]
        public bool ShowNewAccountDot { get; }
        [ObservableAsProperty]
        public bool ShowNewGroupDot { get; }

        [Reactive]
        public bool IsShowUpgrade { get; set; }

        [Reactive]
        public string ZenvitorIDText { get; private set; }

        /// <summary>
        /// Stays null until Initialize assigns it. The login-status handler pushes the new UserId
        /// into it.
        /// </summary>
        public ISubject<string> UserChanged { get; set; }

        //是否显示语言中文版的功能显示
        [Reactive]
        public bool IsChinese { get; set; }
        [Reactive]
        public bool ShowQuestionnaireButton { get; private set; } = true;
        [Reactive]
        public bool ShowOpenVipButton { get; private set; }

        [Reactive] public string ShowOpenVipButtonText { get; private set; }
        [Reactive]
        public bool ShowOpenVipWartermarkButton { get; private set; }
        //微信群
        [Reactive]
        public bool ShowWechatGroupButton { get; private set; }

        //录制云账户信息
        [Reactive]
        public bool ShowRecCloud { get; set; }

        /// <summary>
        /// Computed once in Initialize. RefreshRecCloud checks it and does nothing when it is
        /// false.
        /// </summary>
        public bool CanUseRecCloudService { get; set; }

        /// <summary>
        /// Everything inside the try is wired once. Calling this again would attach every Passport
        /// handler a second time. If an exception is thrown, isInited stays false and the remaining
        /// steps are skipped, but the closing log line still runs.
        /// </summary>
        public void Initialize()
        {
            try
            {
                // Turns each will-expire event into a true value for ShowNewAccountDot. The
                // subscription is disposed through Disposer.
                Observable.FromEventPattern<Passport.PassportAccountWillExpire, Passport.Passport, int>(h => Passport.Passport.Instance.OnPassportAccountWillExpire += h, h => Passport.Passport.Instance.OnPassportAccountWillExpire -= h)
                .Select(pattern => true)
                .ToPropertyEx(this, model => model.ShowNewAccountDot)
                .DisposeWith(Disposer);

                UserChanged = new BehaviorSubject<string>("").DisposeWith(Disposer);

                UserChanged.Subscribe(id =>
                {
                    if (isInited)
                    {
                        // The previous user id (frontUserId) goes in as the first argument and the
                        // new one as the second. The cloud file list and labels refresh before
                        // RefreshRecCloud records the new id.
                        ViewModelLocator.Instance.AreaSource.File.CloudDlcFile.UserChanged(frontUserId, UserId);
                        ViewModelLocator.Instance.AreaSource.File.Label2ViewRefresh();
                        RefreshRecCloud();
                    }
                });

                // The getters read the singleton, so raising their names is the only way bindings
                // pick up the new activation state.
                Passport.Passport.Instance.OnPassportActivatedStatusChanged += (sender1, e1) =>
                {
                    this.RaisePropertyChanged(nameof(IsLogin));
                    this.RaisePropertyChanged(nameof(IsExpired));
                    this.RaisePropertyChanged(nameof(IsActivated));
                    this.RaisePropertyChanged(nameof(ExpiredDate));
                    this.RaisePropertyChanged(nameof(IsLifeTime));
                };
                Passport.Passport.Instance.OnPassportLoginedStatusChanged += (sender2, e2) =>
                {
                    // Emits before the properties are raised, so the cloud file refresh in the
                    // UserChanged subscriber runs first. That subscriber already calls
                    // RefreshRecCloud when isInited is set, and this handler calls it again
                    // unconditionally afterwards.
                    UserChanged.OnNext(UserId);
                    this.RaisePropertyChanged(nameof(IsLogin));
                    this.RaisePropertyChanged(nameof(IsExpired));
                    this.RaisePropertyChanged(nameof(IsActivated));
                    this.RaisePropertyChanged(nameof(ExpiredDate));
                    this.RaisePropertyChanged(nameof(IsLifeTime));

                    RefreshRecCloud();
                };

                // Records a behavior entry for each purchase. A null or empty source is stored as
                // "other_way" under the key "source_from".
                Passport.Passport.Instance.OnPassportPurchased += (orderInfo, e) =>
                {
                    var dict = orderInfo.ToDict();
                    if(string.IsNullOrEmpty(e))
                        dict.Add("source_from", "other_way");
                    else
                        dict.Add("source_from", e);
                    BehaviorHelper.UploadBehavior(dict);//记录打开购买支付前的行为
                };

                var str = $"Passport.Initialized && IsLogin={IsLogin}, IsExpired={IsExpired}, IsActivated={IsActivated}";
                AnotarLogger.Info(str);

                // The upgrade entry appears only in the DrateVan build and only while the user is
                // not activated.
                IsShowUpgrade = App.IsDrateVan && !IsActivated;

                // A null language compares unequal to "ChineseSimplified", so it hides the
                // Chinese-only buttons and uses "Zenvitor ID".
                LanguageManager.Instance.CurrentLanguageChanged.Subscribe(lang =>
                {
                    ShowWechatGroupButton = lang?.LongName == "ChineseSimplified";
                    ShowQuestionnaireButton = lang?.LongName == "ChineseSimplified" && !App.IsNotZenvitor && !App.IsTabao;
                    ZenvitorIDText = lang?.LongName == "ChineseSimplified" ? "账户ID" : "Zenvitor ID";

                    IsShowUpgrade = App.IsDrateVan && !IsActivated;
                    IsChinese = lang?.LongName == "ChineseSimplified";

                    //如果已经选择过语言，现在再切换语言,重新初始化
                    if (IsUseNativeCommon)
                    {
                        // InitLimites reloads the localized limit texts for the new language. Each
                        // call also attaches another activated-status handler.
                        ViewModelLocator.Instance.Passport.InitLimites();
                    }
                });

                // RecCloudService is used only for package types "0" and "1", and never when
                // App.IsVelreDex is set.
                CanUseRecCloudService = (ConfigFiles.PackageType == "0" || ConfigFiles.PackageType == "1") && !App.IsVelreDex;

                //启用录制云
                if (CanUseRecCloudService)
                {
                    // Fires on each PropertyChanged raised for IsRecCloudActivated, which
                    // RefreshRecCloud raises after it refreshes the account.
                    this.WhenAnyValue(o => o.IsRecCloudActivated)
                        .Subscribe(o =>
                        {
                            ShowRecCloud = IsRecCloudActivated;
                        });

                    // The first refresh also stores the current user id in frontUserId, so the
                    // first later user change has a previous id to report.
                    RefreshRecCloud();
                }

                // Set last so that the UserChanged subscriber starts acting only after every
                // handler above is attached.
                isInited = true;
            }
            catch (Exception ex)
            {
                var str = $"Initialized passport.";
                AnotarLogger.Fatal(str, ex);
            }
            // Outside the try, so this line is logged even after a failed initialization.
            var str1 = $"Passport.Initialized && IsLogin={IsLogin}, IsExpired={IsExpired}, IsActivated={IsActivated}, CommType={IsUseNativeCommon}";
            AnotarLogger.Info(str1);
        }

        public void RefreshVipInfo()
        {
            Passport.Passport.Instance.RefreshVipInfoFromServer();
        }

        /// <summary>
        /// Raises IsActivated first and then recomputes the visibility flags from the new value.
        /// </summary>
        public void RefreshInfo()
        {
            this.RaisePropertyChanged(nameof(IsActivated));
            SetVisib();
        }

        /// <summary>
        /// For example, a non-activated user in a build that is neither DrateVan nor Tabao sees
        /// both open-VIP buttons. In DrateVan only the watermark button and the upgrade entry are
        /// shown.
        /// </summary>
        public void SetVisib()
        {
            ShowOpenVipButton = !IsActivated && !App.IsDrateVan && !App.IsTabao;
            ShowOpenVipWartermarkButton = !IsActivated && !App.IsTabao;
            ShowQuestionnaireButton = ConfigFiles.Language == "ChineseSimplified" && !App.IsNotZenvitor && !App.IsTabao;
            ZenvitorIDText = ConfigFiles.Language == "ChineseSimplified" ? "账户ID" : "Zenvitor ID";

            IsShowUpgrade = App.IsDrateVan && !IsActivated;

            // When App.PurchaseType is "3" the text is "activate". For every other purchase type
            // it is "open_vip".
            ShowOpenVipButtonText = App.PurchaseType == "3" ? "activate" : "open_vip";
        }

        /// <summary>
        /// Passes the four localized strings limit2 to limit5 to Passport in that order. It then
        /// adds a handler that recomputes the visibility flags whenever activation status changes.
        /// </summary>
        public void InitLimites()
        {
            var lst = new List<string>()
            {
                LanguageManager.Instance["limit2"],
                LanguageManager.Instance["limit3"],
                LanguageManager.Instance["limit4"],
                LanguageManager.Instance["limit5"]
            };
            Passport.Passport.Instance.InitLimited(lst);

            Passport.Passport.Instance.OnPassportActivatedStatusChanged += (sender, e) =>
            {
                PassportActivatedStatusChanged();
            };
        }

        /// <summary>
        /// Runs the order flow synchronously with para as the trigger name, exactly as OrderCommand
        /// would.
        /// </summary>
        public void OpenVip(string para)
        {
            OrderCommandImpl(para);
        }

        #region private method

        /// <summary>
        /// Unlike SetVisib, this hides the watermark button in the DrateVan build as well. It
        /// raises only IsLogin, IsExpired and IsActivated.
        /// </summary>
        private void PassportActivatedStatusChanged()
        {
            ShowOpenVipButton = !IsActivated && !App.IsDrateVan && !App.IsTabao;
            ShowOpenVipWartermarkButton = !IsActivated && !App.IsDrateVan && !App.IsTabao;
            ShowQuestionnaireButton = ConfigFiles.Language == "ChineseSimplified" && !App.IsNotZenvitor && !App.IsTabao;

            IsShowUpgrade = App.IsDrateVan && !IsActivated;

            this.RaisePropertyChanged(nameof(IsLogin));
            this.RaisePropertyChanged(nameof(IsExpired));
            this.RaisePropertyChanged(nameof(IsActivated));
        }

        /// <summary>
        /// Does nothing when CanUseRecCloudService is false. Otherwise it records the current user
        /// as frontUserId, refreshes the service with the current token and id, and then raises
        /// IsRecCloudActivated so that ShowRecCloud follows.
        /// </summary>
        private void RefreshRecCloud()
        {
            if(CanUseRecCloudService)
            {
                frontUserId = UserId;

                RecCloudService.RefreshAccountInfo(ApiToken, UserId, true);

                this.RaisePropertyChanged(nameof(IsRecCloudActivated));
            }
        }

        #endregion

        #region impl


        /// <summary>
        /// The body runs through Application.Current.SafeInvokeAsync. The command's result is false
        /// unless the native limited window or the dialog returns true, and it is also false after
        /// a caught exception. The visibility flags are recomputed after the window closes, so a
        /// purchase made there shows at once.
        /// </summary>
        private async Task<bool> ShowReminderCommandImpl(object o, CancellationToken token)
        {
            return await Application.Current.SafeInvokeAsync(() =>
            {
                bool result = false;

                this.RaisePropertyChanged(nameof(IsLogin));
                this.RaisePropertyChanged(nameof(IsExpired));

                Account.SetPurchaseType();

                try
                {
                    if (App.PackageType == "0" && !IsUseNativeCommon)
                    {
                        limitedDialog = new LimitedDialog
                        {
                            WindowStartupLocation = WindowStartupLocation.CenterScreen,
                            ShowInTaskbar = false,
                            Owner = Application.Current.MainWindow
                        };
                        result = (bool)limitedDialog.ShowDialog();
                    }
                    else if (IsUseNativeCommon)
                    {
                        // Because IsUseNativeCommon is always true, this is the branch that runs.
                        result = Passport.Passport.Instance.ShowLimitedWindow(true, null);
                    }

                    ShowOpenVipButton = !IsActivated && !App.IsDrateVan && !App.IsTabao;
                    ShowOpenVipWartermarkButton = !IsActivated && !App.IsTabao;
                    ShowQuestionnaireButton = ConfigFiles.Language == "ChineseSimplified" && !App.IsNotZenvitor && !App.IsTabao;
                    IsShowUpgrade = App.IsDrateVan && !IsActivated;
                }
                catch (Exception ex)
                {
                    var str = $"ShowReminder.";
                    AnotarLogger.Fatal(str, ex);
                }
                return result;
            }, token);
        }

        /// <summary>
        /// With package type "2" or "3" and no activation, the limit reminder is shown instead of
        /// the login page. For every other package type, or for an activated user, the login page
        /// opens.
        /// </summary>
        private async Task ShowAccountCommandImpl(object o, CancellationToken token)
        {
            await Application.Current.SafeInvokeAsync(async () =>
            {
                var showReminder = false;
                if (IsUseNativeCommon)
                {
                    if (ConfigFiles.PackageType == "3" || ConfigFiles.PackageType == "2")
                    {
                        if (!IsActivated)
                        {
                            // Awaiting the command's Execute observable subscribes to it and waits
                            // for the reminder to finish.
                            await ShowReminderCommand.Execute();
                            showReminder = true;
                        }
                    }
                }

                if (!showReminder)
                    Account.LoginPage(0);
            }, token);
        }

        /// <summary>
        /// Sets the purchase type before the activation window opens, records an "upgrade_click"
        /// event, and afterwards recomputes the flags from the state the window left behind.
        /// </summary>
        private async Task ShowActiveCommandImpl(object o, CancellationToken token)
        {
            await Application.Current.SafeInvokeAsync(async () =>
            {
                //获取支付方式
                Account.SetPurchaseType();
                BehaviorHelper.FunctionUsing.SetData("upgrade_click", "1");
                Account.DisplayActive();

                ShowOpenVipButton = !IsActivated && !App.IsDrateVan && !App.IsTabao;
                ShowOpenVipWartermarkButton = !IsActivated && !App.IsDrateVan && !App.IsTabao;
                ShowQuestionnaireButton = ConfigFiles.Language == "ChineseSimplified" && !App.IsNotZenvitor && !App.IsTabao;
                IsShowUpgrade = App.IsDrateVan && !IsActivated;
            }, token);
        }

        /// <summary>
        /// Records a "zenvitor_Id" event and opens the native soft-id window.
        /// </summary>
        private async Task ShowSoftIdCommandImpl(object o, CancellationToken token)
        {
            await Application.Current.SafeInvokeAsync(async () =>
            {
                BehaviorHelper.FunctionUsing.SetData("zenvitor_Id", "1");
                if (IsUseNativeCommon)
                {
                    Passport.Passport.Instance.ShowSoftIdWindow();
                }
            }, token);

        }

        private async Task ShowMessageCommandImpl(object o, CancellationToken token)
        {
        }


        /// <summary>
        /// Opens nothing. It only reports whether the user is currently logged in and not expired.
        /// </summary>
        private async Task<bool> RegisterCommandImpl(object o, CancellationToken token)
        {
            return await Application.Current.SafeInvokeAsync(() =>
            {
                return IsLogin && !IsExpired;
            }, token);
        }

        /// <summary>
        /// Hides any limit dialog so the login page is not covered. It then closes and drops the
        /// dialog, and reports the state the login page left behind.
        /// </summary>
        private async Task<bool> LoginCommandImpl(object o, CancellationToken token)
        {
            return await Application.Current.SafeInvokeAsync(() =>
            {
                limitedDialog?.Hide();

                Account.LoginPage(0);

                limitedDialog?.Close();
                limitedDialog = null;

                return IsLogin && !IsExpired;
            }, token);
        }

        /// <summary>
        /// Trace for PurchaseType "2", a build that is not simple OEM, PackageType "1" and trigger
        /// "subtitleGetVip": the default branch runs and DisplayOrder is called with 2. In the
        /// rec-cloud version the method returns early, so limitedDialog is neither hidden nor
        /// closed.
        /// </summary>
        private void OrderCommandImpl(object o)
        {
            if (App.IsRecCloudVersion)
            {
                // ReactiveCommand.Execute returns a cold observable. Without Subscribe the URL
                // command would never run.
                CommonObservable.Instance.CommandOpenUrl.Execute(CommProductInfo.GetUrlWithLoginInfo(RecCloudService.PurchaseUrl, UserId, ApiToken)).Subscribe();
                return;
            }

            string strpara = "";
            if (o != null)
            {
                strpara = o.ToString();
                // Only these trigger names are recorded as "click_open_vip". Any other value still
                // opens the order flow but leaves no behavior entry.
                switch (strpara)
                {
                    case "getVip":
                    case "voiceGetVip":
                    case "converterGetVip":
                    case "watermarkGetVip":
                    case "thirdTextUseVip":
                    case "subtitleGetVip":
                    case "highQualityVip":
                    case "noiseReductionVip":
                    case "sourceMaterialVip":
                    case "settingNoiseReductionVip":
                        BehaviorHelper.FunctionUsing.SetData("click_open_vip", strpara);
                        break;
                }
            }

            limitedDialog?.Hide();
            switch (App.PurchaseType)
            {
                // Case "1" shares its body with default, so every purchase type takes the same
                // path. Inside it, simple OEM builds and purchase type "3" go to activation.
                case "1":        //只有订阅
                default:
                    if (App.IsSimpleOem || App.PurchaseType == "3")
                        ShowActiveCommand?.Execute().Subscribe();
                    else
                    {
                        if (App.PackageType == "3")
                        {
                            // In package type "3" only the subtitle trigger opens the exchange
                            // code window. Every other trigger goes to activation.
                            if (strpara == "subtitleGetVip")
                            {
                                Account.ShowExchangeCodeWindow();
                            }
                            else
                                ShowActiveCommand?.Execute().Subscribe();
                        }
                        else
                        {
                            if (strpara == "subtitleGetVip")
                                Account.DisplayOrder(strpara, 2); //订阅打开月度版
                            else
                                Account.DisplayOrder(strpara);
                        }
                    }
                    break;
            }

            limitedDialog?.Close();
            limitedDialog = null;
        }

        /// <summary>
        /// Records the click before opening the community URL.
        /// </summary>
        private void FacebookCommunicationCommandImpl()
        {
            BehaviorHelper.FunctionUsing.SetData("facebook_communication_click", "1");

            Urls.Instance.FacebookCommunicationUrl.OpenUrl();
        }

        /// <summary>
        /// Opens the renew page with the source "passportRenew".
        /// </summary>
        private void RenewCommandImpl()
        {
            Account.DisplayRenew("passportRenew");
        }

        private async Task ShowWechatGroupCommandImpl(object o, CancellationToken token)
        {
            await Application.Current.SafeInvokeAsync(() =>
            {
            }, token);

        }

        /// <summary>
        /// Awaiting Execute inside Task.Run subscribes to the URL command and waits until it
        /// completes.
        /// </summary>
        private async Task QuestionnaireCommandImpl(object o, CancellationToken token)
        {
            await Task.Run(async () =>
            {
                await CommonObservable.Instance.CommandOpenUrl.Execute(Urls.Instance.QuestionnaireUrl);
            }, token);
        }

        /// <summary>
        /// Records a "video_templates" event, then opens LightMV with from=videoeditor and the
        /// current ConfigFiles.AppType added as query parameters.
        /// </summary>
        private async Task VideoTemplateseCommandImpl(object o, CancellationToken token)
        {
            BehaviorHelper.FunctionUsing.SetData("video_templates", "1");
            await Task.Run(async () =>
            {
                await CommonObservable.Instance.CommandOpenUrl.Execute(Urls.Instance.LightMV + "?from=videoeditor&apptype=" + ConfigFiles.AppType);
            }, token);
        }

        /// <summary>
        /// Builds the chat URL the same way, with from=videoeditor and the current app type, and
        /// opens it through the shared URL command.
        /// </summary>
        private async Task OnlineServiceCommandImpl(object param, CancellationToken token)
        {
            await Task.Run(async () =>
            {
                await CommonObservable.Instance.CommandOpenUrl.Execute(Urls.Instance.IntelligencechatUrl + "?from=videoeditor&apptype=" + ConfigFiles.AppType);
            }, token);
        }
        #endregion
    }
}
