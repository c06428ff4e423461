/*
 * Win32 named-pipe mode bits, combined with OR. The byte-type, byte-read and wait members are all
 * 0, so they are the defaults, and message type plus message read plus no-wait gives 0x7.
 */
namespace Zenvitor.VideoEditor.Pipe
{
    [System.CLSCompliant(false)]
    public enum PipeMode : uint
    {
        // 缓冲区中的数据是一个字节流
        PIPE_TYPE_BYTE = 0x00000000,
        // 缓冲区中的数据是一个消息流
        PIPE_TYPE_MESSAGE = 0x00000004,

        // 从管道中读数据是按字节
        PIPE_READMODE_BYTE = 0x00000000,
        // 从管道中读数据是按数据块（对应于创建命名管道时指定的PIPE_TYPE_MESSAGE模式）
        PIPE_READMODE_MESSAGE = 0x00000002,

        // 读写采用阻塞模式
        PIPE_WAIT = 0x00000000,
        // 读写采用非阻塞模式
        PIPE_NOWAIT = 0x00000001
    }
}
