/*
 * Tests for WebClientEx, run against a loopback HttpListener that serves a fixed body, header or
 * status code and records each request's HTTP method. They check an asynchronous file download
 * with its progress and completion events, that GetMimeType asks with HEAD and gives an empty
 * string on failure, and that the timeout passed to the constructor ends a request nobody answers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace SimpleSetup.Tests
{
    public class WebClientExTests
    {
        // An HttpListener on 127.0.0.1 that answers every request with the handler and records its method.
        private sealed class Server : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            public readonly List<string> Methods = new List<string>();
            public readonly string Url;

            public Server(Action<HttpListenerResponse> handler)
            {
                // Port 0 makes the system pick a free port, which is read back and released so the
                // HttpListener prefix can claim it.
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
                probe.Stop();
                listener.Prefixes.Add(Url);
                listener.Start();
                // GetContext throws once Dispose closes the listener, and returning from the catch
                // ends this loop.
                Task.Run(() =>
                {
                    while (true)
                    {
                        HttpListenerContext context;
                        try { context = listener.GetContext(); }
                        catch (Exception) { return; }
                        // Methods are recorded in arrival order, so a test can check the sequence
                        // of verbs.
                        Methods.Add(context.Request.HttpMethod);
                        handler(context.Response);
                        // Closing the response sends whatever the handler set or wrote to the
                        // client.
                        context.Response.Close();
                    }
                });
            }

            public void Dispose()
            {
                listener.Close();
            }
        }

        [Fact]
        public async Task DownloadFileAsync_ReportsProgressAndCompletion_AndLeavesTheServedBytes()
        {
            byte[] package = new byte[300000];
            // The fixed seed gives the same 300000 bytes on every run.
            new Random(1).NextBytes(package);
            string tempFile = Path.GetTempFileName();
            using (Server server = new Server(response => response.OutputStream.Write(package, 0, package.Length)))
            using (WebClientEx download = new WebClientEx())
            {
                // Each event is turned into an awaitable task; TrySetResult lets repeated progress
                // events be ignored after the first.
                TaskCompletionSource<bool> progressed = new TaskCompletionSource<bool>();
                TaskCompletionSource<AsyncCompletedEventArgs> completed = new TaskCompletionSource<AsyncCompletedEventArgs>();
                download.DownloadProgressChanged += (sender, e) => progressed.TrySetResult(true);
                download.DownloadFileCompleted += (sender, e) => completed.TrySetResult(e);

                download.DownloadFileAsync(new Uri(server.Url + "SimpleDownloader.zip"), tempFile);

                Task both = Task.WhenAll(progressed.Task, completed.Task);
                // If the 10 second delay finishes first, WhenAny returns the delay and Assert.Same
                // fails instead of the test hanging.
                Assert.Same(both, await Task.WhenAny(both, Task.Delay(10000)));
                Assert.Null((await completed.Task).Error);
            }
            // The file is read only after the using block has disposed the client and the server.
            Assert.Equal(package, File.ReadAllBytes(tempFile));
            File.Delete(tempFile);
        }

        [Fact]
        public void GetMimeType_AsksWithHead_ReturnsTheContentType_AndTheNextRequestIsAGet()
        {
            using (Server server = new Server(response => response.ContentType = "application/zip"))
            using (WebClientEx client = new WebClientEx())
            {
                Assert.Equal("application/zip", client.GetMimeType(server.Url));
                client.DownloadData(server.Url);
                // Getting GET second shows the HEAD used by GetMimeType did not carry over to the
                // next request.
                Assert.Equal(new[] { "HEAD", "GET" }, server.Methods);
            }
        }

        [Fact]
        public void GetMimeType_ReturnsEmpty_WhenTheRequestFails()
        {
            using (Server server = new Server(response => response.StatusCode = 404))
            using (WebClientEx client = new WebClientEx())
            {
                // With a 404 response, GetMimeType returns the empty string instead of throwing.
                Assert.Equal("", client.GetMimeType(server.Url));
            }
        }

        [Fact]
        public void TheTimeoutGivenToTheConstructor_EndsARequestThatIsNeverAnswered()
        {
            // This listener accepts connections but never reads or replies, so only a timeout can
            // end the request.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                using (WebClientEx client = new WebClientEx(500))
                {
                    Stopwatch watch = Stopwatch.StartNew();
                    WebException error = Assert.Throws<WebException>(() => client.DownloadData("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/"));
                    Assert.Equal(WebExceptionStatus.Timeout, error.Status);
                    // Finishing well under 10 seconds shows the 500 ms constructor timeout ended
                    // the request.
                    Assert.InRange(watch.ElapsedMilliseconds, 0, 10000);
                }
            }
            finally
            {
                silent.Stop();
            }
        }
    }
}
