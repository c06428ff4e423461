/*
 * Keeps one outbound named-pipe server that another process connects to in order to receive UTF-8
 * text. CreateSeverPipe replaces any existing pipe and waits for a client in the background.
 * SendPipeMessage writes only after a client has connected. ClosePipe disposes the pipe. All three
 * lock Sync, so a write never overlaps a replacement.
 */
using System;
using System.IO.Pipes;
using System.Text;

namespace Zenvitor.VideoEditor.Pipe
{
    /// <summary>
    /// The named pipe to Transcode.exe: the editor is the server, the transcoder connects and
    /// reads commands such as "close".
    /// </summary>
    public static class PipeManage
    {
        private const string DefaultPipeName = "ZenvitorTranscode";
        private static readonly object Sync = new object();
        private static NamedPipeServerStream _server;

        public static void CreateSeverPipe(string pipeName)
        {
            lock (Sync)
            {
                // Disposing first frees the name, since the stream allows only one instance;
                // ClosePipe re-enters the same lock, which Monitor allows.
                ClosePipe();
                _server = new NamedPipeServerStream(string.IsNullOrEmpty(pipeName) ? DefaultPipeName : pipeName,
                    PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                // The callback uses this local instance rather than the field, so a later
                // replacement does not end the wrong wait; disposal ends the wait with an
                // exception that is swallowed below.
                var server = _server;
                server.BeginWaitForConnection(result =>
                {
                    try
                    {
                        server.EndWaitForConnection(result);
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    catch (System.IO.IOException)
                    {
                    }
                }, null);
            }
        }

        /// <summary>
        /// Sends the message if the transcoder is connected; otherwise it is dropped.
        /// </summary>
        public static void SendPipeMessage(string message)
        {
            lock (Sync)
            {
                if (_server == null || !_server.IsConnected)
                {
                    return;
                }
                var bytes = Encoding.UTF8.GetBytes(message);
                _server.Write(bytes, 0, bytes.Length);
                _server.Flush();
            }
        }

        public static void ClosePipe()
        {
            lock (Sync)
            {
                _server?.Dispose();
                _server = null;
            }
        }
    }
}
