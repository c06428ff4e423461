namespace Zenvitor.VideoEditor.Components.Orc.FileAssociation.Services.Interfaces
{
    /// <summary>
    /// FileAssociationService interface.
    /// </summary>
    public interface IFileAssociationService
    {
        /// <summary>
        /// Associate a specified file extension with the specified application.
        /// </summary>
        /// <param name="applicationName">
        /// Name of the application.
        /// </param>
        /// <param name="extension">
        /// The file extension to associate with the application.
        /// </param>
        void AssociateFilesWithApplication(string applicationName = null, string @extension = null);
    }
}
