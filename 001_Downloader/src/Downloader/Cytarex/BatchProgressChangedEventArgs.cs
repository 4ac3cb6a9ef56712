/*
 * Event payload with no fields; only the event firing carries meaning.
 */
using System;

namespace Downloader.Cytarex
{
    public class BatchProgressChangedEventArgs : EventArgs
    {
    }
}
