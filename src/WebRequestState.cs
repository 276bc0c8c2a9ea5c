namespace Downloader {
    using System;
    using System.IO;
    using System.Net;

    public delegate void ResponseInfoCallback(string statusDescr, long contentLength, long l1, long l2);
    public delegate void ProgressCallback(int totalBytes, double pctComplete, double transferRate);
    public delegate void DoneCallback();

    /// <summary>
    /// The state of one transfer, handed from callback to callback.
    /// </summary>
    class WebRequestState {
        public WebRequestState(int buffSize) {
            // The buffer is allocated once per transfer and reused by every read, so buffSize caps
            // each chunk.
            bufferRead = new byte[buffSize];
        }
        public WebRequest request;
        public WebResponse response;
        public Uri fileURI;
        public DateTime transferStart;
        public long totalBytes;
        public int bytesRead;
        public Stream streamResponse;
        public byte[] bufferRead;
        public ResponseInfoCallback respInfoCB;
        public ProgressCallback progCB;
        public DoneCallback doneCB;
    }
    /// <summary>
    /// The state of one http(s) transfer.
    /// </summary>
    class HttpWebRequestState : WebRequestState {
        /// <summary>
        /// Adds no fields; the base constructor still allocates the read buffer.
        /// </summary>
        public HttpWebRequestState(int buffSize) : base(buffSize) {
        }
    }
}
