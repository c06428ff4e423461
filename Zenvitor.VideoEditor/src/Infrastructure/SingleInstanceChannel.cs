using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Zenvitor.VideoEditor.Infrastructure
{
    /// <summary>
    /// One named mutex decides the first instance; that instance listens on a named pipe of the
    /// same name, and a later instance sends its command line there and quits. No WPF types, so
    /// the hand-over runs without a UI.
    /// </summary>
    public sealed class SingleInstanceChannel : IDisposable
    {
        private readonly string _name;
        private readonly Mutex _mutex;
        private readonly CancellationTokenSource _canceller = new CancellationTokenSource();
        private Task _listening;

        public SingleInstanceChannel(string name)
        {
            _name = name;
            _mutex = new Mutex(true, name, out var createdNew);
            IsFirstInstance = createdNew;
        }

        public bool IsFirstInstance { get; }

        /// <summary>
        /// First instance only: each connection's arguments go to <paramref name="onArgs"/> on a
        /// pool thread until Dispose.
        /// </summary>
        public void Listen(Action<string[]> onArgs)
        {
            if (!IsFirstInstance || _listening != null)
            {
                return;
            }

            var token = _canceller.Token;
            _listening = Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        using (var server = new NamedPipeServerStream(_name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                        {
                            await server.WaitForConnectionAsync(token).ConfigureAwait(false);
                            var args = ReadArgs(server);
                            onArgs(args);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    catch (ObjectDisposedException)
                    {
                        return;
                    }
                    catch (IOException)
                    {
                        // A broken connection is dropped; the next one is awaited.
                    }
                }
            });
        }

        /// <summary>
        /// Sends <paramref name="args"/> to the instance listening on <paramref name="name"/>.
        /// Returns false when nobody answers within the timeout.
        /// </summary>
        public static bool Send(string name, string[] args, int timeoutMilliseconds = 5000)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", name, PipeDirection.Out))
                {
                    client.Connect(timeoutMilliseconds);
                    WriteArgs(client, args);
                    client.Flush();
                    return true;
                }
            }
            catch (TimeoutException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
        }

        internal static void WriteArgs(Stream stream, IReadOnlyCollection<string> args)
        {
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(args.Count);
                foreach (var arg in args)
                {
                    writer.Write(arg ?? string.Empty);
                }
            }
        }

        internal static string[] ReadArgs(Stream stream)
        {
            using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                var count = reader.ReadInt32();
                var args = new string[count];
                for (var i = 0; i < count; i++)
                {
                    args[i] = reader.ReadString();
                }

                return args;
            }
        }

        public void Dispose()
        {
            _canceller.Cancel();
            try
            {
                _listening?.Wait(1000);
            }
            catch (AggregateException)
            {
            }

            if (IsFirstInstance)
            {
                _mutex.ReleaseMutex();
            }

            _mutex.Dispose();
            _canceller.Dispose();
        }
    }
}
