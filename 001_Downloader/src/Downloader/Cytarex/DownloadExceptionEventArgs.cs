/*
 * Event payload that passes a single Exception object to event subscribers.
 */
using System;

namespace Downloader.Cytarex
{
    public class DownloadExceptionEventArgs : EventArgs
    {
        public Exception Exception { get; set; }
    }
}
