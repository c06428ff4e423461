using System;
using System.Text;

namespace Zenvitor.CommUtilities.Utils
{
    public static class Base64
    {
        /// <summary>
        /// The UTF-8 text held in a Base64 string. urlSafe reads the URL alphabet ('-' and '_', padding optional).
        /// Throws FormatException on invalid input.
        /// </summary>
        public static string Decode(string base64, bool urlSafe)
        {
            if (string.IsNullOrEmpty(base64)) return string.Empty;
            var text = base64.Trim();
            if (urlSafe)
            {
                text = text.Replace('-', '+').Replace('_', '/');
                text = text.PadRight(text.Length + (4 - text.Length % 4) % 4, '=');
            }
            return Encoding.UTF8.GetString(Convert.FromBase64String(text));
        }
    }
}
