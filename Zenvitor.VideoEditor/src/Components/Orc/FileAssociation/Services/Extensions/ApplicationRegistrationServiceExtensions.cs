using Zenvitor.VideoEditor.Components.Orc.FileAssociation.Models;
using Zenvitor.VideoEditor.Components.Orc.FileAssociation.Services.Interfaces;

namespace Zenvitor.VideoEditor.Components.Orc.FileAssociation.Services.Extensions
{
    internal static class ApplicationRegistrationServiceExtensions
    {
        /// <summary>
        /// Rewrites the registration so it follows the current exe path, icon and extensions.
        /// </summary>
        public static void UpdateRegistration(this IApplicationRegistrationService service, ApplicationInfo applicationInfo)
        {
            if (service.IsApplicationRegistered(applicationInfo))
            {
                service.UnregisterApplication(applicationInfo);
            }

            service.RegisterApplication(applicationInfo);
        }
    }
}
