/*
 * Win32 pipe open-mode directions. PIPE_ACCESS_DUPLEX, 0x3, equals INBOUND 0x1 | OUTBOUND 0x2.
 */
using System;

namespace Zenvitor.VideoEditor.Pipe
{
    [Flags]
    [System.CLSCompliant(false)]
    public enum PipeOpenMode : uint
    {
        // 管道是单向的,只允许客户端向服务器端写数据
        PIPE_ACCESS_INBOUND = 0x00000001,
        // 管道是单向的,只允许服务器端向客户端写数据
        PIPE_ACCESS_OUTBOUND = 0x00000002,
        // 管道是双向的,服务器端和客户端都可以读写数据 
        PIPE_ACCESS_DUPLEX = 0x00000003
    }
}
