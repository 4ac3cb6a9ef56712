using Common.Objects;

namespace Downloader.CommonProgressing.RemoteDownloaderInfo
{
    /// <summary>
    /// What a running Downloader tells a second one through the "Info" IPC endpoint.
    /// </summary>
    public interface IRemoteDownloaderInfo
    {
        int GetProcessId();
        int GetProgressValue();
        bool IsQuiteMode();
        ApplicationData GetApplicationData();
        PlayStoreData GetPlaystoreData();
        ProgressStatus GetProgressStatus();
        string GetStatusText();
        string GetDownloadSpeedText();
        string GetTimeRemainingText();
    }
}
