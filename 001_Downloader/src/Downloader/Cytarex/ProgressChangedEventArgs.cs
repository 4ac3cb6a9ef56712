using System;

namespace Downloader.Cytarex
{
    /// <summary>
    /// Bytes of one file downloaded so far (Progress) out of FileLength, after ElapsedMs.
    /// </summary>
    public class ProgressChangedEventArgs : EventArgs
    {
        public string FileUrl { get; set; }
        public long FileLength { get; set; }
        public long Progress { get; set; }
        public long ElapsedMs { get; set; }
    }
}
