/*
 * Builds the data for an about view once, in the constructor. It takes the version and revision
 * from App, picks a group number by product ID and sets ShowWechat from the build flags and UI
 * language. The expiry text comes from the passport and is swapped for localized text on lifetime
 * or unactivated licenses. OpenLink hands its parameter, as a string, to the shared open-URL
 * command. Values are not refreshed after construction.
 */
using Zenvitor.VideoEditor.Helper;
using Zenvitor.VideoEditor.Localization.Helper;
using Zenvitor.VideoEditor.ViewModel;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using ReactiveUI.Fody.Helpers;
using System;
using System.Reactive.Linq;
using System.Windows;

namespace Zenvitor.VideoEditor.Model
{
    class About
    {
        public string QQGroupNumber { get; set; }

        public bool UseLogoAbout { get; set; }

        [Reactive]
        public string ExpireDate { get; set; }

        public bool ShowWechat { get; set; }

        public string Version { get; set; } = "1.0.0";

        public string Revision { get; set; } = "0";

        public ReactiveCommand OpenLink { get; } = new ReactiveCommand();

        public About()
        {
            Version = App.VersionLong;
            Revision = App.VersionRevision;
            // The WeChat entry shows only in builds that are neither OEM nor Evritra, and only
            // when the UI language is "zh".
            ShowWechat = !App.IsOEM && !App.IsEvritra && LanguageManager.Instance.Language == "zh";
            // Product IDs other than these two leave QQGroupNumber null.
            if (App.AppID == Zenvitor.CommUtilities.Native.Common.enumProductID.VideoEditorPro)
            {
                QQGroupNumber = "100000001";
            }
            else if (App.AppID == Zenvitor.CommUtilities.Native.Common.enumProductID.BeeCut)
            {
                QQGroupNumber = "100000002";
            }
            // The raw date is set first and then may be overwritten. Lifetime is checked before
            // activation, so a lifetime passport shows the lifetime text even when it is not
            // activated.
            ExpireDate = ViewModelLocator.Instance.Passport.ExpiredDate;
            if (ViewModelLocator.Instance.Passport.IsLifeTime)
            {
                ExpireDate = LanguageManager.Instance["LifeTime"];
            }
            else if (!ViewModelLocator.Instance.Passport.IsActivated)
            {
                ExpireDate = LanguageManager.Instance["LimitedType"];
            }

            OpenLink.Subscribe(async p =>
            {
                // A null parameter becomes an empty string through Convert.ToString.
                await CommonObservable.Instance.CommandOpenUrl.Execute(Convert.ToString(p));
            });
        }
    }
}
