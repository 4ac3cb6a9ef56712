/*
 * Drives the whole install from one window. StartWork runs Work on a background thread. Work reads
 * the app data, measures the machine, decides whether the emulator MSI is needed, sets up the time
 * estimate and starts DownloadManager. DownloadManager's completion builds an InstallationQueue,
 * and the queue's completion launches the app as SilentMode asks. Finish then ends the process.
 * State is shared across threads through ProgressStatus, the text fields, envData, msiUrl and
 * dotNetUrl, and through Program.applicationData and Program.playStoreData. UI changes always go
 * through Ui. Mirror is a separate mode that only polls another Downloader.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Common.Extensions;
using Common.Objects;
using Common.StatisticsMessaging;
using Common.Utils;
using Downloader.CommonProgressing;
using Downloader.CommonProgressing.RemoteDownloaderInfo;
using Downloader.Cytarex;
using Downloader.Helpers;
using Downloader.Objects;
using Downloader.PerformanceBenchmark;
using Downloader.ProgressEstimation;
using log4net;
using log4net.Appender;

namespace Downloader
{
    /// <summary>
    /// The progress window. Its work runs off the UI thread and marshals each UI update; in quiet
    /// mode it is never shown.
    /// </summary>
    public partial class FormMain : Form
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// GetStatusText indexes this map. Every status passed to SetStatus or Finish needs an
        /// entry here, or a KeyNotFoundException follows.
        /// </summary>
        private static readonly Dictionary<ProgressStatus, string> StatusTexts = new Dictionary<ProgressStatus, string>
        {
            { ProgressStatus.Initializing, "Initializing..." },
            { ProgressStatus.Downloading, "Downloading..." },
            { ProgressStatus.PreparingAppStart, "Preparing to start the game..." },
            { ProgressStatus.PreparingInstallation, "Preparing installation..." },
            { ProgressStatus.Installing, "Installing..." },
            { ProgressStatus.WaitingDotNet, "Waiting for .NET Framework..." },
            { ProgressStatus.StartApp, "Starting the game..." },
            { ProgressStatus.InstallationFailed, "Installation failed." },
            { ProgressStatus.DotNetInstallationFailed, ".NET Framework installation failed." },
            { ProgressStatus.DotNetInstallationComplete, ".NET Framework is installed." },
            { ProgressStatus.WaitingForUserLogin, "Waiting for login..." },
            { ProgressStatus.Done, "Done." }
        };

        private readonly StartupData startupData;
        private readonly Statistics stats;
        private readonly int port;
        private EnvironmentData envData;
        private string msiUrl;
        private string dotNetUrl;
        /// <summary>
        /// Holds the last speed and time texts so the Get...Text methods return them without
        /// reading the labels.
        /// </summary>
        private string speedText = string.Empty;
        private string timeRemainingText = string.Empty;
        /// <summary>
        /// These two fields are set only by Mirror and used only by the mirror timer.
        /// </summary>
        private RemoteDownloaderInfoClient mirroredDownloader;
        private int mirroredProcessId;
        /// <summary>
        /// Filled by EstimateProgress. SetStatus checks it so the estimate moves to a status's step
        /// only while that step is not yet passed.
        /// </summary>
        private readonly List<ProgressStepEstimation> etaSteps = new List<ProgressStepEstimation>();

        public ProgressStatus ProgressStatus { get; private set; } = ProgressStatus.Initializing;

        public FormMain(StartupData startupData, Statistics stats, int port)
        {
            InitializeComponent();
            this.startupData = startupData;
            this.stats = stats;
            this.port = port;
            // No handle exists yet, so InvokeRequired is false and Ui applies the label at once on
            // the constructing thread.
            SetStatus(ProgressStatus.Initializing);
        }

        public string GetStatusText()
        {
            return StatusTexts[ProgressStatus];
        }

        public string GetDownloadSpeedText()
        {
            return speedText;
        }

        public string GetTimeRemainingText()
        {
            return timeRemainingText;
        }

        public void StartWork()
        {
            // The handle must exist before the work thread marshals to it, shown or not.
            CreateHandle();
            // A background thread, so the work thread does not keep the process running after
            // Application.Exit.
            new Thread(Work) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Shows the progress of a Downloader running in quiet mode until its process ends.
        /// </summary>
        internal void Mirror(RemoteDownloaderInfoClient client, int processId)
        {
            mirroredDownloader = client;
            mirroredProcessId = processId;
            mirrorTimer.Start();
        }

        private void mirrorTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // GetProcessById throws once the mirrored process has ended. That throw, or any
                // failing client call, is what ends mirroring in the catch below.
                using (Process.GetProcessById(mirroredProcessId))
                {
                }

                // Writes both the labels and the fields, so this window answers the Get...Text
                // calls the same way as the one it mirrors.
                SetProgress(mirroredDownloader.GetProgressValue());
                ProgressStatus = mirroredDownloader.GetProgressStatus();
                lblStatus.Text = mirroredDownloader.GetStatusText();
                lblSpeed.Text = speedText = mirroredDownloader.GetDownloadSpeedText();
                lblTimeLeft.Text = timeRemainingText = mirroredDownloader.GetTimeRemainingText();
            }
            catch (Exception ex)
            {
                log.Info("The mirrored Downloader has ended.", ex);
                mirrorTimer.Stop();
                mirroredDownloader.Disconnect();
                // Mirror mode has no other exit. Losing the other process closes this one.
                Application.Exit();
            }
        }

        private void Work()
        {
            try
            {
                stats.ActionLog(Status.DownloaderInitialization);
                if (Program.isQuietMode)
                {
                    stats.ActionLog(Status.DownloaderEnterSilentMode);
                }

                // IPC starts listening before the dispatcher events are wired, so outside parties
                // can reach the process from the start.
                IpcServer.StartListening(port);
                // The dispatcher may raise these events from any thread, so every UI change is
                // marshalled through Ui.
                ProgressDispatcher.Instance.UpdateProgress += (s, e) => Ui(() => SetProgress(e.Value));
                ProgressDispatcher.Instance.ProgressComplete += (s, e) => Finish(ProgressStatus.Done);
                ProgressDispatcher.Instance.HideForm += (s, e) => Ui(Hide);
                ProgressDispatcher.Instance.ErrorReportsCollecting += (s, e) => SendArtifactsLog();

                if (!ReadApplicationData())
                {
                    SilentMessageBox.Instance.ShowError(log, "Can't read application data from server.");
                    stats.ActionLog(Status.GeneralError);
                    Finish(ProgressStatus.InstallationFailed);
                    return;
                }

                // SysInfo blocks for about a second while it samples the CPU.
                var sysInfo = new SysInfo(startupData.InstallPath);
                stats.SendSysInfo(sysInfo);
                ShowIntroVideo(sysInfo.OS);
                // Sets envData, msiUrl and dotNetUrl. EstimateProgress reads envData, and
                // DownloadManager and its completion handler need the two URLs, so this call must
                // come first.
                envData = ReadEnvironmentData(sysInfo);
                EstimateProgress();

                SetStatus(ProgressStatus.Downloading);
                var downloadManager = new DownloadManager(stats, startupData, envData, Program.applicationData, Program.playStoreData, msiUrl, dotNetUrl);
                downloadManager.ProgressChanged += DownloadManager_ProgressChanged;
                downloadManager.DownloadCompleted += DownloadManager_DownloadCompleted;
                // Returns at once. The rest of the flow continues in the DownloadManager handlers,
                // outside this try block.
                downloadManager.StartDownloadAsync();
            }
            catch (Exception ex)
            {
                log.Error("Downloader failed.", ex);
                stats.SendException(ex);
                Finish(ProgressStatus.InstallationFailed);
            }
        }

        /// <summary>
        /// Each source is optional, but a source whose URL is set and that can't be read fails the
        /// whole step. When neither URL is set, nothing is read here and true is returned.
        /// </summary>
        private bool ReadApplicationData()
        {
            Directory.CreateDirectory(startupData.LocalAppDataPath);
            Func<string, bool> showError = message => SilentMessageBox.Instance.ShowError(log, message);
            if (!string.IsNullOrEmpty(startupData.GameJsonUrl))
            {
                Program.applicationData = StartupDataManager.TryReadApplicationData<ApplicationData>(startupData, startupData.GameJsonUrl, startupData.GameJsonFilePath, Program.isQuietMode, showError);
                if (Program.applicationData == null)
                {
                    return false;
                }
            }

            if (!string.IsNullOrEmpty(startupData.PlaystoreJsonUrl))
            {
                Program.playStoreData = StartupDataManager.TryReadApplicationData<PlayStoreData>(startupData, startupData.PlaystoreJsonUrl, startupData.PlaystoreJsonFilePath, Program.isQuietMode, showError);
                if (Program.playStoreData == null)
                {
                    return false;
                }
            }

            // Launching through the play store happens only when there is play store data and no
            // game data.
            startupData.IsPlayStoreLaunching = Program.applicationData == null && Program.playStoreData != null;
            stats.ApkPackageName = Program.applicationData?.ApkPackageName ?? string.Empty;
            stats.GoogleAnalyticsId = StringExtensions.Coalesce(startupData.CommonAppData?.GoogleAnalyticsId, Program.applicationData?.GoogleAnalyticsId, Program.playStoreData?.GoogleAnalyticsId);
            stats.SourceUrl = StringExtensions.Coalesce(Program.playStoreData?.SourceUrl, startupData.CommonAppData?.Source);
            stats.InstallApp(StringExtensions.Coalesce(Program.applicationData?.AppName, startupData.CommonAppData?.GameTitle, Program.playStoreData?.Caption));
            return true;
        }

        private void ShowIntroVideo(string os)
        {
            string videoUrl = Program.applicationData?.GameIntroVideoUrl;
            // Nothing is shown in quiet mode or without a video URL. Other failures below are only
            // logged, so the install goes on without the video.
            if (Program.isQuietMode || string.IsNullOrEmpty(videoUrl))
            {
                return;
            }

            // The browser must be created and added on the UI thread, while this method runs on
            // the work thread.
            Ui(() =>
            {
                try
                {
                    if (BrowserFeatureControl.IsHtml5Supported(os))
                    {
                        var browser = new WebBrowser { Location = new System.Drawing.Point(20, 10), Size = new System.Drawing.Size(600, 195) };
                        Controls.Add(browser);
                        browser.Navigate(videoUrl);
                    }
                }
                catch (Exception ex)
                {
                    log.Warn("Can't show the intro video.", ex);
                }
            });
        }

        /// <summary>
        /// A failed look-up of the installed emulator counts as not installed.
        /// </summary>
        private EnvironmentData ReadEnvironmentData(SysInfo sysInfo)
        {
            dotNetUrl = ConfigurationManager.AppSettings["DotNetInstallerUrl"];
            UpdateData updateData = MsiHelper.GetMsiUrl(startupData.InstallerUrl, Program.isQuietMode);
            // On 64-bit systems DownloadUrl is preferred, with the x86 URL as fallback. 32-bit
            // systems only use the x86 URL. Without update data, msiUrl is null.
            msiUrl = Environment.Is64BitOperatingSystem ? StringExtensions.Coalesce(updateData?.DownloadUrl, updateData?.DownloadUrlx86) : updateData?.DownloadUrlx86;

            string installedVersion;
            try
            {
                installedVersion = MsiInterop.GetProductVersion(ConfigurationManager.AppSettings["EmulatorProductName"]);
            }
            catch (Exception ex)
            {
                log.Warn("Can't read the installed emulator version.", ex);
                installedVersion = string.Empty;
            }

            var data = new EnvironmentData { SysInfo = sysInfo, IsEmulatorInstalled = !string.IsNullOrEmpty(installedVersion) };
            // An update is needed only when an MSI URL exists and the emulator is either missing
            // or has a lower version than the update. updateData.Version is reached only when
            // msiUrl is non-empty, and that holds only when updateData is not null.
            data.EmulatorNeedsUpdate = !string.IsNullOrEmpty(msiUrl) && (!data.IsEmulatorInstalled || MsiHelper.ParseVersion(installedVersion) < updateData.Version);
            log.Info($"Installed emulator version: '{installedVersion}', needs update: {data.EmulatorNeedsUpdate}.");
            return data;
        }

        private void EstimateProgress()
        {
            // Times work on a 10 MB file in the temp folder. The milliseconds pick the closest
            // stored set of step durations.
            long benchmark = BenchmarkProcessor.RunBenchmarkAndGetMilliseconds(10 * 1024 * 1024, Path.Combine(Path.GetTempPath(), "benchmark.tmp"), 3);
            InstallEstimationValue estimation = BenchmarkValues.GetClosestEstimaton(benchmark);
            // Step lengths are whole seconds. Downloading starts at a fixed 60 until real figures
            // arrive, and installing counts 0 when no MSI update is due. For example, an estimate
            // of 45,500 ms becomes 45.
            ProgressEstimationManager.AddETAStep(etaSteps, ProgressStatus.Downloading, 60);
            ProgressEstimationManager.AddETAStep(etaSteps, ProgressStatus.Installing, envData.EmulatorNeedsUpdate ? estimation.MsiInstallationMilliseconds / 1000 : 0);
            ProgressEstimationManager.AddETAStep(etaSteps, ProgressStatus.PreparingAppStart, estimation.CreateIconsMilliseconds / 1000);
            ProgressEstimationManager.AddETAStep(etaSteps, ProgressStatus.StartApp, estimation.LaunchAndroidMilliseconds / 1000);
            ProgressEstimationManager.TrySetETASource(etaSteps);
            // Formats the remaining seconds as minutes and seconds, so 125 becomes "2:05 left".
            ProgressEstimationManager.RemainingSecondsChanged += seconds => Ui(() => lblTimeLeft.Text = timeRemainingText = $"{seconds / 60}:{seconds % 60:00} left");
            ProgressEstimationManager.EstimateProvided.Set();
            // The calculation is started on the UI thread, after the steps exist and
            // EstimateProvided is set.
            Ui(ProgressEstimationManager.StartETACalculation);
        }

        private void DownloadManager_ProgressChanged(object sender, DownloadManagerProgressChangedEventArgs e)
        {
            if (e.RemainingMs.HasValue)
            {
                // Remaining milliseconds are cut to whole seconds, so 90,500 becomes 90.
                ProgressEstimationManager.UpdateRemainingSecondsOfStep(ProgressStatus.Downloading, (int)(e.RemainingMs.Value / 1000));
            }

            // Bandwidth is in bytes per second and is divided down to whole KB, so 300,000 becomes
            // "292 KB/s".
            speedText = e.Bandwidth.HasValue ? $"{e.Bandwidth.Value / 1024} KB/s" : string.Empty;
            Ui(() =>
            {
                // For example, 50,000,000 of 200,000,000 bytes gives 25. A total of 0 shows 0
                // instead of dividing by zero.
                SetProgress(e.TotalBytes > 0 ? (int)(e.DownloadedBytes * 100 / e.TotalBytes) : 0);
                lblSpeed.Text = speedText;
            });
        }

        private void DownloadManager_DownloadCompleted(object sender, DownloadManagerCompletedEventArgs e)
        {
            // Results are matched by the URLs chosen in ReadEnvironmentData, and null entries are
            // skipped. A missing or failed MSI stops everything only when an update was needed. A
            // failed .NET download is only logged.
            DownloadResult msi = e.Results.FirstOrDefault(r => r?.FileUrl == msiUrl);
            DownloadResult dotNet = e.Results.FirstOrDefault(r => r?.FileUrl == dotNetUrl);
            if (envData.EmulatorNeedsUpdate && msi?.Success != true)
            {
                SilentMessageBox.Instance.ShowError(log, "Can't download the installer.");
                Finish(ProgressStatus.InstallationFailed);
                return;
            }

            SetStatus(ProgressStatus.PreparingInstallation);
            speedText = string.Empty;
            var queue = new InstallationQueue(stats, Program.isQuietMode);
            int filesToInstall = 0;
            if (dotNet != null)
            {
                if (dotNet.Success)
                {
                    // Runs the .NET installer with /q /norestart, installing quietly and without
                    // restarting the machine.
                    queue.Add(new InstallData { ProcessStartInfo = new ProcessStartInfo(dotNet.FilePath, "/q /norestart") { UseShellExecute = false }, FileType = InstallData.DownloadFileType.DotNet });
                    filesToInstall++;
                }
                else
                {
                    stats.ActionLog(Status.DownloaderDotNetDownloadingFailed);
                }
            }

            if (envData.EmulatorNeedsUpdate)
            {
                // Only this entry leaves UseShellExecute at its default.
                queue.Add(new InstallData { ProcessStartInfo = new ProcessStartInfo(msi.FilePath, $"INSTALLDIR=\"{startupData.InstallPath}\""), FileType = InstallData.DownloadFileType.Msi });
                filesToInstall++;
            }

            // The third-party file is resolved against this program's folder. An empty name gives
            // null, and File.Exists(null) is false, so the step is skipped.
            string thirdPartyExe = string.IsNullOrEmpty(startupData.ThirdPartyExe) ? null : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, startupData.ThirdPartyExe);
            if (File.Exists(thirdPartyExe))
            {
                queue.Add(new InstallData { ProcessStartInfo = new ProcessStartInfo(thirdPartyExe, startupData.ThirdPartyExeArg) { UseShellExecute = false }, FileType = InstallData.DownloadFileType.ThirdPartySoftware });
                filesToInstall++;
            }

            queue.StartInstall += (s, args) => SetStatus(ProgressStatus.Installing);
            queue.CompleteInstall += InstallationQueue_CompleteInstall;
            queue.AllFilesInstalledEvent += InstallationQueue_AllFilesInstalled;
            // The queue gets the number of entries added above, in the order .NET, MSI,
            // third-party program, plus whether an MSI is among them.
            queue.ExecuteInstallation(filesToInstall, envData.EmulatorNeedsUpdate);
        }

        private void InstallationQueue_CompleteInstall(object sender, InstallCompleteEventArgs e)
        {
            // Only the .NET installer's result changes the status here.
            if (e.FileType != InstallCompleteEventArgs.DownloadFileType.DotNet)
            {
                return;
            }

            // 3010 is the Windows Installer code for success that needs a restart, so it counts as
            // installed.
            if (e.ExitCode == 0 || e.ExitCode == 3010)
            {
                SetStatus(ProgressStatus.DotNetInstallationComplete);
                return;
            }

            SetStatus(ProgressStatus.DotNetInstallationFailed);
            if (!Program.isQuietMode)
            {
                // The dialog is shown only outside quiet mode, and on the UI thread with this form
                // as owner.
                Ui(() => new FormDotNetInstall().ShowDialog(this));
            }
        }

        private void InstallationQueue_AllFilesInstalled(object sender, EventArgs e)
        {
            // InstallationQueue.IsMsiInstalled decides whether the app is launched at all.
            if (!InstallationQueue.IsMsiInstalled)
            {
                SilentMessageBox.Instance.ShowError(log, "Installation failed.");
                Finish(ProgressStatus.InstallationFailed);
                return;
            }

            SetStatus(ProgressStatus.StartApp);
            log.Info("Silent mode action: " + startupData.SilentMode);
            switch (startupData.SilentMode)
            {
                case "InstallAppRun":
                    string communicator = Path.GetFullPath(Path.Combine(startupData.InstallPath, ConfigurationManager.AppSettings["CommunicatorExeName"]));
                    string jsonPath = startupData.IsPlayStoreLaunching ? startupData.PlaystoreJsonFilePath : startupData.GameJsonFilePath;
                    // Gives, for example, ' playstore "<json path>"' for the play store, or a
                    // blank where that word would be for a game.
                    string arguments = string.Format(@" {0} ""{1}""", startupData.IsPlayStoreLaunching ? "playstore" : "", jsonPath);
                    stats.ActionLog(Status.LaunchCommunicator);
                    // When the launch succeeds, this method does not call Finish.
                    if (!RunAsUser.RunAsDesktopUser(communicator, arguments, startupData.InstallPath, false))
                    {
                        Finish(ProgressStatus.InstallationFailed);
                    }

                    // The Communicator's ProgressComplete finishes the work.
                    break;
                case "InstallAppWeb":
                    // Opens SilentModeArg through cmd's start command. The first empty quoted
                    // string is start's window title, and quotes in the argument become %22 so
                    // they can't close the quoted string.
                    RunAsUser.RunAsDesktopUser(@"C:\Windows\System32\cmd.exe", @" /c start """" """ + startupData.SilentModeArg.Replace("\"", "%22") + @"""", null, false);
                    Finish(ProgressStatus.Done);
                    break;
                // Any other SilentMode value just finishes as done.
                default:
                    Finish(ProgressStatus.Done);
                    break;
            }
        }

        /// <summary>
        /// Records this Downloader in the uninstall data once it is done, stops the statistics and
        /// closes.
        /// </summary>
        private void Finish(ProgressStatus status)
        {
            SetStatus(status);
            if (status == ProgressStatus.Done)
            {
                stats.ActionLog(Status.DownloaderInstallationFinished);
                var uninstallData = new UninstallDataManager(Path.Combine(startupData.LocalAppDataPath, "UninstallData.xml"));
                uninstallData.AddExeNameIfNotExists(startupData.ExeFileName);
                uninstallData.WriteData();
                Ui(() => SetProgress(100));
            }

            Ui(ProgressEstimationManager.StopETACalculation);
            stats.Stop();
            Ui(Application.Exit);
        }

        private void SendArtifactsLog()
        {
            // Each log file appender's file is copied to a new temp file with a unique name, and
            // the copy is sent rather than the live log.
            foreach (var appender in LogManager.GetRepository().GetAppenders().OfType<FileAppender>())
            {
                string copy = Path.Combine(Path.GetTempPath(), $"artifacts_{Guid.NewGuid()}.log");
                File.Copy(appender.File, copy);
                stats.SendFile(copy, UploadFileType.ArtifactsLog);
            }
        }

        /// <summary>
        /// ProgressStatus changes at once on the caller's thread. The label and the estimate step
        /// change later on the UI thread.
        /// </summary>
        private void SetStatus(ProgressStatus status)
        {
            log.Info("Status: " + status);
            ProgressStatus = status;
            Ui(() =>
            {
                lblStatus.Text = GetStatusText();
                try
                {
                    // The estimate moves only to a step that exists and is not yet passed. An
                    // ApplicationException from it is logged at debug level and ignored.
                    if (ProgressEstimationManager.ProgressEstimationActivated && etaSteps.Any(s => s.ProgressStep == status && !s.IsPassed))
                    {
                        ProgressEstimationManager.SetCurrentStep(status);
                    }
                }
                catch (ApplicationException ex)
                {
                    log.Debug(ex.Message);
                }
            });
        }

        private void SetProgress(int value)
        {
            // Clamps the value into 0 to 100, so 130 shows 100 and -5 shows 0. The bar's text
            // follows, for example "42%".
            progressBar.Value = Math.Max(0, Math.Min(100, value));
            progressBar.CustomText = progressBar.Value + "%";
            progressBar.Invalidate();
        }

        private void Ui(Action action)
        {
            // BeginInvoke posts the action and returns without waiting. It needs the window
            // handle, which is why StartWork creates it first.
            if (InvokeRequired)
            {
                BeginInvoke(action);
            }
            else
            {
                action();
            }
        }
    }
}
