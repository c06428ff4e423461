/*
 * Keeps the application's web addresses in one lazily created shared instance and refills the
 * product links whenever the UI language changes. On construction and on each language change,
 * InitObservers looks up product info for the app and language, applies overrides chosen by app
 * type and build flags, derives links to related products, and pushes the final values into the
 * CommNative layer. The Reactive properties notify bindings when they change; the plain properties
 * change silently. Other getters return a fixed address, or pick one by App.Product and the
 * current language on every read.
 */
namespace Zenvitor.VideoEditor.Globals
{
    #region using...

    using System;
    using System.Linq;
    using System.Reactive.Concurrency;
    using System.Reactive.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using Zenvitor.CommUtilities.Native;
    using Zenvitor.CommUtilities.Native.Common;
    using Zenvitor.VideoEditor.Helper;
    using Zenvitor.VideoEditor.Infrastructure;
    using Zenvitor.VideoEditor.Localization;
    using Zenvitor.VideoEditor.Localization.Helper;
    using Zenvitor.VideoEditor.Services;
    using Zenvitor.VideoEditor.ViewModel;
    using log4net;
    using ReactiveUI.Fody.Helpers;

    #endregion
    /// <summary>
    /// Cannot be constructed from outside; every caller goes through Instance, so one language
    /// subscription feeds all bindings.
    /// </summary>
    internal class Urls : ReactiveObjectEx
    {
        #region 公开属性
        /// <summary>
        /// ExecutionAndPublication makes sure the constructor, and so the language subscription,
        /// runs only once even if threads race on the first access.
        /// </summary>
        private static readonly Lazy<Urls> LazyInstance = new Lazy<Urls>(
        () => new Urls(), LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// The first read builds the object and immediately fills the product links for the current
        /// language.
        /// </summary>
        public static Urls Instance { get => LazyInstance.Value; }
        /// <summary>
        /// The Reactive properties here are assigned only inside this class, by InitObservers and
        /// UpdateUrls, so views bound to them refresh after a language change.
        /// </summary>
        [Reactive] public string AppName { get; private set; }
        [Reactive] public string HomePage { get; private set; }
        [Reactive] public string ProductPage { get; private set; }
        [Reactive] public string Support { get; private set; }
        [Reactive] public string Forum { get; private set; }
        [Reactive] public string Faq { get; private set; }
        [Reactive] public string Copyright { get; private set; }
        [Reactive] public string Purchase { get; private set; }
        [Reactive] public string VideoTutorial { get; private set; }
        [Reactive] public string GraphicsCardFAQ { get; private set; }

        /// <summary>
        /// These plain auto-properties are recomputed on each language change but raise no change
        /// notification, so readers must fetch them again to see new values.
        /// </summary>
        public string MirrorUrl { get; private set; }
        public string OnlineRecordUrl { get; private set; }
        public string RecCloudUrl { get; private set; }
        public string OnlineVideoConverterUrl { get; private set; }
        public string ShowMoreWithSlash { get; private set; }
        public string YoutubeUrl => "https://www.youtube.com/upload";
        public string FacebookUrl => "https://www.facebook.com/";
        public string VimeoUrl => "https://vimeo.com/upload";
        public string GoogleDriveUrl => "https://drive.google.com/drive/my-drive";
        public string DropBoxUrl => "https://www.dropbox.com/home";
        /// <summary>
        /// B站上传地址
        /// </summary>
        public string BilibiliUrl => "https://member.bilibili.com/v2#/upload/video/frame";
        /// <summary>
        /// 优酷上传地址
        /// </summary>
        public string YoukuUrl => "http://sc.youku.com/";
        /// <summary>
        /// 微博上传地址
        /// </summary>
        public string WeiboUrl => "https://weibo.com/";
        /// <summary>
        /// 抖音上传地址
        /// </summary>
        public string TiktokUrl => "https://media.douyin.com/#/upload";
        /// <summary>
        /// 配乐社区地址
        /// </summary>
        public string MusicClubUrl => "http://www.aigei.com/music/";
        /// <summary>
        /// 淘宝购买地址
        /// </summary>
        public string TaobaoOrderUrl => "https://item.taobao.com/item.htm?ft=t&id=547366468612";

        /// <summary>
        /// Depends on ShowMoreWithSlash always ending with a slash, which InitObservers ensures.
        /// Before the first InitObservers run it would start with no prefix.
        /// </summary>
        public string ShowMoreUpload => ShowMoreWithSlash + "user/upload";
        /// <summary>
        /// 彗星沟通地址
        /// </summary>
        public string FacebookCommunicationUrl => "http://r.cdn-vendor.example/giky";
        /// <summary>
        /// The getters below choose an address by comparing App.Product with one fixed product
        /// string on each read, so they follow the running product without any cached state.
        /// </summary>
        public string WebChatUrl
        {
            get
            {
                if (App.Product == "Video Editor Pro")
                {
                    return "https://qncdn.cdn-vendor.example/img/contact-group/installer-107-qq.png";
                }
                return "https://qncdn.cdn-vendor.example/img/contact-group/installer-221-qq.png";
            }
        }
        public string QuestionnaireUrl2
        {
            get
            {
                if (App.Product == "Video Editor Pro")
                {
                    return "https://ding.fanqier.cn/f/q7jfvpsm";
                }
                return "https://ding.fanqier.cn/f/zihnbkst";
            }
        }
        /// <summary>
        /// Chooses among four addresses: first by product, then by whether the current language's
        /// LongName is ChineseSimplified. The null-conditional chain falls through to the
        /// non-Chinese address when there is no manager or current language.
        /// </summary>
        public string QuestionnaireUrl
        {
            get
            {
                if (App.Product == "Video Editor Pro")
                {
                    if (LanguageManager.Instance?.Current?.LongName == "ChineseSimplified")
                    {
                        return "https://ding.cjfx.cn/f/qlhfk7lv";
                    }
                    return "https://forms.gle/j8iZpkhSnffi2oxm8";
                }
                if (LanguageManager.Instance?.Current?.LongName == "ChineseSimplified")
                {
                    return "https://ding.cjfx.cn/f/i5kkutiq";
                }
                return "https://forms.gle/3zqWmtxTFTFpM7mt9";
            }
        }

        //视频教程
        public string use_guide1Url
        {
            // The numbered guide getters each map the two product variants to separate video
            // pages. The last one returns the same page for both variants.
            get
            {
                if (App.Product == "Video Editor Pro")
                {
                    return "https://www.bilibili.com/video/av23734266";
                }
                return "https://www.bilibili.com/video/av36007440";
            }
        }
        public string use_guide2Url
        {
            get
            {
                if (App.Product == "Video Editor Pro")
                {
                    return "https://www.bilibili.com/video/av24414747";
                }
                return "https://www.bilibili.com/video/av36359124";
            }
        }
        public string use_guide3Url
        {
            get
            {
                if (App.Product == "Video Editor Pro")
                {
                    return "https://www.bilibili.com/video/av30085551";
                }
                return "https://www.bilibili.com/video/av37602838";
            }
        }
        public string use_guide4Url
        {
            get
            {
                if (App.Product == "Video Editor Pro")
                {
                    return "https://www.bilibili.com/video/av29238174";
                }
                return "https://www.bilibili.com/video/av37467898";
            }
        }
        public string use_guide5Url
        {
            get
            {
                if (App.Product == "Video Editor Pro")
                {
                    return "https://www.bilibili.com/video/av82435086";
                }
                return "https://www.bilibili.com/video/av82331436";
            }
        }
        public string use_guide6Url
        {
            get
            {
                if (App.Product == "Video Editor Pro")
                {
                    return "https://www.bilibili.com/video/av87041533/";
                }
                return "https://www.bilibili.com/video/av87043747/";
            }
        }
        public string use_guide7Url
        {
            get
            {
                return "https://www.bilibili.com/video/BV1Wt411x73B";
            }
        }
        public string SrtBlackBorderUrl
        {
            get
            {
                if (App.Product == "Video Editor Pro")
                {
                    return "https://www.vendor-cn.example/faq/video-editor-guide.html?nocache=9#_2-4";
                }
                return "https://cutter-cn.example/edit-issue.html?nocache=6#_4";
            }
        }
        /// <summary>
        /// Set only by InitObservers from GetLightMV, so it follows the UI language.
        /// </summary>
        public string LightMV { get; private set; }

        /// <summary>
        /// Matches a language LongName case-insensitively by lowercasing it first. For example,
        /// "PortugueseBrazil" becomes "portuguesebrazil" and falls through to the shared Portuguese
        /// page. A null lang throws here; InitObservers never passes null because it defaults to
        /// English.
        /// </summary>
        public string GetLightMV(string lang)
        {
            lang = lang.ToLower();
            switch (lang)
            {
                case "chinesetraditional":
                    return "https://mvmaker.example/tw/templates?first_tag_id=21";
                case "japanese":
                    return "https://mvmaker.example/jp/templates?first_tag_id=21";
                case "french":
                    return "https://mvmaker.example/fr/templates?first_tag_id=21";
                case "spanish":
                    return "https://mvmaker.example/es/templates?first_tag_id=21";
                case "german":
                    return "https://mvmaker.example/de/templates?first_tag_id=21";
                case "portuguese":
                case "portuguesebrazil":
                    return "https://mvmaker.example/pt/templates?first_tag_id=21";
                // Any language not listed, including English and Simplified Chinese, gets the page
                // with no language segment.
                default:
                    return "https://mvmaker.example/templates?first_tag_id=21";
            }
        }
        /// <summary>
        /// 彗星沟通地址
        /// </summary>
        public string IntelligencechatUrl => "http://r.cdn-vendor.example/giky";
        /// <summary>
        /// VC的视频格式转换器
        /// </summary>
        public string VideoConvertByVideoCruise => "https://www.converter-partner.example/video-converter.htm?soft=videocruise_client&ad=videocruise_client_converter";

        public string DrateVanOnlineSupport => "https://www.partner-cn.example/support.html";
        /// <summary>
        /// Set only inside the IsDrateVan branches, so it keeps its previous value, or null, in
        /// other builds.
        /// </summary>
        public string DrateVanEmailSupport { get; set; }

        /// <summary>
        /// 快手个人资料页地址
        /// </summary>
        public string KwaiProfileUrl => "https://cp.kuaishou.com/profile";
        /// <summary>
        /// Built from product 289's store address, while RecCloudUrl uses the same product's
        /// ProductUrl.
        /// </summary>
        public string RecCloudVipUrl { get; set; }
        /// <summary>
        /// AI聊视频
        /// </summary>
        public string AIChatVideo => "http://r.cdn-vendor.example/dw4o?apptype=win-beecut";
        /// <summary>
        /// AI语音转字幕
        /// </summary>
        public string AISubtitle => "http://r.cdn-vendor.example/qmkc?apptype=win-beecut";
        /// <summary>
        /// AI聊聊
        /// </summary>
        public string AIChat => "http://r.cdn-vendor.example/c47j?apptype=win-beecut";
        /// <summary>
        /// AI文生图
        /// </summary>
        public string AIImage => "http://r.cdn-vendor.example/dh5h?apptype=win-beecut";
        /// <summary>
        /// AI知识导图
        /// </summary>
        public string AIGitMind => "http://r.cdn-vendor.example/7ioa?apptype=win-beecut";
        /// <summary>
        /// AI文档聊天
        /// </summary>
        public string AIChatDoc => "http://r.cdn-vendor.example/3pph?apptype=win-beecut";
        /// <summary>
        /// AI免费工具
        /// </summary>
        public string AITools => "http://r.cdn-vendor.example/ds4d?apptype=win-beecut";
        #endregion
        /// <summary>
        /// Fills everything once for the current language, then runs InitObservers again for each
        /// CurrentLanguageChanged event until Canceller.Token is cancelled.
        /// </summary>
        private Urls()
        {
            InitObservers(LanguageManager.Instance.Current);
            LanguageManager.Instance.CurrentLanguageChanged
            .Subscribe(lang => InitObservers(lang), Canceller.Token);
        }

        /// <summary>
        /// Applies the DrateVan overrides again to the current property values without reloading
        /// product info. It is a narrower copy of the branch in InitObservers and sets fewer
        /// properties in the dratevan-ads-cn case.
        /// </summary>
        public void UpdateUrls()
        {
            if (App.IsDrateVan)
            {
                if (App.AppType == "saas-ads" || App.AppType == "dratevan-ads")
                {
                    // The linkid check makes this idempotent, so repeated calls do not append the
                    // tag twice. Example: ".../buy" becomes ".../buy?linkid=ad-drw-trial", while
                    // ".../buy?x=1" becomes ".../buy?x=1&linkid=ad-drw-trial".
                    Purchase = Purchase.Contains("linkid") ? Purchase :
                              (Purchase.Contains("?") ? Purchase + "&linkid=ad-drw-trial" :
                                  Purchase + "?linkid=ad-drw-trial");
                    GraphicsCardFAQ = "https://kb.partner.example/video-editor/90018.html";
                    DrateVanEmailSupport = "techsupport@partner.example";
                }
                else if (App.AppType == "saas-cn")
                {
                    GraphicsCardFAQ = "https://www.partner-cn.example/question/editor.html";
                    DrateVanEmailSupport = "support@info.partner-cn.example";
                }
                else if (App.AppType == "dratevan-ads-cn")
                {
                    Purchase = "http://ad.partner-cn.example/ppc/video-buy.html";
                    ProductPage = "http://ad.partner-cn.example/video/index.html";
                    GraphicsCardFAQ = "https://www.partner-cn.example/support.html";
                    Faq = "http://ad.partner-cn.example/fangan/video/index.html";
                    DrateVanEmailSupport = "support@info.partner-cn.example";
                }
            }
        }

        #region private method
        /// <summary>
        /// Order matters: base values come from product info, then the app-type and build-flag
        /// overrides run, then the Taobao override runs last so it wins. CommNative is updated only
        /// after all overrides, so the shared layer sees the final links.
        /// </summary>
        private void InitObservers(LanguageInfo lang)
        {
            // A null language, or one with a null LongName, falls back to English for every lookup
            // below.
            var langname = lang?.LongName ?? "English";
            var prduct = App.GetProductInfo((int)App.AppID, langname);
            // If no product info is found, the main reactive properties keep whatever values they
            // held before, while the derived links below are still recomputed.
            if (prduct != null)
            {
                AppName = prduct.Name;
                HomePage = prduct.HomeUrl;
                ProductPage = prduct.ProductUrl;
                Support = prduct.SupportUrl;
                Forum = prduct.ForumUrl;
                Faq = prduct.FAQUrl;
                Copyright = prduct.CopyRight;
                Purchase = prduct.StoreUrl;
                // Compares App.AppType case-insensitively against a one-item list. On a match the
                // product page is replaced by the store address.
                if (new[] { "ging" }.Any(s => string.Equals(App.AppType, s, StringComparison.OrdinalIgnoreCase)))
                {
                    ProductPage = prduct.StoreUrl;
                }
                // Both branches take VideoTutorial from product info; only the graphics-card help
                // page differs by language.
                if (langname?.ToLowerInvariant() == "chinesesimplified")
                {
                    VideoTutorial = prduct.VideoGuideUrl;
                    GraphicsCardFAQ = "https://www.vendor-cn.example/community/topic/update-display-driver.html";
                }
                else
                {
                    VideoTutorial = prduct.VideoGuideUrl;
                    GraphicsCardFAQ = "https://www.vendor.example/community/topic/update-display-driver.html";
                }
                // These overrides come after the language-based GraphicsCardFAQ choice and replace
                // it for the listed app types. Other DrateVan app types get only the default
                // support email.
                if (App.IsDrateVan)
                {
                    if (App.AppType == "saas-ads" || App.AppType == "dratevan-ads")
                    {
                        Purchase = Purchase.Contains("linkid") ? Purchase :
                                  (Purchase.Contains("?") ? Purchase + "&linkid=ad-drw-trial" :
                                      Purchase + "?linkid=ad-drw-trial");
                        GraphicsCardFAQ = "https://kb.partner.example/video-editor/90018.html";
                        DrateVanEmailSupport = "techsupport@partner.example";
                    }
                    else if (App.AppType == "saas-cn")
                    {
                        GraphicsCardFAQ = "https://www.partner-cn.example/question/editor.html";
                        DrateVanEmailSupport = "support@info.partner-cn.example";
                    }
                    else if (App.AppType == "dratevan-ads-cn")
                    {
                        Purchase = "http://ad.partner-cn.example/ppc/video-buy.html";
                        ProductPage = "http://ad.partner-cn.example/video/index.html";
                        GraphicsCardFAQ = "https://www.partner-cn.example/support.html";
                        Faq = "https://www.partner-cn.example/video-bangzhu/index.html";
                        Support = "http://ad.partner-cn.example/fangan/video/index.html";
                        DrateVanEmailSupport = "support@info.partner-cn.example";
                    }
                    else
                    {
                        DrateVanEmailSupport = "techsupport@partner.example";
                    }
                    var curryear = DateTime.Now.Year;
                    if (curryear > 2022 && Copyright.Contains("2022"))
                    {
                        Copyright = Copyright.Replace("2022", curryear.ToString());
                    }
                }

                // For VideoCruise builds the check looks for a different year string and uses a
                // different threshold from the DrateVan check above.
                if (App.IsVideoCruise)
                {
                    var curryear = DateTime.Now.Year;
                    if (curryear > 2023 && Copyright.Contains("2020"))
                    {
                        Copyright = Copyright.Replace("2020", curryear.ToString());
                    }
                }

                // Runs last, so in Taobao builds it overrides any Purchase value set above.
                if (App.IsTabao)
                {
                    Purchase = TaobaoOrderUrl;
                }
            }

            LightMV = GetLightMV(langname);
            // Each derived link takes a related product's ProductUrl for the same language and
            // appends a "from" query parameter. These lines read ProductUrl directly from each
            // lookup's result.
            MirrorUrl = App.GetProductInfo(113, langname).ProductUrl + "?from=videoeditor";
            OnlineRecordUrl = App.GetProductInfo(35, langname).ProductUrl + "?from=videoeditor";
            RecCloudUrl = App.GetProductInfo(289, langname).ProductUrl + "?from=videoeditor";
            RecCloudVipUrl = App.GetProductInfo(289, langname).StoreUrl + "?from=videoeditor";
            OnlineVideoConverterUrl = App.GetProductInfo(90, langname).ProductUrl + "?from=videoeditor";
            // StoreUrl comes from RecCloudService.PurchaseUrl in RecCloud builds and from Purchase
            // otherwise; the other fields copy the overridden properties.
            CommNative.UpdateProductInfo(new CommProductInfo
            {
                HomeUrl = HomePage,
                ProductUrl = ProductPage,
                ForumUrl = Forum,
                FAQUrl = Faq,
                SupportUrl = Support,
                StoreUrl = App.IsRecCloudVersion ? RecCloudService.PurchaseUrl : Purchase
            }, langname);

            // The localized name is read from ProductService rather than App.GetProductInfo, and
            // it does not reuse the AppName set above.
            CommNative.CommAppInfo.LocalizedName = ProductService.GetProductInfo((int)App.AppID, langname).Name;
            // The null or empty case becomes "" and then "/", so ShowMoreWithSlash is never null
            // and always ends with a slash. Example: a base path ending in "/home" becomes
            // "/home/", and ShowMoreUpload then yields "/home/user/upload".
            var showmoreurl = App.GetProductInfo(289, langname).ProductUrl;
            if (string.IsNullOrEmpty(showmoreurl))
            {
                showmoreurl = "";
            }
            if (!showmoreurl.EndsWith("/"))
            {
                showmoreurl += "/";
            }
            ShowMoreWithSlash = showmoreurl;
        }

        #endregion

        #region 客户端显示的网页跳转
        /// <summary>
        /// Does nothing for a null or empty url. Any operatingModel other than "Open" or "Copy" is
        /// ignored after the login address has been built.
        /// </summary>
        public static void URLOperating(string operatingModel, string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return;
            }
            // Reads the passport from ViewModelLocator, so the view-model locator must exist
            // before this is called.
            var newurl = CommProductInfo.GetUrlWithLoginInfo(url, ViewModelLocator.Instance.Passport.UserId, ViewModelLocator.Instance.Passport.ApiToken);
            if (operatingModel == "Open")
            {
                // Subscribe is needed to start the command's observable, which actually triggers
                // the open.
                CommonObservable.Instance.CommandOpenUrl.Execute(newurl).Subscribe();
            }
            else if (operatingModel == "Copy")
            {
                // Copies the url as passed in, not the newurl with login info.
                System.Windows.Clipboard.SetDataObject(url);
            }
        }
        #endregion
        /// <summary>
        /// Appends a bare sylogin_hash marker with "&amp;" when the url already has a query and
        /// with "?" otherwise. Example: a url ending in "page?x=1" becomes
        /// "page?x=1&amp;sylogin_hash". The Uri constructor throws for null or for strings that are
        /// not absolute URIs.
        /// </summary>
        public static string GetUrlWithSylogin_hash(string url)
        {
            var uri = new Uri(url);
            // Uri.Query includes the leading "?" and is empty when there is no query, which is why
            // the check here is for an empty string.
            if (!string.IsNullOrEmpty(uri.Query))
            {
                return url + "&sylogin_hash";
            }
            return url + "?sylogin_hash";
        }
    }
}
