/*
 * Win32 generic access rights, one bit each, so GENERIC_READ | GENERIC_WRITE gives 0xC0000000.
 */
using System;
namespace Zenvitor.VideoEditor.Pipe
{
    [Flags]
    [System.CLSCompliant(false)]
    public enum FileDesiredAccess : uint
    {
        // 文件可读
        GENERIC_READ = 0x80000000,
        // 文件可写
        GENERIC_WRITE = 0x40000000,
        // 文件可执行
        GENERIC_EXECUTE = 0x20000000,
        // 获得完全的权限
        GENERIC_ALL = 0x10000000
    }
}
