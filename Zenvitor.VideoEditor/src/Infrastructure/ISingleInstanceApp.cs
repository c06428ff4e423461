using System.Linq;

namespace Zenvitor.VideoEditor.Infrastructure
{
    /// <summary>
    /// Interface for defining single instance application. 
    /// </summary>
    public interface ISingleInstanceApp
    {
        /// <summary>
        /// Gets called when a single instance application is ran while this application is already running
        /// </summary>
        /// <param name="args">command line arguments from the second instance</param>
        bool SignalExternalCommandLineArgs(string[] args);
    }
}
