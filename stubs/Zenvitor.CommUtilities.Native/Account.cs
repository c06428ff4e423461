// Stand-in for the account pages of Zenvitor.CommUtilities.Native (sign-in, purchase and activation need its server): each says the server cannot be reached.
using System.Windows;

namespace Zenvitor.CommUtilities.Native
{
    /// <summary>
    /// Sign-in, purchase, activation and renewal pages. Their server is not available, so each
    /// page only tells the user so, and the account stays signed out and unpaid.
    /// </summary>
    public static class Account
    {
        public static void SetPurchaseType()
        {
        }

        public static void LoginPage(int page)
        {
            Unavailable("Signing in");
        }

        public static void DisplayActive()
        {
            Unavailable("Activation");
        }

        public static void DisplayOrder(string sourceFrom, int productType = 0)
        {
            Unavailable("Buying VIP");
        }

        public static void DisplayRenew(string sourceFrom)
        {
            Unavailable("Renewing VIP");
        }

        public static void ShowExchangeCodeWindow()
        {
            Unavailable("Redeeming a code");
        }

        private static void Unavailable(string what)
        {
            var text = what + " needs the Zenvitor account server, which cannot be reached.";
            var owner = Application.Current?.MainWindow;
            if (owner != null)
                MessageBox.Show(owner, text, "Zenvitor", MessageBoxButton.OK, MessageBoxImage.Information);
            else
                MessageBox.Show(text, "Zenvitor", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
