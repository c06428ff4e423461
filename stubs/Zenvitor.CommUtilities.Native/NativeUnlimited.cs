// Stand-in for the licence check of Zenvitor.CommUtilities.Native (Unlimited): no licence is found, so the check always refuses.
namespace Zenvitor.CommUtilities.Native.Unlimited
{
    public static class NativeUnlimited
    {
        /// <summary>
        /// True only when a licensing launcher started the app; it never does here.
        /// </summary>
        public static bool LaunchedByUnlimited => false;

        public static string AuthorizedAppLanguage => null;

        public static bool AuthorizeCheck(bool showUI, object owner) => false;
    }
}
