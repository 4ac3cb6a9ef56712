/*
 * Event payload carrying a single Bandwidth value to its subscribers.
 */
using System;

namespace Downloader.Cytarex
{
    public class BandwidthEventArgs : EventArgs
    {
        public Bandwidth Bandwidth { get; set; }
    }
}
