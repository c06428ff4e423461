using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ServiceStack;

namespace Zenvitor.VideoEditor.Model
{
    /// <summary>
    /// The files a project lives in. A .ve file holds the project (OutputMedia) as the JSON that
    /// JsonExtension.JsonToString writes and JsonFromString reads. The crash cache holds the
    /// ServiceStack JSON of Tuple(project path, project JSON), which
    /// Startup.HandleCrashedCacheProject reads back. No WPF types here.
    /// </summary>
    public static class ProjectFile
    {
        public const string Extension = ".ve";

        public const string CrashedCacheName = "Zenvitor.VideoEditor.CrashedCacheProject";

        public static string Read(string path)
        {
            return File.ReadAllText(path, Encoding.UTF8);
        }

        /// <summary>
        /// Writes a temporary file next to <paramref name="path"/> first, so a failed write leaves
        /// the previous file intact.
        /// </summary>
        public static void Write(string path, string json)
        {
            var temp = path + ".tmp";
            File.WriteAllText(temp, json, Encoding.UTF8);
            File.Copy(temp, path, true);
            File.Delete(temp);
        }

        public static void WriteCrashCache(string cachePath, string projectPath, string json)
        {
            Write(cachePath, Tuple.Create(projectPath ?? string.Empty, json).ToJson());
        }

        /// <summary>
        /// Newest first, existing files only, each path once. Setting.Recent keeps the newest last.
        /// </summary>
        public static List<string> RecentFirst(IEnumerable<string> recent)
        {
            return (recent ?? Enumerable.Empty<string>()).Reverse().Where(File.Exists)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// The frame size for a new project named by its ratio, such as "16_9.ve": the shorter
        /// side is 720, so 16_9 gives 1280x720, 9_16 gives 720x1280 and 21_9 gives 1680x720.
        /// Anything unreadable gives 1280x720.
        /// </summary>
        public static void GetRenderingSize(string ratioName, out double width, out double height)
        {
            width = 1280;
            height = 720;
            var parts = Path.GetFileNameWithoutExtension(ratioName ?? string.Empty).Split('_');
            if (parts.Length == 2 && int.TryParse(parts[0], out var w) && int.TryParse(parts[1], out var h) && w > 0 && h > 0)
            {
                var scale = 720.0 / Math.Min(w, h);
                width = Math.Round(w * scale);
                height = Math.Round(h * scale);
            }
        }

        /// <summary>
        /// Adds ".ve" unless the path already ends with it.
        /// </summary>
        public static string WithExtension(string path)
        {
            return path.EndsWith(Extension, StringComparison.OrdinalIgnoreCase) ? path : path + Extension;
        }
    }
}
