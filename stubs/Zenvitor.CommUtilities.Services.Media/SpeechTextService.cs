// Stand-in for Zenvitor.CommUtilities.Services.Media (speech-to-text, text-to-speech and accompaniment servers are not available): requests end with InternetError.
using System.Collections.Generic;
using Zenvitor.CommUtilities.Services.Base;

namespace Zenvitor.CommUtilities.Services.Media
{
    public static class SpeechTextService
    {
        public static SpeechRecognitionService CreateSpeechRecognitionService() => new SpeechRecognitionService();

        public static SpeechSynthesisService CreateSpeechSynthesisService() => new SpeechSynthesisService();

        public static ExtractAccompanimentService CreateExtractAccompanimentService() => new ExtractAccompanimentService();
    }

    /// <summary>
    /// Speech to subtitles: the result is a list of timed sentences.
    /// </summary>
    public class SpeechRecognitionService : ConvertService<SpeechRecognitionRequestArgs, List<ResultDetail>>
    {
    }

    /// <summary>
    /// Text to speech: the result is the path of the audio file written.
    /// </summary>
    public class SpeechSynthesisService : ConvertService<SpeechSynthesisRequestArgs, string>
    {
    }

    /// <summary>
    /// Splits voice from accompaniment: the result lists the separated audio files.
    /// </summary>
    public class ExtractAccompanimentService : ConvertService<ExtractAccompanimentRequestArgs, List<AudioInfo>>
    {
    }

    public class SpeechRecognitionRequestArgs
    {
        public SpeechRecognitionRequestArgs(string audioPath, string language)
        {
            AudioPath = audioPath;
            Language = language;
        }

        public string AudioPath { get; }

        public string Language { get; }

        public TypeEnum Type { get; set; }

        public enum TypeEnum
        {
            SubtitleFast,
            SubtitleMoreLanguage
        }
    }

    public class SpeechSynthesisRequestArgs
    {
        public SpeechSynthesisRequestArgs(string outputPath, string text)
        {
            OutputPath = outputPath;
            Text = text;
        }

        public string OutputPath { get; }

        public string Text { get; }

        public string Voice { get; set; }

        public int SpeechRate { get; set; }
    }

    public class ExtractAccompanimentRequestArgs
    {
        public ExtractAccompanimentRequestArgs(string audioPath)
        {
            AudioPath = audioPath;
        }

        public string AudioPath { get; }
    }

    /// <summary>
    /// One recognized sentence; start and end in milliseconds.
    /// </summary>
    public class ResultDetail
    {
        public string text { get; set; }
        public long start { get; set; }
        public long end { get; set; }
    }

    public class AudioInfo
    {
        public string filename { get; set; }
        public string file { get; set; }
    }
}
