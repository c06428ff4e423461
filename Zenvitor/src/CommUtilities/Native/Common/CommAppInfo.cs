namespace Zenvitor.CommUtilities.Native.Common
{
    public enum enumExtendType
    {
        None = 0,
        TextAudioConvert = 1
    }

    /// <summary>The running application as the shared layer knows it.</summary>
    public class CommAppInfo
    {
        public short AppID { get; set; }

        public string Name { get; set; }

        public string LocalizedName { get; set; }

        public string AppType { get; set; }

        public string AppVersion { get; set; }

        /// <summary>Long language name, e.g. "English" or "ChineseSimplified".</summary>
        public string Language { get; set; }

        public enumExtendType ExtendType { get; set; }

        /// <summary>Id of this installation for the current user; CommNative.Init fills it.</summary>
        public string GUID { get; set; }
    }
}
