// Stand-in for the account pages of Zenvitor.CommUtilities.Native (sign-in, purchase and activation need its server): they open nothing.
namespace Zenvitor.CommUtilities.Native
{
    /// <summary>
    /// Sign-in, purchase, activation and renewal pages. Their server is not available, so none
    /// opens and the account stays signed out and unpaid.
    /// </summary>
    public static class Account
    {
        public static void SetPurchaseType()
        {
        }

        public static void LoginPage(int page)
        {
        }

        public static void DisplayActive()
        {
        }

        public static void DisplayOrder(string sourceFrom, int productType = 0)
        {
        }

        public static void DisplayRenew(string sourceFrom)
        {
        }

        public static void ShowExchangeCodeWindow()
        {
        }
    }
}
