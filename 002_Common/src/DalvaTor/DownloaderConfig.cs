namespace DalvaTor
{
    /// <summary>
    /// The service's start arguments, saved as XML so a start without arguments can reuse them.
    /// </summary>
    public class DownloaderConfig
    {
        public string DownloaderFile { get; set; }
        public string UserLocalAppDataTemp { get; set; }
        public string ProfileUserPath { get; set; }
        public string DesktopUserPath { get; set; }
        public string UserLocalAppData { get; set; }
        public string CommunicatorPath { get; set; }
        public string JsonPath { get; set; }
        public string SilentMode { get; set; }
        public string SilentModeArgs { get; set; }
        public string Hwid { get; set; }
        public string InstId { get; set; }
        public string ApkPackageName { get; set; }
        public bool LaunchPlayStore { get; set; }
    }
}
