namespace Downloader.Cytarex
{
    /// <summary>
    /// A file's mean download speed over the last minute, in bytes a second.
    /// </summary>
    public class Bandwidth
    {
        public string FileUrl { get; set; }
        public long Mean1Minute { get; set; }
    }
}
