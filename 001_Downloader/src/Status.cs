/// <summary>
/// Numbered status events, from start and downloads through emulator, QEMU, MSI, .NET and
/// third-party setup to login, Play Store and web actions. Every member has an explicit value from
/// 1 to 81, with 29 unassigned, so reordering members leaves each number unchanged. Casting an int
/// to Status never fails: 29, 0 or any number above 81 yields an unnamed value that Enum.IsDefined
/// rejects and ToString prints as the bare number.
/// </summary>
public enum Status
{
    Start = 1,
    Completed = 2,
    DownloadProcessBegin = 3,
    CompleteHAXMDownload = 4,
    CompleteHAXMInstallation = 5,
    CompleteMobiGameLauncherMSIDownload = 6,
    CompleteApkDownload = 7,
    BeginAdditionOfChromeExtension = 8,
    CompleteChromeExtensionAddition = 9,
    StartEmulator = 10,

    EmulatorCrash = 11,
    StopEmulator = 12,

    StartQEMU = 13,
    QEMUClash = 14,
    StopQEMU = 15,
    HWVirtualizationDisabled = 16,


    HWVirtualizationEnabled = 17,

    VirtualizationHWSupport = 18,
    VirtualizationHWNonSupport = 19,

    MSIInstallationError = 20,
    GeneralError = 21,


    DownloaderInitialization = 22,
    DownloadMsiBegin = 23,
    DownloadHaxmBegin = 24,
    DownloadJsonBegin = 25,
    DownloadApkBegin = 26,


    DownloadIcoBegin = 27,
    DownloadIcoEnd = 28,

    DownloadJsonEnd = 30,

    LaunchCommunicator = 31,
    CommunicatorInitialization = 32,

    MSIRunnerInitialization = 33,
    MSIRunnerUpdateComplete = 34,
    MSIRunnerUpdateError = 35,
    UserCancellation = 36,
    NotMeetRequirements = 37,
    MsiInstallerInsufficientPermission = 38,

    BundlerInitializer = 39,
    ExtractingFiles = 40,

    RunDownloader = 41,
    RunDownloaderSuccess = 42,
    RunDownloaderFailed = 43,
    UACApproved = 44,
    UACRejected = 45,

    LaunchDownloaderSuccess = 46,
    LaunchDownloaderFailed = 47,

    DownloaderEnterSilentMode = 48,
    DownloaderExitSilentMode = 49,

    DownloaderAlreadyRunning = 50,
    DownloaderInstallationFinished = 51,

    DownloaderDotNetInstallationRequired = 52,
    DownloaderDotNetStartDownloading = 53,
    DownloaderDotNetCompleteDownloading = 54,
    DownloaderDotNetDownloadingFailed = 55,
    DownloaderDotNetStartInstallation = 56,
    DownloaderDotNetCompleteInstallation = 57,
    DownloaderDotNetInstallationFailed = 58,

    MsiUninstalled = 59,
    UpdaterRunning = 60,

    UacTimeout = 61,

    ThirdPartySoftwareStartInstallation = 62,
    ThirdPartySoftwareInstalled = 63,
    ThirdPartySoftwareFailed = 64,

    LoginScreenSignupBtnClicked = 65,
    LoginScreenLoginBtnClicked = 66,
    PlayStoreApplicationDetailsClicked = 67,
    PlayStoreStartAppDownloading = 68,
    PlayStoreApplicationInstalled = 69,
    PlayStoreApplicationStart = 70,
    PlayStoreLaunched = 71,
    PlayStoreAppInstallCanceled = 72,
    PlayStoreStartPageLoaded = 73,
    LoginGoogleAccSubmitBtnClicked = 74,
    LoginGoogleAccSuccess = 75,
    LoginGoogleAccFailed = 76,
    GoogleRegSignupSubmitBtnClicked = 77,
    GoogleRegSignupSuccess = 78,
    LoginScreenShown = 79,
    AppStartedFromWeb = 80,
    UserAcceptedTermsOfService = 81,

}
