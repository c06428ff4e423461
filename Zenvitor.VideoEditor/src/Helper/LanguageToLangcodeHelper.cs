/*
 * Maps a language name to the short code used for audio-to-text conversion.
 */
namespace Zenvitor.VideoEditor.Helper
{
    internal class LanguageToLangcodeHelper
    {

        public static string LanguageToLancodeForAudioTextConvert(string language)
        {
            var result = "en";
            // Matching is exact and case-sensitive. Null or any unlisted name, such as "French" or
            // "english", yields "en".
            switch (language)
            {
                case "ChineseSimplified":
                    result = "cn";
                    break;
                case "ChineseTraditional":
                    result = "tw";
                    break;
                case "Spanish":
                    result = "sp";
                    break;
                case "Japanese":
                    result = "ja";
                    break;
                default:
                    result = "en";
                    break;
            }
            return result;
        }
    }
}
