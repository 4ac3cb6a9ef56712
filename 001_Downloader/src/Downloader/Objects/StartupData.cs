/*
 * Groups the settings a run starts with: quiet mode, user and install folders, remote and local
 * JSON locations, installer and default URLs, a retry count, silent-install command parts and
 * Common app data. It is a plain property bag with no validation or defaults. Strings start as
 * null, flags as false and RetryCount as zero until a caller assigns them.
 */
using Common.Objects;

namespace Downloader.Objects
{
    /// <summary>
    /// A consumer must handle unset members itself, since the class never derives one property from
    /// another.
    /// </summary>
    public class StartupData
    {
        public bool IsQuietMode { get; set; }

        /// <summary>
        /// Folder paths are stored exactly as given; nothing here checks that they exist or adds a
        /// trailing separator.
        /// </summary>
        public string LocalAppDataTempPath { get; set; }

        public string ProfileUserPath { get; set; }

        public string DesktopUserPath { get; set; }

        public string LocalAppDataPath { get; set; }

        public string InstallPath { get; set; }

        public string GameJsonUrl { get; set; }

        public string PlaystoreJsonUrl { get; set; }

        /// <summary>
        /// IsCommonApp and CommonAppData are separate properties; setting one leaves the other
        /// unchanged.
        /// </summary>
        public bool IsCommonApp { get; set; }

        public string DefaultUrl { get; set; }

        /// <summary>
        /// Stored as plain text; no URL format is checked here.
        /// </summary>
        public string InstallerUrl { get; set; }

        //Count of retries to put <exe> file
        public int RetryCount { get; set; }

        /// <summary>
        /// Example: "C:\Windows\system32\msiexec.exe" /i "setup.msi" /qn
        /// the silentmode is the part that comes before the -qn part ("C:\Windows\system32\msiexec.exe /i "setup.msi")
        /// </summary>
        public string SilentMode { get; set; }

        /// <summary>
        /// Example: "C:\Windows\system32\msiexec.exe" /i "setup.msi" /qn
        /// the silentmode arg is the part that comes after the '-qn' part ("-qn")
        /// </summary>
        public string SilentModeArg { get; set; }

        /// <summary>
        /// Example: "C:\Windows\system32\msiexec.exe" /i "setup.msi" /qn
        /// the silentmode is the part that comes before the -qn part ("C:\Windows\system32\msiexec.exe /i "setup.msi")
        /// </summary>
        public string ThirdPartyExe { get; set; }

        /// <summary>
        /// Example: "C:\Windows\system32\msiexec.exe" /i "setup.msi" /qn
        /// the silentmode arg is the part that comes after the '-qn' part ("-qn")
        /// </summary>
        public string ThirdPartyExeArg { get; set; }

        /// <summary>
        /// Local path of JSON file.
        /// </summary>
        public string GameJsonFilePath { get; set; }

        /// <summary>
        /// Local path of JSON playstore file.
        /// </summary>
        public string PlaystoreJsonFilePath { get; set; }

        /// <summary>
        /// Name of exe file provided by main.php
        /// </summary>
        public string ExeFileName { get; set; }

        /// <summary>
        /// Common Downloader parameters
        /// </summary>
        public CommonAppData CommonAppData { get; set; }

        /// <summary>
        /// Loading playstore version by default
        /// </summary>
        public bool IsPlayStoreLaunching { get; set; }
    }
}
