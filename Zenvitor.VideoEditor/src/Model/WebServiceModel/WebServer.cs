// Stand-in for the speech web service client (the service can't be had here): every request
// answers as an unreachable server does, with no token, no task and no result.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenvitor.VideoEditor.Model.WebServiceModel
{
    internal static class WebServer
    {
        public static Task<TokenInfo> GetTokenServer() => Task.FromResult<TokenInfo>(null);

        public static Task<string> ExtractAudioFormDataServer(string resourceId, string token, string tokenBucket) => Task.FromResult<string>(null);

        public static Task<ExtractAudioTaskInfo> ExtractAudioGetTaskResultServer(string taskId) => Task.FromResult<ExtractAudioTaskInfo>(null);

        public static Task<string> AudioToTextFormDataServer(string resourceId, string language, long duration, bool befree) => Task.FromResult<string>(null);

        public static Task<TextToAudioTaskInfo> AudioToTextGetTaskResultServer(string taskId, bool befree) => Task.FromResult<TextToAudioTaskInfo>(null);
    }

    internal class TextToAudioTask
    {
        public string task_id { get; set; }
    }

    internal class ExtractAudioTaskInfo
    {
        public int status { get; set; }
    }

    internal class TextToAudioTaskInfo
    {
        public int status { get; set; }

        public List<SentenfceInfo> sentences { get; set; }
    }
}
