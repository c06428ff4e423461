/*
 * Clears two bits in the Uri's private flag field through reflection and returns the same
 * instance; null comes back as null.
 */
using System;
using System.Reflection;

namespace Zenvitor.VideoEditor.Infrastructure.Extension
{
    internal static class UriExt
    {
        public static Uri ForceCanonical(this Uri uri)
        {
            if (uri != null)
            {
                // Any failure is swallowed and the Uri is returned with its flags untouched,
                // including a null FlagsFieldInfo when the field is not found.
                try
                {
                    Convert.ToString(uri.PathAndQuery);
                    var flags = (ulong)FlagsFieldInfo.GetValue(uri);
                    // Disable flags that triggers un-escaping
                    flags &= ~0x30ul;

                    FlagsFieldInfo.SetValue(uri, flags);
                }
                catch
                {
                }
            }
            return uri;
        }

        private static readonly FieldInfo FlagsFieldInfo = typeof(Uri).GetField(
            "m_Flags",
            BindingFlags.Instance | BindingFlags.NonPublic
        );
    }
}
