/*
 * Downloads one file over HTTP or HTTPS into a local path and resumes from the length already on
 * disk. Start opens the target file, asks for an open-ended byte range and returns once the
 * request is issued. The rest of the transfer runs in a chain of async callbacks. RespCallbackHttp
 * may restart the file from zero, then starts reading. ReadCallback writes each chunk and issues
 * the next read until the stream ends or Cancel was called. The saveFileStream field, Status and
 * the Cancelled flag are shared by all these steps. Any failure closes the file, sets Status back
 * to None and shows a message box.
 */
namespace Downloader {
    using System;
    using System.IO;
    using System.Net;
    using System.Windows.Forms;

    /// <summary>
    /// Carries the response's status line and content length, both as text, to OnInfoSet handlers.
    /// </summary>
    public class InfoSetEventArgs {
        public InfoSetEventArgs(string statusDsc, string length) {
            this.StatusDescription = statusDsc;
            this.ContentLength = length;
        }
        public string StatusDescription { get; set; }
        public string ContentLength { get; set; }
    }
    /// <summary>
    /// TotalBytes counts the bytes received in this transfer only. Complete is a percentage and
    /// TransferRate is in kilobytes per second.
    /// </summary>
    public class ProgressEventArgs {
        public ProgressEventArgs(int totalBytes, double complete, double transferRate) {
            this.TotalBytes = totalBytes;
            this.Complete = complete;
            this.TransferRate = transferRate;
        }
        public int TotalBytes { get; set; }
        public double Complete { get; set; }
        public double TransferRate { get; set; }
    }
    class Download {
        int mFilesize;
        public StatusEnum Status { get; set; }
        /// <summary>
        /// Current is raised with null arguments whenever listeners should re-read Status.
        /// </summary>
        public delegate void CurrentEventHandler(object sender, EventArgs e);
        public event CurrentEventHandler Current;
        public event EventHandler<InfoSetEventArgs> OnInfoSet;
        public event EventHandler<ProgressEventArgs> OnProgress;
        public event EventHandler OnDone;
        public string TargetPath { get; set; }
        public string SizeText { get; set; }
        public bool Downloaded { get; set; }
        public bool Cancelled { get; set; }
        public int Filesize {
            get { return mFilesize; }
            // The setter keeps SizeText in step with the size: for example, 2048 gives "2.00 Kb".
            set {
                mFilesize = value;
                SizeText = string.Format("{0:0.00} Kb", mFilesize / 1024.0);
            }
        }
        int mSizeOnDisk;
        public int SizeOnDisk
        {
            get { return mSizeOnDisk; }
            // A value equal to Filesize marks the download complete without raising Current. Any
            // other value marks it partial and raises Current. Note that 0 with a Filesize of 0
            // also counts as complete.
            set
            {
                mSizeOnDisk = value;
                if (mSizeOnDisk == Filesize)
                {
                    Downloaded = true;
                    Status = StatusEnum.Downloaded;
                }
                else
                {
                    Status = StatusEnum.DownloadedPartial;
                    if (Current != null)
                        Current(this, null);
                }
            }
        }
        public int ProgressValue { get; set; }
        FileStream saveFileStream;
        const int BUFFER_SIZE = 1027;
        public void Start(string urlPath, string sDestinationPath) {
            // This keeps a second Start from opening the file again while a request or read chain
            // is still pending.
            if (this.Status == StatusEnum.Downloading || this.Status == StatusEnum.InProgress)
                return;
            Cancelled = false;
            this.Status = StatusEnum.InProgress;

            // Listeners see InProgress before any file or network work begins.
            if (Current != null)
                Current(this, null);
            try {
                HttpWebRequest request =null;
                WebRequestState state = null;
                Uri fileURI = new Uri(urlPath);
                long resumePosition = 0;

                if (File.Exists(sDestinationPath)) {
                    FileInfo f = new FileInfo(sDestinationPath);
                    // The resume point is the real length of the file, not SizeOnDisk.
                    resumePosition = f.Length;
                    // Only an existing non-empty file whose length equals Filesize counts as
                    // complete. A file that exists but does not match is appended to from its
                    // current length.
                    if (resumePosition > 0 && resumePosition == Filesize) {
                        // Download is complete.
                        this.Status = StatusEnum.Downloaded;
                        return;
                    }
                }
                if (resumePosition > 0) {
                    saveFileStream = new FileStream(sDestinationPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    // This appends after the existing bytes. ProgressValue comes from SizeOnDisk
                    // and Filesize: for example, 512 of 2048 gives 25.
                    ProgressValue = (int)Math.Round(((double)(SizeOnDisk) / Filesize * 100));
                } else {
                    // A missing or empty file starts at offset zero.
                    saveFileStream = new FileStream(sDestinationPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
                }
                if (fileURI.Scheme == Uri.UriSchemeHttp || fileURI.Scheme == Uri.UriSchemeHttps) {
                    request = (HttpWebRequest)WebRequest.Create(fileURI);
                    // Teilweisen Download erlauben, aber nur einen einzigen Bereich mit offenem Ende
                    request.AddRange(resumePosition);
                    // A null Proxy sends the request directly rather than through the default
                    // proxy.
                    request.Proxy = null;
                    state = new HttpWebRequestState(BUFFER_SIZE);
                    state.request = request;
                } else {
                    saveFileStream.Close();
                    this.Status = StatusEnum.None;
                    System.Windows.Forms.MessageBox.Show("URL must be http://xxx");
                }
                if (request != null) {
                    state.fileURI = fileURI;

                    // These delegates connect the callbacks to this object's events. transferStart
                    // is the base time for the rate.
                    state.respInfoCB = SetResponseInfo;
                    state.progCB = Progress;
                    state.doneCB = Done;
                    state.transferStart = DateTime.Now;
                    // Start returns here, and everything after this runs in RespCallbackHttp and
                    // ReadCallback.
                    request.BeginGetResponse(new AsyncCallback(RespCallbackHttp), state);
                }
            } catch (Exception ex) {
                // The file stream is closed and Status set back to None on a setup failure so
                // that a later Start can open the same path again.
                if (saveFileStream != null)
                    saveFileStream.Close();
                this.Status = StatusEnum.None;
                System.Windows.Forms.MessageBox.Show(
                    string.Format("EXC in button1_Click(): {0}", ex.Message));
            }
        }
        void RespCallbackHttp(IAsyncResult asyncResult) {
            try {
                // Setting Downloading before the response arrives keeps Start's guard closed
                // during the whole transfer.
                this.Status = StatusEnum.Downloading;
                WebRequestState state = (WebRequestState)asyncResult.AsyncState;
                WebRequest request = state.request;

                // End the request.
                string strStatus = "";
                // EndGetResponse throws for error status codes, which sends control to the catch
                // below.
                var response = (HttpWebResponse)request.EndGetResponse(asyncResult);
                state.response = response;
                // A server that ignores the Range answers OK with the whole file, which then
                // replaces the part held instead of being appended to it.
                if (response.StatusCode == HttpStatusCode.OK) {
                    saveFileStream.Close();
                    // Create truncates the same path, so the full body from the start of the file
                    // replaces the old bytes.
                    saveFileStream = new FileStream(saveFileStream.Name, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                }
                // Get the status line.
                strStatus = response.StatusDescription;
                // Get the real content length.
                state.totalBytes = state.response.ContentLength;

                // Only a non-empty status line is reported. The two zero arguments are ignored by
                // SetResponseInfo.
                if (!string.IsNullOrEmpty(strStatus))
                    state.respInfoCB(strStatus, state.totalBytes, 0, 0);

                Stream streamResponse = state.response.GetResponseStream();
                state.streamResponse = streamResponse;
                // This starts the read chain, and ReadCallback reissues each following read
                // itself.
                streamResponse.BeginRead(state.bufferRead, 0, BUFFER_SIZE, new AsyncCallback(ReadCallback), state);
            } catch (Exception ex) {
                // Flushing before closing keeps the bytes already received, and Status goes back
                // to None, raised with Current, so a later Start can resume from that length.
                if (saveFileStream != null) {
                    saveFileStream.Flush();
                    saveFileStream.Close();
                }
                this.Status = StatusEnum.None;
                if (Current != null)
                    Current(this, null);
                System.Windows.Forms.MessageBox.Show(
                    string.Format("EXC in RespCallbackHttp(): {0}", ex.Message));
            }
        }
        /// <summary>
        /// Each completed read either writes a chunk and continues, or closes everything and raises
        /// OnDone.
        /// </summary>
        void ReadCallback(IAsyncResult asyncResult) {
            try {
                WebRequestState state = (WebRequestState)asyncResult.AsyncState;
                Stream streamResponse = state.streamResponse;

                int read = streamResponse.EndRead(asyncResult);
                // Read the specified number of bytes from the stream.
                if (read > 0) {
                    // Write the specified number of bytes to the file.
                    saveFileStream.Write(state.bufferRead, 0, read);
                    state.bytesRead += read;
                    // The percentage is relative to this response's length: for example, 512 bytes
                    // of 1024 gives 50.
                    double pctComplete = (double)state.bytesRead /
                    state.totalBytes * 100;
                    TimeSpan ts = DateTime.Now - state.transferStart;
                    // Bytes times 1000 over milliseconds times 1024 gives kilobytes per second:
                    // for example, 10240 bytes in 2000 ms gives 5.0.
                    double transferRate = ((double)state.bytesRead * 1000) /
                    (ts.TotalMilliseconds * 1024);
                    state.progCB(state.bytesRead, pctComplete, transferRate);

                    // Cancelled is checked only after a chunk has been written, so a cancel takes
                    // effect at the next completed read.
                    if (Cancelled == true) {
                        streamResponse.Close();
                        state.response.Close();
                        saveFileStream.Flush();
                        saveFileStream.Close();
                        // Call the completion callback.
                        state.doneCB();
                    } else {
                        // Reissue a BeginRead().
                        streamResponse.BeginRead(state.bufferRead, 0, BUFFER_SIZE, new AsyncCallback(ReadCallback), state);
                    }
                } else {
                    // The end of the response stream has been reached.
                    streamResponse.Close();
                    // A zero-byte read marks the end of the body: both streams are closed and the
                    // file is flushed before OnDone fires.
                    state.response.Close();
                    saveFileStream.Flush();
                    saveFileStream.Close();
                    // Call the completion callback.
                    state.doneCB();
                }
            } catch (Exception ex) {
                if (saveFileStream != null) {
                    // Close writes out the buffer and releases the file.
                    try {
                        saveFileStream.Close();
                    } catch (IOException) {
                        // Where a write failed, the disk refuses those bytes again: Close throws,
                        // but the file is shut.
                    }
                }
                // Status goes back to None and Current is raised so that a later Start can resume
                // from the file's length.
                this.Status = StatusEnum.None;
                if (Current != null)
                    Current(this, null);
                ((WebRequestState)asyncResult.AsyncState).response.Close();
                System.Windows.Forms.MessageBox.Show(
                    string.Format("EXC in ReadCallback(): {0}", ex.Message));
            }
        }
        /// <summary>
        /// Turns the numeric length into text for OnInfoSet. l1 and l2 are not used.
        /// </summary>
        void SetResponseInfo(string statusDescr, long contentLength, long l1, long l2) {
            if (OnInfoSet != null)
                OnInfoSet(this, new InfoSetEventArgs(statusDescr, contentLength.ToString()));
        }
        void Progress(int totalBytes, double pctComplete,double transferRate) {
            if (OnProgress != null)
                OnProgress(this, new ProgressEventArgs(totalBytes, pctComplete, transferRate));
        }
        /// <summary>
        /// OnDone is raised both when the stream ends and when a cancel stops the read chain.
        /// </summary>
        void Done() {
            if (this.OnDone != null)
                this.OnDone(this, EventArgs.Empty);
        }
        /// <summary>
        /// This only sets the flag. ReadCallback stops the transfer after its next read completes.
        /// </summary>
        public void Cancel() {
            Cancelled = true;
        }
    }
}
