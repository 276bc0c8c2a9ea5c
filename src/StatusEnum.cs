namespace Downloader {
    /// <summary>
    /// The state of a download. None, the default, is a download that is not running.
    /// </summary>
    public enum StatusEnum {
        None,
        InProgress,
        Downloading,
        DownloadedPartial,
        Downloaded
    }
}
