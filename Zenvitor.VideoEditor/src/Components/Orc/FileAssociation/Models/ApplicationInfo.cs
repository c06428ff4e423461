using System.Collections.Generic;
using System.IO;

namespace Zenvitor.VideoEditor.Components.Orc.FileAssociation.Models
{
    /// <summary>
    /// What the shell needs to know about the application: its ProgID (Name), shown title, exe,
    /// icon, and the extensions it opens.
    /// </summary>
    internal class ApplicationInfo
    {
        public ApplicationInfo(string company, string name, string title, string location, string iconPath, bool registerForAllUsers)
        {
            Company = company;
            Name = name;
            Title = title;
            Location = location;
            IconPath = iconPath;
            RegisterForAllUsers = registerForAllUsers;
        }

        public string Company { get; }

        /// <summary>ProgID, e.g. "Zenvitor.VideoEditor.Pro".</summary>
        public string Name { get; }

        public string Title { get; }

        public string Location { get; }

        public string IconPath { get; }

        /// <summary>False writes under HKEY_CURRENT_USER, true under HKEY_LOCAL_MACHINE.</summary>
        public bool RegisterForAllUsers { get; }

        /// <summary>Label and pattern pairs, e.g. { "Project Files", "*.ve" }.</summary>
        public string[] OriginFormatsArray { get; set; }

        /// <summary>Extensions with the dot, e.g. ".ve".</summary>
        public List<string> SupportedExtensions { get; } = new List<string>();

        /// <summary>The shell command that opens a file with the application.</summary>
        public string OpenCommand => $"\"{Location}\" \"%1\"";

        /// <summary>The icon file when it exists, otherwise the exe's first icon.</summary>
        public string DefaultIcon => !string.IsNullOrEmpty(IconPath) && File.Exists(IconPath) ? $"\"{IconPath}\"" : $"\"{Location}\",0";

        /// <summary>
        /// The label OriginFormatsArray gives the extension's pattern, or the title. For ".ve"
        /// and { "Project Files", "*.ve" } this is "Project Files".
        /// </summary>
        public string GetTypeName(string extension)
        {
            for (var i = 0; OriginFormatsArray != null && i + 1 < OriginFormatsArray.Length; i += 2)
            {
                foreach (var pattern in OriginFormatsArray[i + 1].Split(';', ','))
                {
                    if (string.Equals(pattern.Trim().TrimStart('*'), extension, System.StringComparison.OrdinalIgnoreCase))
                    {
                        return OriginFormatsArray[i];
                    }
                }
            }

            return Title;
        }
    }
}
