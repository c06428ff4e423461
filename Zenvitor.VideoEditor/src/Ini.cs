/*
 * Reads and writes typed settings in an INI file through the Win32 private-profile functions. Each
 * Get overload fetches the raw text with InnerIni.GetINI, passing the caller's default as text,
 * then parses it and falls back to the default when the text is empty or does not parse. Each
 * Write overload turns its value into text that the matching Get can read back: booleans through
 * ToString, numbers in the current culture, and colors as a signed ARGB integer. Every call names
 * the file again, so no handle or cached content is kept between calls.
 */
using System;
using System.Text;
using System.Drawing;
namespace Zenvitor.VideoEditor
{
    class Ini
    {
        public string IniFilePath { get; private set; }

        public Ini(string iniFilePath)
        {
            this.IniFilePath = iniFilePath;
        }

        public string Get(string section, string keyName, string defaultValue)
        {
            // A missing file or failed read gives an empty string, and so does a value made only
            // of spaces once trimmed; both cases return defaultValue.
            var retVal = InnerIni.GetINI(section, keyName, defaultValue, IniFilePath).Trim();
            return !String.IsNullOrEmpty(retVal) ? retVal : defaultValue;
        }
        public int Get(string section, string keyName, int defaultValue)
        {
            int result = 0;
            // The text is not trimmed here, but int.TryParse with default styles accepts
            // surrounding white space; text such as "12px" fails to parse and defaultValue is
            // returned.
            if (int.TryParse(InnerIni.GetINI(section, keyName, defaultValue.ToString(), IniFilePath), out result))
            {
                return result;
            }
            return defaultValue;
        }
        public float Get(string section, string keyName, float defaultValue)
        {
            float result = 0.0f;
            // Parsing uses the current culture, the same one Write(float) uses, so "1,5" reads as
            // 1.5 only where the comma is the decimal separator.
            if (float.TryParse(InnerIni.GetINI(section, keyName, defaultValue.ToString(), IniFilePath), out result))
            {
                return result;
            }
            return defaultValue;
        }
        public Boolean Get(string section, string keyName, bool defaultValue)
        {
            var retVal = InnerIni.GetINI(section, keyName, defaultValue.ToString(), IniFilePath).ToLower().Trim();
            // Write(bool) stores "True" or "False", and lowering makes the match case-insensitive;
            // any other non-empty text, such as "yes" or "1", reads as false.
            return !String.IsNullOrEmpty(retVal) ? retVal == "true" : defaultValue;
        }
        public Color Get(string section, string keyName, Color defaultValue)
        {
            // An empty default is passed so that a missing key comes back empty and is told apart
            // from a stored number.
            var retVal = InnerIni.GetINI(section, keyName, "", IniFilePath).Trim();

            if (String.IsNullOrEmpty(retVal))
            {
                return defaultValue;
            }
            int colorInt = 0;
            // The value is the signed ARGB integer written by Write(Color); for example, opaque
            // red is stored as -65536 (0xFFFF0000), and FromArgb restores alpha 255 and red 255.
            if (int.TryParse(retVal, out colorInt))
            {
                return Color.FromArgb(colorInt);
            }
            else
            {
                return defaultValue;
            }
        }

        //The public methods for writing
        public void Write(string section, string keyName, string strValue)
        {
            InnerIni.WriteINI(section, keyName, strValue, IniFilePath);
        }
        public void Write(string section, string keyName, bool boolValue)
        {
            InnerIni.WriteINI(section, keyName, boolValue.ToString(), IniFilePath);
        }
        public void Write(string section, string keyName, int intValue)
        {
            InnerIni.WriteINI(section, keyName, intValue.ToString(), IniFilePath);
        }
        public void Write(string section, string keyName, float floatValue)
        {
            InnerIni.WriteINI(section, keyName, floatValue.ToString(), IniFilePath);
        }
        public void Write(string section, string keyName, Color colValue)
        {
            // ToArgb puts alpha in the high byte, so every fully opaque color is written as a
            // negative number.
            InnerIni.WriteINI(section, keyName, colValue.ToArgb().ToString(), IniFilePath);
        }
        /// <summary>
        /// Thin wrappers over the kernel32 profile functions; both swallow exceptions and report
        /// failure through their return value.
        /// </summary>
        private class InnerIni
        {
            [System.Runtime.InteropServices.DllImport("kernel32", EntryPoint = "GetPrivateProfileString", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
            private static extern int GetPrivateProfileString(string lpApplicationName, string lpKeyName, string lpDefault, System.Text.StringBuilder lpReturnedString, int nSize, string lpFileName);
            [System.Runtime.InteropServices.DllImport("kernel32", EntryPoint = "WritePrivateProfileString", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
            private static extern int WritePrivateProfileString(string lpApplicationName, string lpKeyName, string lpString, string lpFileName);
            public static string GetINI(string Section, string Key, string Value, string FileName)
            {
                if (System.IO.File.Exists(FileName))
                {
                    try
                    {
                        System.Text.StringBuilder retval = null;
                        int length = 0;
                        // The start value is doubled before the first call, so the first attempt
                        // uses a 2048-character buffer.
                        int nSize = 0x400;
                        do
                        {
                            nSize *= 2;
                            retval = new System.Text.StringBuilder(nSize);
                            // The API returns the copied length without the terminator, and
                            // capacity minus one when it had to truncate, so the loop retries with
                            // double the size until the value fits.
                            length = Convert.ToInt32(GetPrivateProfileString(Section, Key, Value, retval, Convert.ToInt32(retval.Capacity), FileName));
                        }
                        while (length >= (retval.Capacity - 1));
                        return retval.ToString();
                    }
                    catch
                    {
                    }
                }
                // Reached when the file does not exist or the call threw; callers treat the empty
                // string as "use the default".
                return "";
            }

            public static long WriteINI(string Section, string Key, string Value, string FileName)
            {
                try
                {
                    // The Win32 function returns nonzero when the write succeeded and zero when it
                    // failed.
                    long result = WritePrivateProfileString(Section, Key, Value, FileName);
                    return Convert.ToInt64(result);
                }
                catch
                {
                }
                // -1 marks that the call itself threw, as distinct from the zero the API returns
                // on failure.
                return -1L;
            }
        }
    }

}
