using System;
using System.Collections.Generic;
using Zenvitor.CommUtilities.Services.Base;
using Zenvitor.CommUtilities.Services.Media;
using Zenvitor.VideoEditor.ViewModel;

namespace Zenvitor.VideoEditor.Globals
{
    public partial class GlobalVariable
    {
        /// <summary>
        /// RetCode 0: the speech was written to outputPath; -1: the service refused or failed,
        /// RetMsg says why.
        /// </summary>
        public class TextToAudioResult
        {
            public int RetCode { get; set; }

            public string RetMsg { get; set; }
        }

        /// <summary>
        /// Turns text into speech through the text-to-speech service, waiting for the answer.
        /// para holds "voice" and "speech_rate" as ParaSet builds them.
        /// </summary>
        public static TextToAudioResult TextToAudioConvert(string text, string outputPath, Dictionary<string, string> para, object audioSourceType = null)
        {
            try
            {
                var request = new SpeechSynthesisRequestArgs(outputPath, text)
                {
                    Voice = para != null && para.ContainsKey("voice") ? para["voice"] : null,
                    SpeechRate = para != null && para.ContainsKey("speech_rate") ? Convert.ToInt32(para["speech_rate"]) : 0
                };
                var result = SpeechTextService.CreateSpeechSynthesisService()
                    .DoConvertAsync(request, ViewModelLocator.Instance.Passport.ApiToken)
                    .GetAwaiter().GetResult();
                return result.ResultStatue == ResultStatue.Success
                    ? new TextToAudioResult { RetCode = 0 }
                    : new TextToAudioResult { RetCode = -1, RetMsg = result.Message };
            }
            catch (Exception e)
            {
                return new TextToAudioResult { RetCode = -1, RetMsg = e.Message };
            }
        }
    }
}
