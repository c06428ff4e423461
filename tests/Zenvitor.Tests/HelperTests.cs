/*
 * Tests the HTTP helper and the file-size formatter. Each test instance runs an HttpListener on a
 * free loopback port. /text returns a short UTF-8 body. Any other path streams 256 KB of fixed
 * random bytes in 16 KB pieces. A shared ManualResetEventSlim can hold back every piece after the
 * first, which lets a download be caught mid-transfer for cancelling. Dispose releases the event,
 * closes the listener and removes the download folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Zenvitor.CommUtilities;
using Zenvitor.Infrastructure.Extension;

namespace Zenvitor.Tests
{
    // Online material downloads run through EasyHttp.DownloadFileAsync (DescriptionMaterialBase, AppPlugin).
    public class EasyHttpTests : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _url;
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "zv-http-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Download body: 256 KB, that is 16 pieces of 16 KB, so each Write in Serve stays inside
        /// the array.
        /// </summary>
        private readonly byte[] _body = new byte[256 * 1024];
        /// <summary>
        /// Starts set, so pieces flow freely unless a test resets it.
        /// </summary>
        private readonly ManualResetEventSlim _release = new ManualResetEventSlim(true);

        public EasyHttpTests()
        {
            // Seed 1 makes the body the same on every run, so the downloaded file can be compared
            // byte for byte.
            new Random(1).NextBytes(_body);
            // Binding port 0 lets the OS pick a free port. The probe is stopped so that
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(_url);
            _listener.Start();
            Task.Run(Serve);
        }

        /// <summary>
        /// Runs on a background task and answers one request at a time until the listener stops.
        /// </summary>
        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContext throws once the listener is stopped or closed, which ends the loop.
                try { ctx = _listener.GetContext(); } catch { return; }
                try
                {
                    if (ctx.Request.Url.AbsolutePath == "/text")
                    {
                        var text = System.Text.Encoding.UTF8.GetBytes("hello");
                        ctx.Response.ContentType = "text/plain; charset=utf-8";
                        ctx.Response.OutputStream.Write(text, 0, text.Length);
                    }
                    else
                    {
                        // Setting the length up front lets the client compute a percentage while
                        // receiving.
                        ctx.Response.ContentLength64 = _body.Length;
                        for (int i = 0; i < _body.Length; i += 16 * 1024)
                        {
                            // The first piece goes at once; the rest waits while the test holds it back.
                            if (i > 0) _release.Wait();
                            ctx.Response.OutputStream.Write(_body, i, 16 * 1024);
                            ctx.Response.OutputStream.Flush();
                        }
                    }
                    ctx.Response.Close();
                }
                catch { }
            }
        }

        public void Dispose()
        {
            // Releasing first lets a Serve loop blocked on the event finish before the listener
            // closes.
            _release.Set();
            _listener.Close();
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        [Fact]
        public void Get_returns_the_body()
        {
            var result = EasyHttp.Get(_url + "text");
            Assert.Null(result.Exception);
            Assert.Equal("hello", result.Html);
        }

        [Fact]
        public void Download_reports_progress_and_completes_with_the_whole_file()
        {
            var dest = Path.Combine(_dir, "a.zip");
            var progress = new List<int>();
            var done = new TaskCompletionSource<EasyHttp.CompletedEventArgs>();

            // Progress can be reported from another thread, so the list is locked. The file goes
            // to dest under an extra folder that must be created.
            new EasyHttp().DownloadFileAsync(_url + "a.zip", (s, e) => { lock (progress) progress.Add(e.ProgressPercentage); },
                (s, e) => done.SetResult(e), true, dest);

            Assert.True(done.Task.Wait(20000));
            Assert.Null(done.Task.Result.Error);
            Assert.False(done.Task.Result.Cancelled);
            Assert.Equal(_body, File.ReadAllBytes(dest));
            // The .download working file must not remain after completion.
            Assert.False(File.Exists(dest + ".download"));
            Assert.Equal(100, progress[progress.Count - 1]);
        }

        [Fact]
        public void Cancel_ends_the_download_as_cancelled_without_the_file()
        {
            var dest = Path.Combine(_dir, "b.zip");
            var done = new TaskCompletionSource<EasyHttp.CompletedEventArgs>();
            var http = new EasyHttp();
            var started = new ManualResetEventSlim();
            // Holds back every piece after the first, so the download is certainly still running
            // when it is cancelled.
            _release.Reset();

            // The first progress report shows that bytes have arrived.
            http.DownloadFileAsync(_url + "b.zip", (s, e) => started.Set(), (s, e) => done.SetResult(e), true, dest);
            Assert.True(started.Wait(20000));
            http.CancelDownload();
            // Releasing the server lets its write loop finish after the cancel.
            _release.Set();

            Assert.True(done.Task.Wait(20000));
            Assert.True(done.Task.Result.Cancelled);
            Assert.Null(done.Task.Result.Error);
            Assert.False(File.Exists(dest));
        }

        [Fact]
        public void Unreachable_server_completes_with_an_error()
        {
            var done = new TaskCompletionSource<EasyHttp.CompletedEventArgs>();
            // With the listener stopped, the request is not served. The download must end with
            // Error set and Cancelled false, so the wait here is longer.
            _listener.Stop();
            new EasyHttp().DownloadFileAsync(_url + "c.zip", null, (s, e) => done.SetResult(e), true, Path.Combine(_dir, "c.zip"));

            Assert.True(done.Task.Wait(40000));
            Assert.NotNull(done.Task.Result.Error);
            Assert.False(done.Task.Result.Cancelled);
        }
    }

    public class PathAndSizeRuleTests
    {
        [Fact]
        public void File_sizes_use_binary_units()
        {
            // Powers of 1024: 1536 / 1024 gives 1.5 KB, and 2 * 1024 * 1024 gives 2 MB. Values
            // under 1024 stay in bytes.
            Assert.Equal("512 B", 512L.ToFileSizeFormat());
            Assert.Equal("1.5 KB", 1536L.ToFileSizeFormat());
            Assert.Equal("2 MB", (2L * 1024 * 1024).ToFileSizeFormat());
        }
    }
}
