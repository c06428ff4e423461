using System;
using System.Drawing;
using System.IO;
using Zenvitor.CommUtilities.Native.Common;

namespace Zenvitor.CommUtilities.Native
{
    /// <summary>Addresses of the product's web pages.</summary>
    public class CommProductInfo
    {
        public string HomeUrl { get; set; }

        public string ProductUrl { get; set; }

        public string ForumUrl { get; set; }

        public string FAQUrl { get; set; }

        public string SupportUrl { get; set; }

        public string StoreUrl { get; set; }

        /// <summary>The address with the signed-in user's id and token added; unchanged when nobody is signed in.</summary>
        public static string GetUrlWithLoginInfo(string url, string userId, string apiToken)
        {
            // When any piece is missing, the address comes back as given, null included.
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(apiToken)) return url;
            // The parameters must go before the '#'. For example, "page?x=1#top" with user "u" and
            // token "t" gives "page?x=1&user_id=u&api_token=t#top".
            var fragmentIndex = url.IndexOf('#');
            var fragment = fragmentIndex >= 0 ? url.Substring(fragmentIndex) : string.Empty;
            var address = fragmentIndex >= 0 ? url.Substring(0, fragmentIndex) : url;
            // Both values are escaped, so an '&' or '=' inside them cannot split or add
            // parameters.
            return address + (address.Contains("?") ? "&" : "?")
                + "user_id=" + Uri.EscapeDataString(userId) + "&api_token=" + Uri.EscapeDataString(apiToken) + fragment;
        }
    }

    /// <summary>The main window as the shared layer knows it.</summary>
    public class CommWindowInfo
    {
        public Icon Icon { get; set; }

        public IntPtr Handle { get; set; }
    }

    /// <summary>Application, product and window information shared by the maker's libraries.</summary>
    public static class CommNative
    {
        private const string InstallIdFile = "install.id";

        public static CommAppInfo CommAppInfo { get; private set; }

        public static CommProductInfo CommProductInfo { get; private set; }

        public static CommWindowInfo CommWindowInfo { get; private set; } = new CommWindowInfo();

        private static string _dataDirectory;

        /// <summary>dataDirectory holds the installation id; null means Config.UserAppDataPath.</summary>
        public static void Init(CommAppInfo appInfo, CommProductInfo productInfo, CommWindowInfo windowInfo, string dataDirectory)
        {
            if (appInfo == null) throw new ArgumentNullException(nameof(appInfo));
            // _dataDirectory must be set before LoadInstallId runs on the next line.
            _dataDirectory = dataDirectory ?? Config.UserAppDataPath;
            // A GUID supplied by the caller wins over the stored installation id.
            appInfo.GUID = string.IsNullOrEmpty(appInfo.GUID) ? LoadInstallId() : appInfo.GUID;
            CommAppInfo = appInfo;
            CommProductInfo = productInfo ?? new CommProductInfo();
            CommWindowInfo = windowInfo ?? new CommWindowInfo();
        }

        /// <summary>Replaces the application information (e.g. after a language change), keeping the installation id.</summary>
        public static void UpdateAppInfo(CommAppInfo appInfo)
        {
            if (appInfo == null) return;
            // The previous id is kept. The id file is read only once Init has set a directory,
            // because Path.Combine would throw on null.
            if (string.IsNullOrEmpty(appInfo.GUID)) appInfo.GUID = CommAppInfo?.GUID ?? (_dataDirectory != null ? LoadInstallId() : null);
            CommAppInfo = appInfo;
        }

        public static void UpdateProductInfo(CommProductInfo productInfo, string language)
        {
            if (productInfo == null) return;
            CommProductInfo = productInfo;
            // The language is written into the current application information in place. It is
            // ignored before Init.
            if (CommAppInfo != null && !string.IsNullOrEmpty(language)) CommAppInfo.Language = language;
        }

        public static void Dispose()
        {
            // After this, UpdateAppInfo reloads the id from the file, since _dataDirectory stays
            // set.
            CommAppInfo = null;
            CommProductInfo = null;
            // CommWindowInfo is never null; an empty instance replaces the old one.
            CommWindowInfo = new CommWindowInfo();
        }

        /// <summary>
        /// Reads the saved id, or creates and saves a new one. Unreadable or unparsable content is
        /// replaced. On IO or access errors a fresh id is returned unsaved, so it changes next run.
        /// </summary>
        private static string LoadInstallId()
        {
            var file = Path.Combine(_dataDirectory, InstallIdFile);
            try
            {
                // Parsing and re-formatting gives every stored id the same text form.
                if (File.Exists(file) && Guid.TryParse(File.ReadAllText(file).Trim(), out var saved)) return saved.ToString();
                var id = Guid.NewGuid().ToString();
                Directory.CreateDirectory(_dataDirectory);
                File.WriteAllText(file, id);
                return id;
            }
            catch (IOException)
            {
                return Guid.NewGuid().ToString();
            }
            catch (UnauthorizedAccessException)
            {
                return Guid.NewGuid().ToString();
            }
        }
    }
}
