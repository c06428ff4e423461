/*
 * Win32 CreateFile creation dispositions, stored as uint to match dwCreationDisposition.
 */
using System;

namespace Zenvitor.VideoEditor.Pipe
{
    [Flags]
    [System.CLSCompliant(false)]
    public enum FileCreationDisposition : uint
    {
        CREATE_NEW = 1,
        CREATE_ALWAYS = 2,
        OPEN_EXISTING = 3,
        OPEN_ALWAYS = 4,
        TRUNCATE_EXISTING = 5
    }
}
