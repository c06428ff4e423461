// Stand-in for Zenvitor.CommUtilities.Services.Base (the conversion servers are not available): every request ends unanswered.
using System;
using System.Threading.Tasks;

namespace Zenvitor.CommUtilities.Services.Base
{
    public enum ResultStatue
    {
        Success,
        InternetError
    }

    public class ServiceResultArgs<TResult> : EventArgs
    {
        public ServiceResultArgs(ResultStatue resultStatue, string message, TResult resultDetiels)
        {
            ResultStatue = resultStatue;
            Message = message;
            ResultDetiels = resultDetiels;
        }

        public ResultStatue ResultStatue { get; }

        public string Message { get; }

        public TResult ResultDetiels { get; }
    }

    /// <summary>
    /// A request to a conversion server. The server cannot be reached, so every request completes
    /// with InternetError and no result, through CompletedCallback and the returned task.
    /// </summary>
    public abstract class ConvertService<TRequest, TResult>
    {
        public Action<ConvertService<TRequest, TResult>, ServiceResultArgs<TResult>> CompletedCallback { get; set; }

        public Action<ConvertService<TRequest, TResult>, int> ProgressCallback { get; set; }

        public Task<ServiceResultArgs<TResult>> DoConvertAsync(TRequest request, string apiToken)
        {
            var result = new ServiceResultArgs<TResult>(ResultStatue.InternetError, "The conversion server is not available.", default(TResult));
            CompletedCallback?.Invoke(this, result);
            return Task.FromResult(result);
        }

        public void Cancel()
        {
        }
    }
}
