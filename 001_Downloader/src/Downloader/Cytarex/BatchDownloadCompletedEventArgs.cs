/*
 * Event payload that adds no data to EventArgs; subscribers receive only the notification.
 */
using System;

namespace Downloader.Cytarex
{
    public class BatchDownloadCompletedEventArgs : EventArgs
    {
    }
}
