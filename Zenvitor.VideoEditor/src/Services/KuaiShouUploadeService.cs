// Stand-in for the app's Kuaishou publishing service (the Kuaishou server is not available): sign-in fails, nothing is uploaded.
using System;
using System.Threading;
using System.Threading.Tasks;
using Zenvitor.VideoEditor.Model.ThirdPartUpload;

namespace Zenvitor.VideoEditor.Services
{
    /// <summary>
    /// Publishes a video to Kuaishou. The server cannot be reached, so no one signs in and every
    /// upload ends as NotLoggedIn.
    /// </summary>
    public class KuaiShouUploadeService : IDisposable
    {
        public enum UploadError
        {
            Successful,
            NotLoggedIn
        }

        public static KuaiShouUploadeService Instance { get; } = new KuaiShouUploadeService();

        public bool NeedLogin => true;

        public Action<int> OnProgressChanged { get; set; }

        public Task<bool> LoginKuaiShou(string appGuid, string userId) => Task.FromResult(false);

        public Task<UploadError> BeginUpload(KuaiShouUploadModel model, CancellationTokenSource tokenSource) => Task.FromResult(UploadError.NotLoggedIn);

        public void Dispose()
        {
        }
    }
}
