using Common.StatisticsMessaging;

/// <summary>
/// Numbers are fixed by position: explicit 1 and 2, then auto-increment, and DownloadJsonEnd jumps
/// to 30. Inserting a member renumbers those after it.
/// </summary>
public enum Status
{
    Start = 1,
    Completed = 2, 
    DownloadProcessBegin, 
    CompleteHAXMDownload,
    CompleteHAXMInstallation, 
    CompleteBelvoToLauncherMSIDownload, 
    CompleteApkDownload, 
    BeginAdditionOfChromeExtension,
    CompleteChromeExtensionAddition,

    StartEmulator,
    EmulatorCrash,
    StopEmulator,

    StartQEMU, 
    QEMUClash,
    StopQEMU, 

    HWVirtualizationDisabled,
    HWVirtualizationEnabled,
    VirtualizationHWSupport, 
    VirtualizationHWNonSupport,

    MSIInstallationError,
    GeneralError,

    DownloaderInitialization,
    DownloadMsiBegin,
    DownloadHaxmBegin,
    DownloadJsonBegin,
    DownloadApkBegin,
    DownloadIcoBegin,
    DownloadIcoEnd,

    /// <summary>
    /// Explicit value; DownloadIcoEnd is 28, so 29 is unused and later members follow from 30.
    /// </summary>
    DownloadJsonEnd = 30,

    LaunchCommunicator,
    CommunicatorInitialization,

    MSIRunnerInitialization,
    MSIRunnerUpdateComplete,
    MSIRunnerUpdateError,

    UserCancellation,

    NotMeetRequirements,
    MsiInstallerInsufficientPermission,

    BundlerInitializer,
    ExtractingFiles,

    RunDownloader,
    RunDownloaderSuccess,
    RunDownloaderFailed,
    UACApproved,
    UACRejected,

    LaunchDownloaderSuccess,
    LaunchDownloaderFailed,

    DownloaderEnterSilentMode,
    DownloaderExitSilentMode,
    DownloaderAlreadyRunning,
    DownloaderInstallationFinished,
    DownloaderDotNetInstallationRequired,
    DownloaderDotNetStartDownloading,
    DownloaderDotNetCompleteDownloading,
    DownloaderDotNetDownloadingFailed,
    DownloaderDotNetStartInstallation,
    DownloaderDotNetCompleteInstallation,
    DownloaderDotNetInstallationFailed,
    MsiUninstalled,

    UpdaterRunning,
    UacTimeout,
    ThirdPartySoftwareStartInstallation,
    ThirdPartySoftwareInstalled,
    ThirdPartySoftwareFailed,

    LoginScreenSignupBtnClicked,
    LoginScreenLoginBtnClicked,
    PlayStoreApplicationDetailsClicked,
    PlayStoreStartAppDownloading,
    PlayStoreApplicationInstalled,
    PlayStoreApplicationStart,
    PlayStoreLaunched,
    PlayStoreAppInstallCanceled,
    PlayStoreStartPageLoaded,
    LoginGoogleAccSubmitBtnClicked,
    LoginGoogleAccSuccess,
    LoginGoogleAccFailed,
    GoogleRegSignupSubmitBtnClicked,
    GoogleRegSignupSuccess,
    LoginScreenShown,

    AppStartedFromWeb,
    UserAcceptedTermsOfService,
}
