/*
 * Progress stages from Initializing to Done, covering download, app and .NET installation, their
 * failures, and waiting for user login.
 */
namespace Downloader.CommonProgressing
{
    public enum ProgressStatus
    {
        Initializing,
        Downloading,
        PreparingAppStart,
        PreparingInstallation,
        Installing,
        WaitingDotNet,
        StartApp,
        InstallationFailed,
        DotNetInstallationFailed,
        DotNetInstallationComplete,
        WaitingForUserLogin,
        Done
    }
}
