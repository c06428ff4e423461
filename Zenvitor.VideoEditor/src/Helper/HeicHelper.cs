/*
 * Declares entry points in reader_heif.dll that decode a HEIC file, at full size or as a
 * thumbnail. Each returns a native pixel buffer along with its width and height. Each buffer comes
 * back wrapped in SafePointer, which passes it to the library's FreeData when the handle is
 * disposed or finalized.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32.SafeHandles;

namespace Zenvitor.VideoEditor.Helper
{
    class HeicHelper
    {
        [DllImport("reader_heif.dll", EntryPoint = "?fn_delete@@YAXPBE@Z", CallingConvention = CallingConvention.Cdecl)]
        private static extern void FreeData(IntPtr data);

        /// <summary>
        /// CharSet.Unicode passes the path as a UTF-16 string. The library fills width and height
        /// as output parameters.
        /// </summary>
        [DllImport("reader_heif.dll", EntryPoint = "?fn_reader_heif_image_argb@@YAPBEPB_WAAH1@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern SafePointer GetRgbaImage(string file, out int width, out int height);

        [DllImport("reader_heif.dll", EntryPoint = "?fn_reader_heif_image_thumb_argb@@YAPBEPB_WAAH1@Z", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern SafePointer GetRgbaImageThumb(string file, out int width, out int height);

        [SecurityCritical]
        internal sealed class SafePointer : SafeHandleZeroOrMinusOneIsInvalid
        {
            /// <summary>
            /// The interop marshaller uses this constructor to create the wrapper for a returned
            /// pointer. Because the wrapper owns the handle, the buffer is freed along with it.
            /// </summary>
            private SafePointer() : base(true)
            {
            }

            public SafePointer(IntPtr pointer) : base(true)
            {
                SetHandle(pointer);
            }

            protected override bool ReleaseHandle()
            {
                // Zero and -1 are invalid; for those, nothing is freed and false is returned.
                var utf8 = !IsInvalid;

                if (utf8)
                {
                    try
                    {
                        // Passing this goes through the implicit IntPtr conversion. Exceptions
                        // from the native call are swallowed, so release does not throw.
                        FreeData(this);
                    }
                    catch
                    {
                    }
                }

                return utf8;
            }

            public static implicit operator SafePointer(IntPtr pointer)
            {
                // The new wrapper takes ownership and frees the pointer when it is released.
                return new SafePointer(pointer);
            }

            public static implicit operator IntPtr(SafePointer safePointer)
            {
                return safePointer.DangerousGetHandle();
            }
        }
    }
}
