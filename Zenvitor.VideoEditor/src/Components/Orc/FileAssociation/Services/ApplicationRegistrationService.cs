/*
 * Writes, checks and deletes the shell registration of an application in one hive, HKCU or HKLM,
 * chosen per ApplicationInfo. For Company "C", Name "App" and extension ".ve", registration
 * creates ProgIDs Software\Classes\App and Software\Classes\App.ve, a Capabilities key at
 * Software\C\App\Capabilities whose FileAssociations maps ".ve" to "App.ve", and a
 * RegisteredApplications value "App" pointing at that path. Unregistering deletes these keys and
 * values, and the check reads two of them back.
 */
using System;
using Microsoft.Win32;
using Zenvitor.VideoEditor.Components.Orc.FileAssociation.Models;
using Zenvitor.VideoEditor.Components.Orc.FileAssociation.Services.Interfaces;

namespace Zenvitor.VideoEditor.Components.Orc.FileAssociation.Services
{
    /// <summary>
    /// Registers the application with the shell: a ProgID for the application and one per
    /// supported extension (Name + extension) under Software\Classes, and its capabilities under
    /// Software\RegisteredApplications so it is offered in "Open with" and Default Programs.
    /// </summary>
    internal class ApplicationRegistrationService : IApplicationRegistrationService
    {
        private const string RegisteredApplicationsKey = @"Software\RegisteredApplications";

        public void RegisterApplication(ApplicationInfo applicationInfo)
        {
            var root = GetRoot(applicationInfo);
            // The base ProgID takes the application's title as its type name.
            WriteProgId(root, applicationInfo.Name, applicationInfo.Title, applicationInfo);
            foreach (var extension in applicationInfo.SupportedExtensions)
            {
                // Each extension's ProgID is Name plus extension and shares the base ProgID's icon
                // and open command.
                WriteProgId(root, applicationInfo.Name + extension, applicationInfo.GetTypeName(extension), applicationInfo);
            }

            // CreateSubKey opens keys that exist and creates missing ones, so registering again
            // overwrites the values in place.
            using (var capabilities = root.CreateSubKey(GetCapabilitiesPath(applicationInfo)))
            {
                capabilities.SetValue("ApplicationName", applicationInfo.Title);
                capabilities.SetValue("ApplicationDescription", applicationInfo.Title);
                using (var associations = capabilities.CreateSubKey("FileAssociations"))
                {
                    foreach (var extension in applicationInfo.SupportedExtensions)
                    {
                        // FileAssociationService reads this extension-to-ProgID map back when
                        // associating every extension.
                        associations.SetValue(extension, applicationInfo.Name + extension);
                    }
                }
            }

            using (var registered = root.CreateSubKey(RegisteredApplicationsKey))
            {
                // The value data is the Capabilities path relative to the same hive root.
                registered.SetValue(applicationInfo.Name, GetCapabilitiesPath(applicationInfo));
            }
        }

        public void UnregisterApplication(ApplicationInfo applicationInfo)
        {
            var root = GetRoot(applicationInfo);
            // The false argument means a partial or absent registration is removed without an
            // exception.
            root.DeleteSubKeyTree(@"Software\Classes\" + applicationInfo.Name, false);
            foreach (var extension in applicationInfo.SupportedExtensions)
            {
                root.DeleteSubKeyTree(@"Software\Classes\" + applicationInfo.Name + extension, false);
            }

            // Deletes the whole Software\Company\Name tree, Capabilities included, not just the
            // keys registration wrote.
            root.DeleteSubKeyTree($@"Software\{applicationInfo.Company}\{applicationInfo.Name}", false);
            // Opened writable so the value can be deleted; null when the key is missing, hence the
            // null check.
            using (var registered = root.OpenSubKey(RegisteredApplicationsKey, true))
            {
                registered?.DeleteValue(applicationInfo.Name, false);
            }
        }

        /// <summary>
        /// True when the ProgID opens files with this very exe and the application is listed in
        /// RegisteredApplications.
        /// </summary>
        public bool IsApplicationRegistered(ApplicationInfo applicationInfo)
        {
            var root = GetRoot(applicationInfo);
            // Both lookups return null when a key is missing, and either null makes the result
            // false.
            using (var command = root.OpenSubKey($@"Software\Classes\{applicationInfo.Name}\shell\open\command"))
            using (var registered = root.OpenSubKey(RegisteredApplicationsKey))
            {
                // The case-insensitive comparison with OpenCommand makes a registration made from
                // another exe path count as not registered.
                return string.Equals(command?.GetValue(null) as string, applicationInfo.OpenCommand, StringComparison.OrdinalIgnoreCase)
                       && registered?.GetValue(applicationInfo.Name) != null;
            }
        }

        private static RegistryKey GetRoot(ApplicationInfo applicationInfo)
        {
            // Writing under HKEY_LOCAL_MACHINE normally needs an elevated process.
            return applicationInfo.RegisterForAllUsers ? Registry.LocalMachine : Registry.CurrentUser;
        }

        private static string GetCapabilitiesPath(ApplicationInfo applicationInfo)
        {
            return $@"Software\{applicationInfo.Company}\{applicationInfo.Name}\Capabilities";
        }

        private static void WriteProgId(RegistryKey root, string progId, string typeName, ApplicationInfo applicationInfo)
        {
            using (var key = root.CreateSubKey(@"Software\Classes\" + progId))
            {
                // The null name sets the key's default value, which the shell shows as the file
                // type name.
                key.SetValue(null, typeName);
                using (var icon = key.CreateSubKey("DefaultIcon"))
                {
                    icon.SetValue(null, applicationInfo.DefaultIcon);
                }

                using (var command = key.CreateSubKey(@"shell\open\command"))
                {
                    command.SetValue(null, applicationInfo.OpenCommand);
                }
            }
        }
    }
}
