/*
 * Associates extensions with a ProgID for the current user by setting HKCU\Software\Classes\.ext
 * to it and listing it under OpenWithProgids. Given no extension, it reads the extension-to-ProgID
 * map from the application's registered Capabilities, searching HKCU before HKLM and using the
 * first hive that lists the application. If no hive lists it, nothing is written and no error is
 * raised.
 */
using System;
using Microsoft.Win32;
using Zenvitor.VideoEditor.Components.Orc.FileAssociation.Services.Interfaces;

namespace Zenvitor.VideoEditor.Components.Orc.FileAssociation.Services
{
    /// <summary>
    /// Points extensions at a ProgID for the current user (HKCU\Software\Classes\.ext).
    /// </summary>
    internal class FileAssociationService : IFileAssociationService
    {
        /// <summary>
        /// With an extension, that extension opens with the ProgID <paramref name="applicationName"/>.
        /// Without one, every extension the registered application lists in its capabilities is
        /// associated with the ProgID listed there.
        /// </summary>
        public void AssociateFilesWithApplication(string applicationName = null, string extension = null)
        {
            // Blank names throw even when an extension is given.
            if (string.IsNullOrWhiteSpace(applicationName))
            {
                throw new ArgumentNullException(nameof(applicationName));
            }

            // With an extension, applicationName is used directly as the ProgID; nothing checks
            // that it is registered.
            if (extension != null)
            {
                Associate(applicationName, extension);
                return;
            }

            // HKCU comes first, so a per-user registration is used in place of a machine-wide one.
            foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                string capabilitiesPath;
                using (var registered = root.OpenSubKey(@"Software\RegisteredApplications"))
                {
                    // The value's data is the Capabilities path that
                    // ApplicationRegistrationService writes for this name.
                    capabilitiesPath = registered?.GetValue(applicationName) as string;
                }

                if (capabilitiesPath == null)
                {
                    continue;
                }

                // The Capabilities path is relative to the hive it was found in.
                using (var associations = root.OpenSubKey(capabilitiesPath + @"\FileAssociations"))
                {
                    // A missing FileAssociations key yields no extensions, yet the loop still
                    // stops at this hive.
                    foreach (var ext in associations?.GetValueNames() ?? new string[0])
                    {
                        // Values whose data is not a string are skipped.
                        if (associations.GetValue(ext) is string progId)
                        {
                            Associate(progId, ext);
                        }
                    }
                }

                // Only the first hive that lists the application is used, even if it associates
                // nothing.
                return;
            }
        }

        private static void Associate(string progId, string extension)
        {
            // Always written under HKCU, even when the application is registered under HKLM.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + extension))
            {
                key.SetValue(null, progId);
                using (var openWith = key.CreateSubKey("OpenWithProgids"))
                {
                    // An empty-string value named after the ProgID lists it among the "Open with"
                    // handlers for the extension.
                    openWith.SetValue(progId, string.Empty);
                }
            }
        }
    }
}
