// Stand-in for the Passport sign-in service of Zenvitor.CommUtilities.Native (its server is not available): never signed in, not activated.
using System;
using System.Collections.Generic;
using System.Windows;

namespace Zenvitor.CommUtilities.Native.Passport
{
    public delegate void PassportAccountWillExpire(Passport sender, int days);

    public delegate void PassportPurchased(OrderInfo orderInfo, string sourceFrom);

    /// <summary>
    /// Account and VIP state of the signed-in user. No one can sign in here, so the user is
    /// never logged in nor active and none of the events is ever raised.
    /// </summary>
    public class Passport
    {
        private readonly List<string> limits = new List<string>();

        public static Passport Instance { get; } = new Passport();

        public static void UIInit(IntPtr handle, bool showUI = true)
        {
        }

        public event PassportAccountWillExpire OnPassportAccountWillExpire;

        public event EventHandler OnPassportActivatedStatusChanged;

        public event EventHandler OnPassportLoginedStatusChanged;

        public event PassportPurchased OnPassportPurchased;

        public bool IsLogin => false;

        public bool IsActive => false;

        public bool IsLifeTime => false;

        public string UserId => "";

        public string Email => "";

        public string ApiToken => "";

        public string ExpireDate => "";

        /// <summary>
        /// Speech/text conversion seconds left on the account: none without an account.
        /// </summary>
        public int Duration => 0;

        public void RefreshVipInfoFromServer()
        {
        }

        /// <summary>
        /// Keeps the localized texts listing the limits of an unactivated copy.
        /// </summary>
        public void InitLimited(List<string> texts)
        {
            limits.Clear();
            limits.AddRange(texts);
        }

        /// <summary>
        /// Tells the user the copy is not activated and lists its limits. With allowContinue the user
        /// may go on with the limited version (true) or stop (false); otherwise it only informs and
        /// returns false.
        /// </summary>
        public bool ShowLimitedWindow(bool allowContinue, Window owner)
        {
            owner = owner ?? Application.Current?.MainWindow;
            var text = "This copy is not activated.\n\n" + string.Join("\n", limits);
            if (!allowContinue)
            {
                Show(owner, text, MessageBoxButton.OK);
                return false;
            }
            return Show(owner, text + "\n\nContinue with these limits?", MessageBoxButton.YesNo) == MessageBoxResult.Yes;
        }

        public void ShowSoftIdWindow()
        {
        }

        private static MessageBoxResult Show(Window owner, string text, MessageBoxButton buttons)
        {
            return owner != null
                ? MessageBox.Show(owner, text, "Zenvitor", buttons, MessageBoxImage.Information)
                : MessageBox.Show(text, "Zenvitor", buttons, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// A completed purchase; none happens here.
    /// </summary>
    public class OrderInfo
    {
        public Dictionary<object, object> ToDict() => new Dictionary<object, object>();
    }
}
