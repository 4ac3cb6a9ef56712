/*
 * Carries one progress value from ProgressDispatcher.Update to UpdateProgress handlers; it is
 * read-only after construction.
 */
using Common.Utils;
using System;

namespace Downloader.CommonProgressing
{
    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(int value)
        {
            Value = value;
        }

        public int Value { get; }
    }
}
