namespace Downloader.Cytarex
{
    /// <summary>
    /// A file being downloaded; FileLength is -1 while the server has not told it.
    /// </summary>
    public class DownloadFileInfo
    {
        public string FileUrl { get; set; }
        public string FilePath { get; set; }
        public long FileLength { get; set; } = -1;
    }
}
