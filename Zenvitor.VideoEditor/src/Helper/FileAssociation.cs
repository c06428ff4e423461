/*
 * Builds, once per process, the extension lists and the '|'-separated filter strings that file
 * dialogs take, all from the label/pattern pair arrays below. The private constructor walks each
 * array in pairs. It splits and lowercases the patterns, sorts them, and joins them into a
 * combined "Supported Files" entry, one entry per group and a final "All Files" entry. Nothing is
 * computed until Instance is first read, and after that the values are only read.
 */
using System;
using System.Linq;
using Zenvitor.Infrastructure.Extension;

namespace Zenvitor.VideoEditor.Helper
{
    class FileAssociation
    {
        public const string RegHead = "Zenvitor.VideoEditor.Pro"; // to be unique id

        /// <summary>
        /// These are static but are assigned in the private constructor, so each stays null until
        /// Instance has been read once. They hold the raw uppercase pattern lists.
        /// </summary>
        public static string VideoFiles, AudioFiles, ImageFiles, SubtitleFiles;

        #region Singleton
        /// <summary>
        /// ExecutionAndPublication means that concurrent first reads of Instance run the
        /// constructor only once, and every caller gets the same object.
        /// </summary>
        private static readonly Lazy<FileAssociation> LazyInstance = new Lazy<FileAssociation>(() => new FileAssociation(), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

        public static FileAssociation Instance => FileAssociation.LazyInstance.Value;
        #endregion

        /// <summary>
        /// Entries alternate between a label and a semicolon-separated pattern list, so odd indices
        /// are patterns. The constructor's fixed indices 1, 3, 5 and 7 depend on these four pairs
        /// staying in this order.
        /// </summary>
        private static readonly string[] MediaFormatsArray =
        {
            "Video files", "*.GIF;*.MP4;*.AVI;*.3GP;*.ASF;*.MOV;*.F4V;*.MPEG;*.MPG;*.TS;*.MTS;*.MKV;*.WMV;*.WEBM;*.FLV;*.MXF",
            "Audio files", "*.AAC;*.AC3;*.FLAC;*.M4A;*.MP2;*.MP3;*.WAV",
            "Image files", "*.BMP;*.JPG;*.PNG;*.TIF;*.JPEG;*.TIFF;*.HEIC",
            "Subtitle files", "*.ASS;*.SRT",
        };

        private static readonly string[] ImageFormatsArray =
        {
            "BMP Files", "*.bmp;*.dib;*.rle",
            "GIF Files", "*.gif",
            "JPEG Files", "*.jpeg;*.jpe;*.jpg;*.jfif;*.exif",
            "PNG Files", "*.png",
            "TIFF Files", "*.tiff;*.tif",
            "WMPhoto Files", "*.wdp;*.jxr",
            "ICO Files", "*.ico;*.icon",
            "Heic Files", "*.heic",
        };

        internal static readonly string[] ProjectFormatsArray =
        {
            "Project Files", "*.ve",
        };

        /// <summary>
        /// Commas separate these patterns, but the constructor splits on both ';' and ',' and still
        /// gets "*.ASS" and "*.SRT".
        /// </summary>
        private static readonly string[] SubtitleFormatsArray =
        {
            "Subtitle Files", "*.ASS,*.SRT",
        };

        private FileAssociation()
        {
            // This resolves to "All Files(*.*)|*.*", which is appended as the last entry of every
            // full filter.
            FilterAny = $"{"All Files"}({"*.*"})|*.*";

            VideoFiles = MediaFormatsArray[1];
            AudioFiles = MediaFormatsArray[3];
            ImageFiles = MediaFormatsArray[5];
            SubtitleFiles = MediaFormatsArray[7];

            // Flattens every pattern of every group into one list, lowercased and sorted ignoring
            // case. Duplicates are not removed.
            FormatsMedia = MediaFormatsArray.GroupEvery(2).SelectMany(strings => strings[1].Split(";,".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
                .Select(s => s?.ToLowerInvariant()).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToArray();
            // The shape is "Supported Files(p1;p2;...)|p1;p2;...", with the same list used in the
            // label and in the filter.
            FilterMediaAll = $"{"Supported Files"}({string.Join(";", FormatsMedia)})|{string.Join(";", FormatsMedia)}";
            // Builds one "Label(patterns)|patterns" entry per pair and sorts the entries by text,
            // ignoring case. "Audio files" therefore precedes "Video files" whatever the array
            // order.
            var mediaFormatsGroup = MediaFormatsArray.GroupEvery(2).Select(strings => $"{strings[0]}({strings[1]?.ToLowerInvariant()})|{strings[1]?.ToLowerInvariant()}").OrderBy(s => s, StringComparer.OrdinalIgnoreCase);
            // The open-dialog filter is the combined entry passed to StartWith, then the per-group
            // entries, then FilterAny, all joined with '|'.
            FilterMedia = string.Join("|", mediaFormatsGroup.StartWith(FilterMediaAll).Concat(new[] { FilterAny }));
            // Has the same per-group entries and FilterAny as FilterMedia but no combined entry.
            FilterMediaSaveAs = string.Join("|", MediaFormatsArray.GroupEvery(2).Select(strings => $"{strings[0]}({strings[1]?.ToLowerInvariant()})|{strings[1]?.ToLowerInvariant()}").OrderBy(s => s, StringComparer.OrdinalIgnoreCase).Concat(new[] { FilterAny }));

            FormatsImage = ImageFormatsArray.GroupEvery(2).SelectMany(strings => strings[1].Split(";,".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)).Select(s => s.ToLowerInvariant()).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToArray();
            FilterImageAll = $"{"Supported Files"}({string.Join(";", FormatsImage)})|{string.Join(";", FormatsImage)}";
            var imageFormatsGroup = ImageFormatsArray.GroupEvery(2).Select(strings => $"{strings[0]}({strings[1]?.ToLowerInvariant()})|{strings[1]?.ToLowerInvariant()}").OrderBy(s => s, StringComparer.OrdinalIgnoreCase);
            FilterImage = string.Join("|", imageFormatsGroup.StartWith(FilterImageAll).Concat(new[] { FilterAny }));
            FilterImageSaveAs = string.Join("|", ImageFormatsArray.GroupEvery(2).Select(strings => $"{strings[0]}({strings[1]?.ToLowerInvariant()})|{strings[1]?.ToLowerInvariant()}").OrderBy(s => s, StringComparer.OrdinalIgnoreCase).Concat(new[] { FilterAny }));

            // Trace: "*.ASS,*.SRT" splits into "*.ASS" and "*.SRT", which become
            // {"*.ass","*.srt"}. FilterSubtitleAll is then "Supported
            // Files(*.ass;*.srt)|*.ass;*.srt".
            FormatsSubtitle = SubtitleFormatsArray.GroupEvery(2).SelectMany(strings => strings[1].Split(";,".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)).Select(s => s.ToLowerInvariant()).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToArray();
            FilterSubtitleAll = $"{"Supported Files"}({string.Join(";", FormatsSubtitle)})|{string.Join(";", FormatsSubtitle)}";
            var subtitleFormatsGroup = SubtitleFormatsArray.GroupEvery(2).Select(strings => $"{strings[0]}({strings[1]?.ToLowerInvariant()})|{strings[1]?.ToLowerInvariant()}").OrderBy(s => s, StringComparer.OrdinalIgnoreCase);
            FilterSubtitle = string.Join("|", subtitleFormatsGroup.StartWith(FilterSubtitleAll).Concat(new[] { FilterAny }));

            FormatsProject = ProjectFormatsArray.GroupEvery(2).SelectMany(strings => strings[1].Split(";,".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)).Select(s => s.ToLowerInvariant()).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToArray();
            var projectFormatsGroup = ProjectFormatsArray.GroupEvery(2).Select(strings => $"{strings[0]}({strings[1]?.ToLowerInvariant()})|{strings[1]?.ToLowerInvariant()}").OrderBy(s => s, StringComparer.OrdinalIgnoreCase);
            // The combined entry is built inline instead of being stored in a property. With one
            // pattern it is "Supported Files(*.ve)|*.ve".
            FilterProject = string.Join("|", projectFormatsGroup.StartWith($"{"Supported Files"}({string.Join(";", FormatsProject)})|{string.Join(";", FormatsProject)}").Concat(new[] { FilterAny }));
        }

        public string FilterAny { get; }

        public string FilterMediaAll { get; }
        public string[] FormatsMedia { get; }
        public string FilterMedia { get; }
        public string FilterMediaSaveAs { get; }

        public string[] FormatsSubtitle { get; }
        public string FilterSubtitleAll { get; }
        public string FilterSubtitle { get; }

        public string FilterImageAll { get; }
        public string[] FormatsImage { get; }
        public string FilterImage { get; }
        public string FilterImageSaveAs { get; }

        public string[] FormatsProject { get; }
        public string FilterProject { get; }
    }
}
