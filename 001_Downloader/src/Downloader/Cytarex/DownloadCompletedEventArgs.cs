/*
 * Event payload carrying one DownloadResult value as its only data.
 */
using System;

namespace Downloader.Cytarex
{
    public class DownloadCompletedEventArgs : EventArgs
    {
        public DownloadResult Result { get; set; }
    }
}
