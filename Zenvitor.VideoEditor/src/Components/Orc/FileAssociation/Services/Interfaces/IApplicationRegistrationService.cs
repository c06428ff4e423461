/*
 * Internal contract to register or unregister an application, or check whether it is registered,
 * each call taking the same ApplicationInfo description.
 */
using Zenvitor.VideoEditor.Components.Orc.FileAssociation.Models;

namespace Zenvitor.VideoEditor.Components.Orc.FileAssociation.Services.Interfaces {
    internal interface IApplicationRegistrationService {
        void RegisterApplication(ApplicationInfo applicationInfo);
        void UnregisterApplication(ApplicationInfo applicationInfo);
        bool IsApplicationRegistered(ApplicationInfo applicationInfo);
    }
}
