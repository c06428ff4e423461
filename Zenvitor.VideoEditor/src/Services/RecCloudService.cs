// Stand-in for the app's RecCloud account service (the RecCloud server is not available): no account, no space, no download right.
using System.Threading.Tasks;
using Zenvitor.CommUtilities.Services.RecCloud;

namespace Zenvitor.VideoEditor.Services
{
    /// <summary>
    /// RecCloud membership and storage of the signed-in user. The server cannot be reached, so
    /// the user is never a member, has no space and may not download cloud materials; the web
    /// addresses are unknown and left empty.
    /// </summary>
    public static class RecCloudService
    {
        public static bool IsActive => false;

        public static string PurchaseUrl => "";

        public static string VideosUrl => "";

        public static void RefreshAccountInfo(string apiToken, string userId, bool force)
        {
        }

        public static Task<bool> CheckAccountSpace(string apiToken, string userId, string filePath = null) => Task.FromResult(false);

        /// <summary>
        /// "" means the uploaded file was not found in the cloud.
        /// </summary>
        public static Task<string> CheckFile(string apiToken, string userId, string filePath) => Task.FromResult("");

        public static Task<bool> JudgeDownload(bool showTip) => Task.FromResult(false);

        public static RecCloudUploader CreateRecCloudUploader() => new RecCloudUploader();
    }
}
