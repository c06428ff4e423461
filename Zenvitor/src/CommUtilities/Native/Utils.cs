using Zenvitor.Infrastructure.Extension;

namespace Zenvitor.CommUtilities.Native
{
    public static class Utils
    {
        /// <summary>Opens a purchase or product page in the default browser.</summary>
        public static void OpenPurcheUrl(string url) => url.OpenUrl();
    }
}
