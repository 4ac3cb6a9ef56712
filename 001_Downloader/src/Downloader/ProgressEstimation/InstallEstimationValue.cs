namespace Downloader.ProgressEstimation
{
    /// <summary>
    /// Expected durations of the installation steps, in milliseconds.
    /// </summary>
    public class InstallEstimationValue
    {
        public int MsiInstallationMilliseconds { get; set; }
        public int LaunchAndroidMilliseconds { get; set; }
        public int CreateIconsMilliseconds { get; set; }
    }
}
