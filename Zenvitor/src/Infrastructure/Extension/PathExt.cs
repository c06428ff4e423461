using System;
using System.IO;
using System.Linq;

namespace Zenvitor.Infrastructure.Extension
{
    public static class PathExt
    {
        /// <summary>
        /// directory\fileName.extension with invalid file-name characters replaced by '_'; the directory is created.
        /// With a duplicateFormat such as "{0}({1})" an existing file gets the first free number; with null it is reused.
        /// </summary>
        public static string GetValidPath(string directory, string fileName, string extension, string duplicateFormat)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var name = new string((fileName ?? string.Empty).Select(c => invalid.Contains(c) ? '_' : c).ToArray());
            var ext = string.IsNullOrEmpty(extension) ? string.Empty : "." + extension.TrimStart('.');
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, name + ext);
            for (int i = 1; duplicateFormat != null && File.Exists(path); i++)
            {
                path = Path.Combine(directory, string.Format(duplicateFormat, name, i) + ext);
            }
            return path;
        }

        /// <summary>A new unique file name in the user's temp folder, e.g. GetTempFilePath(".png").</summary>
        public static string GetTempFilePath(string extension)
        {
            var ext = string.IsNullOrEmpty(extension) ? string.Empty : "." + extension.TrimStart('.');
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ext);
        }
    }
}
