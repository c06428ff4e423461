// Stand-in for Zenvitor.CommUtilities.Services.RecCloud (the RecCloud server is not available): an upload ends with NetworkError.
using System;
using System.Threading.Tasks;
using Zenvitor.CommUtilities.Services.RecCloud.Models;

namespace Zenvitor.CommUtilities.Services.RecCloud
{
    public enum ResultStatue
    {
        Success,
        Repeat,
        NetworkError,
        Inadequate
    }

    public class ProgressArgs : EventArgs
    {
        public int ProgressPercentage { get; set; }
    }

    public class VideoInfo
    {
        public string PlayUrl { get; set; }
    }

    public class UploaderResultArgs : EventArgs
    {
        public ResultStatue ResultStatue { get; set; }

        public string Message { get; set; }

        public VideoInfo VideoInfo { get; set; }
    }

    /// <summary>
    /// Uploads a video to the user's RecCloud space. The server cannot be reached, so every upload
    /// completes at once with NetworkError.
    /// </summary>
    public class RecCloudUploader
    {
        public event Action<RecCloudUploader, ProgressArgs> ProgressChanged;

        public event Action<RecCloudUploader, UploaderResultArgs> Completed;

        public Task DoUpload(string apiToken, string userId, string filePath, VideoEditRequest request, bool playNotification = true, bool showTransferHistory = true)
        {
            Completed?.Invoke(this, new UploaderResultArgs
            {
                ResultStatue = ResultStatue.NetworkError,
                Message = "The RecCloud server is not available."
            });
            return Task.CompletedTask;
        }

        public void CancelUpload()
        {
        }
    }
}

namespace Zenvitor.CommUtilities.Services.RecCloud.Models
{
    public class VideoEditRequest
    {
        public VideoEditRequest(string title, string language)
        {
            Title = title;
            Language = language;
        }

        public string Title { get; }

        public string Language { get; }
    }
}
