/*
 * Pairs the ProcessStartInfo that launches an install with the kind of file it installs. Its
 * nested enum is a separate type from the one in InstallCompleteEventArgs.
 */
using System.Diagnostics;

namespace Downloader
{
    public class InstallData
    {
        public enum DownloadFileType
        {
            Msi,            
            DotNet,
            ThirdPartySoftware
        }

        public ProcessStartInfo ProcessStartInfo
        {
            get;
            set;
        }

        public DownloadFileType FileType
        {
            get;
            set;
        }
    }
}
