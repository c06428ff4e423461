/*
 * Win32 file share bits. Zero shares nothing, and FILE_SHARE_READ | FILE_SHARE_WRITE gives 0x3.
 */
using System;

namespace Zenvitor.VideoEditor.Pipe
{
    [Flags]
    [System.CLSCompliant(false)]
    public enum FileShareMode : uint
    {
        Zero = 0x00000000,
        // 文件（设备）被删除或改名
        FILE_SHARE_DELETE = 0x00000004,
        // 则其它对此文件的打开操作会成功
        FILE_SHARE_READ = 0x00000001,
        // 则其它对此文件的写入操作会成功
        FILE_SHARE_WRITE = 0x00000002
    }
}
