// Stand-in for the update check and ads of Zenvitor.CommUtilities.Native (their server is not available): no update is found, no ad runs.
using System.Threading.Tasks;
using System.Windows;

namespace Zenvitor.CommUtilities.Native
{
    public static class Updater
    {
        /// <summary>
        /// Background check at start-up: finds nothing and says nothing.
        /// </summary>
        public static void CheckSilent()
        {
        }

        /// <summary>
        /// Check asked for by the user: reports that the update server cannot be reached.
        /// </summary>
        public static void Check()
        {
            MessageBox.Show("The update server is not available, so no update can be checked for.", "Zenvitor",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    public static class AdvertisementService
    {
        public static Task RunActiveExeAsync() => Task.CompletedTask;
    }
}
