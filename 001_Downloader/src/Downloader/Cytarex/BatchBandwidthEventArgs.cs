/*
 * Event payload with no members of its own beyond the EventArgs base.
 */
using System;

namespace Downloader.Cytarex
{
    public class BatchBandwidthEventArgs : EventArgs
    {
    }
}
