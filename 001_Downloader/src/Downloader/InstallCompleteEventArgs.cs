/*
 * Event data giving the kind of item installed and an integer exit code, with its own nested enum.
 */
using System;

namespace Downloader
{
    public class InstallCompleteEventArgs : EventArgs
    {
        public enum DownloadFileType
        {
            Msi,
            DotNet,
            ThirdPartySoftware
        }

        public DownloadFileType FileType
        {
            get;
            set;
        }

        public int ExitCode
        {
            get;
            set;
        }
    }
}
