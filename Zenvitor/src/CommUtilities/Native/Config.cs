using System;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace Zenvitor.CommUtilities.Native
{
    public static class Config
    {
        /// <summary>Fallback API hosts for HttpConfig.SetSpareDomains; this build ships none.</summary>
        public static string[] Domains { get; } = new string[0];

        /// <summary>Whether Windows is set to the mainland China region.</summary>
        public static bool? IsChineseRegion => string.Equals(RegionInfo.CurrentRegion.TwoLetterISORegionName, "CN", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The running product's folder under the user's roaming data, created when missing:
        /// "Zenvitor Video Editor.exe" gives %APPDATA%\Zenvitor\VideoEditor.
        /// </summary>
        public static string UserAppDataPath
        {
            get
            {
                var product = (Assembly.GetEntryAssembly()?.GetName().Name ?? string.Empty).Replace(" ", string.Empty);
                if (product.StartsWith("Zenvitor", StringComparison.OrdinalIgnoreCase)) product = product.Substring("Zenvitor".Length).TrimStart('.');
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zenvitor", product.Length > 0 ? product : "Common");
                Directory.CreateDirectory(path);
                return path;
            }
        }
    }
}
