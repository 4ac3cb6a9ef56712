/*
 * Event payload carrying one DownloadFileInfo object to subscribers of the event.
 */
using System;

namespace Downloader.Cytarex
{
    public class FileInfoReceivedEventArgs : EventArgs
    {
        public DownloadFileInfo DownloadFileInfo { get; set; }
    }
}
