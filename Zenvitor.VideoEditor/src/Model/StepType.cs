/*
 * Steps and outcomes of export and publish, including cancels and shutdown results.
 */
namespace Zenvitor.VideoEditor.Model
{
    internal enum StepType
    {
        Export,
        Publish,
        CancelExport,
        CancelPublish,
        Shutdown,
        ShutdownFailed,
        Successful,
        Failed,
        PublishFailed,
        PublishSuccess
    }
}
