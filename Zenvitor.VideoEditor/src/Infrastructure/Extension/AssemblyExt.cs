/*
 * Reads descriptive metadata from an assembly. The text properties take the first matching
 * assembly-level attribute through GetAssemblyAttribute. If that attribute is absent, Title falls
 * back to the file name and the others return an empty string. Version trims the version to a
 * chosen number of parts, parsing FullName when no Version object exists, and GetDirectory derives
 * the folder from Location.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Zenvitor.VideoEditor.Infrastructure.Extension
{
    internal static class AssemblyExt
    {
        /// <summary>
        /// Location is empty for an assembly loaded from bytes, and then the file-name fallback
        /// yields an empty string too.
        /// </summary>
        public static string Title(this Assembly assembly) => assembly.GetAssemblyAttribute<AssemblyTitleAttribute>()?.Title ?? System.IO.Path.GetFileNameWithoutExtension(assembly.Location);

        public static string Version(this Assembly assembly, int separatorCount = 3)
        {
            var version = assembly.GetName().Version;
            if (version != null)
                return version.ToString(separatorCount + 1);
            separatorCount++;//输出一个点之后的值：查找指定版本过程中，查找到的标准版本号为特定的4个,比如3.0.1.0,3.0.0.0,最多到0.0.0.0为止，但是自定义的版本号可以缺失后面的部分
            var fullName = assembly.FullName.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);//FullName可能是缺失最后的.0的标准格式，也可能是缺失了后面所有的.0
            if (fullName.Length < 2)
                return "unknown";
            // The second comma segment of FullName, minus its "Version=" prefix, is split on dots.
            // The loop also stops at the last segment, so "3.0.1" with the default count (4 after
            // the increment) stays "3.0.1", while a count of 1 gives "3.0".
            var nameSegments = fullName[1].Replace("Version=", string.Empty).Trim().Split('.');
            var shortName = nameSegments[0];
            for (var i = 1; i < separatorCount && i < nameSegments.Length; i++)
                shortName += $".{nameSegments[i]}";
            return shortName;
        }

        public static string FileVersion(this Assembly assembly) => assembly.GetAssemblyAttribute<AssemblyFileVersionAttribute>()?.Version ?? string.Empty;

        public static string InformationalVersion(this Assembly assembly) => assembly.GetAssemblyAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? string.Empty;

        public static string Description(this Assembly assembly) => assembly.GetAssemblyAttribute<AssemblyDescriptionAttribute>()?.Description ?? string.Empty;

        public static string Product(this Assembly assembly) => assembly.GetAssemblyAttribute<AssemblyProductAttribute>()?.Product ?? string.Empty;

        public static string Copyright(this Assembly assembly) => assembly.GetAssemblyAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? string.Empty;

        public static string Company(this Assembly assembly) => assembly.GetAssemblyAttribute<AssemblyCompanyAttribute>()?.Company ?? string.Empty;

        public static string Trademark(this Assembly assembly) => assembly.GetAssemblyAttribute<AssemblyTrademarkAttribute>()?.Trademark ?? string.Empty;

        public static string GetDirectory(this Assembly assembly)
        {
            var location = assembly.Location;
            // Everything before the last backslash is kept, so "C:\Tools\x.dll" gives "C:\Tools".
            return location?.Substring(0, location.LastIndexOf('\\')) ?? string.Empty;
        }

        public static TAttribute GetAssemblyAttribute<TAttribute>(this Assembly assembly) where TAttribute : Attribute
        {
            var attributes = assembly.GetCustomAttributes(typeof(TAttribute), true).OfType<Attribute>().ToArray();
            // When there are no matches, default(TAttribute) is null because of the class
            // constraint, and callers rely on this for their ?. fallbacks.
            return attributes.Length == 0 ? default(TAttribute) : attributes[0] as TAttribute;
        }

        public static string GetAssemblyAttributeValue(this Assembly assembly, Type attribute, string property)
        {
            var attributes = assembly.GetCustomAttributes(attribute, true).OfType<Attribute>().ToArray();
            if (attributes.Length == 0)
                return string.Empty;
            var attr = attributes[0];
            // The property is found by name on the attribute's runtime type. A missing property or
            // a null value both end in an empty string.
            var prop = attr?.GetType().GetProperty(property);
            var val = prop?.GetValue(attr, null)?.ToString();
            return val ?? string.Empty;
        }
    }
}
