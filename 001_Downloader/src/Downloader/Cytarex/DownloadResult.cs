using System;

namespace Downloader.Cytarex
{
    /// <summary>
    /// How a download ended: Success, or the last Exception after every try failed.
    /// </summary>
    public class DownloadResult
    {
        public string FileUrl { get; set; }
        public string FilePath { get; set; }
        public bool Success { get; set; }
        public int TriesCount { get; set; }
        public Exception Exception { get; set; }
    }
}
