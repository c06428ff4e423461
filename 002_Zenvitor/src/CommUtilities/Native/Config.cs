using System.Globalization;

namespace Zenvitor.CommUtilities.Native
{
    public static class Config
    {
        /// <summary>Fallback API hosts for HttpConfig.SetSpareDomains; this build ships none.</summary>
        public static string[] Domains { get; } = new string[0];

        /// <summary>Whether Windows is set to the mainland China region.</summary>
        public static bool? IsChineseRegion => string.Equals(RegionInfo.CurrentRegion.TwoLetterISORegionName, "CN", System.StringComparison.OrdinalIgnoreCase);
    }
}
