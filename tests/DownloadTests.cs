namespace Downloader.Tests {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using Xunit;

    /// <summary>
    /// Drives Download as the window does, against an HttpListener on 127.0.0.1 that serves
    /// the bytes made here and logs each request's Range header.
    /// </summary>
    public class DownloadTests : IDisposable {
        /// <summary>
        /// Truncating i * 7 to a byte repeats every 256 bytes, so a copy appended at offset 50000
        /// (not a multiple of 256) fails the comparison.
        /// </summary>
        readonly byte[] data = Enumerable.Range(0, 100000).Select(i => (byte)(i * 7)).ToArray();
        readonly List<string> ranges = new List<string>();
        readonly HttpListener listener = new HttpListener();
        readonly string path = Path.GetTempFileName();
        readonly string url;
        readonly Download download = new Download();
        readonly ManualResetEvent done = new ManualResetEvent(false);

        public DownloadTests() {
            // Binding port 0 lets the OS pick a free port, released before the HttpListener claims
            // it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            url = string.Format("http://127.0.0.1:{0}/", ((IPEndPoint)free.LocalEndpoint).Port);
            free.Stop();
            listener.Prefixes.Add(url);
            listener.Start();
            listener.BeginGetContext(Serve, null);
            download.OnDone += delegate { done.Set(); };
        }
        bool ignoreRange;
        // "Range: bytes=N-" is answered with 206 and the bytes from N on, unless ignoreRange is
        // set; a path other than "/" with 404.
        void Serve(IAsyncResult result) {
            try {
                HttpListenerContext context = listener.EndGetContext(result);
                // Re-armed before handling, so a second request is accepted while this one is
                // served.
                listener.BeginGetContext(Serve, null);
                string range = context.Request.Headers["Range"];
                lock (ranges) ranges.Add(range);
                if (ignoreRange) range = null;
                // Only the open-ended form is parsed: "bytes=50000-" gives 50000.
                int start = range == null ? 0 : int.Parse(range.Substring(6).TrimEnd('-'));
                if (range != null) context.Response.StatusCode = 206;
                // Checked after the 206, so a wrong path still gets 404 with the body sent.
                if (context.Request.Url.AbsolutePath != "/") context.Response.StatusCode = 404;
                context.Response.ContentLength64 = data.Length - start;
                context.Response.OutputStream.Write(data, start, data.Length - start);
                context.Response.Close();
            } catch (Exception) {
                // The listener stopped, or the client closed after a Cancel.
            }
        }
        public void Dispose() {
            listener.Close();
            File.Delete(path);
        }
        void StartAndWait() {
            download.Start(url, path);
            // The timeout makes a hung transfer fail instead of blocking the run.
            Assert.True(done.WaitOne(10000));
        }

        [Fact]
        public void DownloadsTheServedBytesWithInfoProgressAndDone() {
            InfoSetEventArgs info = null;
            ProgressEventArgs last = null;
            download.OnInfoSet += (sender, e) => info = e;
            download.OnProgress += (sender, e) => last = e;
            StartAndWait();
            Assert.Equal(data, File.ReadAllBytes(path));
            // The server answers 206 only when a Range header came, so even a fresh download must
            // send one.
            Assert.Equal("Partial Content", info.StatusDescription);
            Assert.Equal("100000", info.ContentLength);
            Assert.Equal(100, last.Complete);
        }

        [Fact]
        public void CancelKeepsAShorterPrefix() {
            // Cancelling on the first progress event leaves between 1 byte and one short of the
            // whole.
            download.OnProgress += (sender, e) => download.Cancel();
            StartAndWait();
            byte[] kept = File.ReadAllBytes(path);
            Assert.InRange(kept.Length, 1, data.Length - 1);
            Assert.Equal(data.Take(kept.Length), kept);
        }

        [Fact]
        public void SizeAndStateFollowFilesizeAndSizeOnDisk() {
            int current = 0;
            download.Current += delegate { current++; };
            // 1536 / 1024 = 1.50.
            download.Filesize = 1536;
            Assert.Equal("1.50 Kb", download.SizeText);
            download.SizeOnDisk = 2000;
            Assert.Equal(StatusEnum.DownloadedPartial, download.Status);
            download.SizeOnDisk = 1000;
            Assert.Equal(StatusEnum.DownloadedPartial, download.Status);
            Assert.Equal(2, current);
            download.SizeOnDisk = 1536;
            Assert.Equal(StatusEnum.Downloaded, download.Status);
        }

        [Fact]
        public void SecondStartWhilePendingSendsNoRequest() {
            // Not awaited, so the second Start finds this one still pending.
            download.Start(url, path);
            StartAndWait();
            Assert.Single(ranges);
        }

        [Fact]
        public void ResumeAsksForTheRestAndStartsAtThePartHeld() {
            File.WriteAllBytes(path, data.Take(data.Length / 2).ToArray());
            download.Filesize = data.Length;
            download.SizeOnDisk = data.Length / 2;
            StartAndWait();
            // 50000 of 100000 held gives 50.
            Assert.Equal(50, download.ProgressValue);
            Assert.Equal(new[] { "bytes=50000-" }, ranges);
            Assert.Equal(data, File.ReadAllBytes(path));
        }

        [Fact]
        public void ResumeFromAServerThatIgnoresTheRangeKeepsOneCopy() {
            // The server then sends all 100000 bytes with no Range answer; the file must not grow
            // to 150000.
            ignoreRange = true;
            File.WriteAllBytes(path, data.Take(data.Length / 2).ToArray());
            download.Filesize = data.Length;
            StartAndWait();
            Assert.Equal(data, File.ReadAllBytes(path));
        }

        [Fact]
        public void ARefusedStartSetsNoneAndTheCorrectedStartDownloads() {
            try {
                download.Start("not a url", path);
            } catch (TypeInitializationException) {
                // With no display the message box cannot open.
            }
            Assert.Equal(StatusEnum.None, download.Status);
            StartAndWait();
            Assert.Equal(data, File.ReadAllBytes(path));
        }

        [Theory]
        [InlineData("missing", null)]
        [InlineData("", "/dev/full")]
        public void AFailedTransferSetsNoneAndRaisesCurrent(string file, string target) {
            var refused = new ManualResetEvent(false);
            download.Current += delegate { if (download.Status == StatusEnum.None) refused.Set(); };
            try {
                download.Start(url + file, target ?? path);
            } catch (TypeInitializationException) {
                // With no display the message box throws, out of Start where the response came
                // at once.
            }
            Assert.True(refused.WaitOne(10000));
        }

        [Fact]
        public void StartOnACompleteFileSendsNoRequest() {
            // The file already matches Filesize, so Start finishes without a request.
            File.WriteAllBytes(path, data);
            download.Filesize = data.Length;
            download.Start(url, path);
            Assert.Equal(StatusEnum.Downloaded, download.Status);
            Assert.Empty(ranges);
        }
    }
}
