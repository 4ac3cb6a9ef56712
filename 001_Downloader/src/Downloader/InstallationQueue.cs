/*
 * Runs downloaded installers one after another on a background thread and reports each start and
 * finish through events and statistics. Callers enqueue InstallData items with Add, then call
 * ExecuteInstallation with the number of items expected. The worker dequeues items until a shared
 * static counter reaches that number, then raises AllFilesInstalledEvent. Ordinary executables are
 * started and waited for inline, while MSI packages are handed to MsiSetup and finished in
 * MsiSetup_SetupComplete, which increments the same counter. A static flag lets only one MSI run
 * at a time, and a failed MSI run has its log inspected and uploaded on a separate thread.
 */
using Common.StatisticsMessaging;
using Downloader.CommonProgressing.ExternalMsi;
using Downloader.ProgressEstimation;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Downloader
{
    /// <summary>
    /// The queue, the completion counter and the MSI-running flag are static, so every instance
    /// shares them; the statistics sink and the quiet-mode flag belong to each instance.
    /// </summary>
    internal class InstallationQueue
    {
        /// <summary>
        /// MSI files smaller than this many bytes (1,048,576) are rejected before Windows Installer
        /// is started and are reported with exit code -1.
        /// </summary>
        private const int MinimalMsiSize = 1024 * 1024; // 1 Mbyte

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Shared by Add and the worker thread; each access goes through a lock on this same
        /// object.
        /// </summary>
        private static readonly Queue<InstallData> installationQueue;
        /// <summary>
        /// Counts finished items of every kind, including ones that failed to start. Increments
        /// come from the worker thread and from MsiSetup_SetupComplete, so Interlocked is used. It
        /// is set to zero only in the static constructor.
        /// </summary>
        private static volatile int filesInstalled;
        private readonly Statistics stats;
        private readonly bool isQuietMode;
        /// <summary>
        /// True from just before an MSI starts until MsiSetup_SetupComplete handles its result; the
        /// worker polls it before starting the next MSI.
        /// </summary>
        private static volatile bool isMsiRunning;

        public event EventHandler<EventArgs> AllFilesInstalledEvent;

        /// <summary>
        /// Raised with the installer file path as sender and null arguments. For a non-MSI file it
        /// is raised even when the start attempt failed.
        /// </summary>
        public event EventHandler<EventArgs> StartInstall;

        /// <summary>
        /// Raised once per processed item with the file path as sender; ExitCode is -1 when the
        /// installer could not be started.
        /// </summary>
        public event EventHandler<InstallCompleteEventArgs> CompleteInstall;

        /// <summary>
        /// Starts as true and is overwritten by each MSI completion, so it reflects only the most
        /// recently finished MSI.
        /// </summary>
        public static bool IsMsiInstalled { get; private set; } = true;

        static InstallationQueue()
        {
            installationQueue = new Queue<InstallData>();
            filesInstalled = 0;
        }

        public InstallationQueue(Statistics stats, bool isQuietMode)
        {
            this.stats = stats;
            this.isQuietMode = isQuietMode;
        }

        /// <summary>
        /// Items may be added before or while the worker runs; the worker takes them in FIFO order.
        /// </summary>
        public void Add(InstallData installData)
        {
            lock (installationQueue)
            {
                InstallationQueue.installationQueue.Enqueue(installData);
            }

            log.InfoFormat("Add process start info file: '{0}', arguments: '{1}' type of '{2}'", installData?.ProcessStartInfo?.FileName, installData?.ProcessStartInfo?.Arguments, installData?.FileType);
        }

        /// <summary>
        /// Returns at once. filesToInstall must match the number of items that will be counted,
        /// since the worker stops only when its counter equals exactly that value.
        /// </summary>
        public void ExecuteInstallation(int filesToInstall, bool needInstallEmulator)
        {
            log.Info($"Execute installation Files To Install={filesToInstall}");
            Thread executeInstallationThread = new Thread(new ParameterizedThreadStart(_ => ExecuteInstallationThread(filesToInstall, needInstallEmulator)));
            // As a background thread it does not keep the process alive if the application exits
            // mid-installation.
            executeInstallationThread.IsBackground = true;
            executeInstallationThread.Start();
        }

        private void ExecuteInstallationThread(int filesToInstall, bool needInstallEmulator)
        {
            try
            {
                if (needInstallEmulator)
                {
                    // Waits at most 40 seconds (40000 ms) for the progress estimate signal, then
                    // continues whether or not it was set.
                    ProgressEstimationManager.EstimateProvided.WaitOne(40000);
                }

                // CompareExchange with the same value as comparand and replacement never changes
                // the counter, so it acts as an atomic read. Example: with filesToInstall 3 and
                // two items counted, it returns 2 and the loop goes on. When the queue is empty
                // the loop re-checks without sleeping, waiting for Add or an MSI completion.
                while (Interlocked.CompareExchange(ref InstallationQueue.filesInstalled, filesToInstall, filesToInstall) != filesToInstall)
                {
                    InstallData installData = null;
                    lock (installationQueue)
                    {
                        if (InstallationQueue.installationQueue.Count > 0)
                        {
                            installData = InstallationQueue.installationQueue.Dequeue();
                        }
                    }

                    // An empty queue, or a dequeued null item, leaves installData null and this
                    // pass does nothing; such a null item is never counted.
                    if (installData != null)
                    {
                        InstallCompleteEventArgs installCompleteEventArgs = new InstallCompleteEventArgs();
                        // MSI files take the asynchronous path below; all other types fall through
                        // to the process path.
                        if (installData != null && installData.FileType == InstallData.DownloadFileType.Msi)
                        {
                            try
                            {
                                string msiPath = installData?.ProcessStartInfo?.FileName;
                                FileInfo msiFileInfo = new FileInfo(msiPath);
                                // FileInfo.Length throws when the file does not exist, so a
                                // missing MSI lands in the same catch as one that is too small.
                                if (msiFileInfo.Length < MinimalMsiSize)
                                {
                                    throw new ApplicationException($"Size of MSI file '{msiFileInfo.Name}' ({msiFileInfo.Length} bytes) is lower than minimal allowed {MinimalMsiSize} bytes.");
                                }

                                log.Debug($"MSI file path: '{msiPath}'.");
                                // Windows Installer runs one package at a time, so the next MSI
                                // waits until the running one has completed.
                                while (isMsiRunning)
                                {
                                    // Polls every 100 ms until MsiSetup_SetupComplete clears the
                                    // flag.
                                    Thread.Sleep(100);
                                }

                                MsiSetup msiSetup = new MsiSetup(installData?.ProcessStartInfo?.FileName, installData?.ProcessStartInfo?.Arguments, isQuietMode);
                                // Subscribing before StartInstall ensures the handler is attached
                                // before the installer can finish.
                                msiSetup.SetupComplete += MsiSetup_SetupComplete;
                                // Set before the start, since the completion that clears it can come
                                // before StartInstall returns.
                                isMsiRunning = true;
                                msiSetup.StartInstall();
                                this.StartInstall?.Invoke(msiPath, null);
                                stats.ActionLog(Status.Start);
                                // The MSI runs asynchronously; its counter increment happens in
                                // MsiSetup_SetupComplete, so the loop moves on without waiting and
                                // may start the next queued installer that is not an MSI while the
                                // MSI is still running.
                                continue;
                            }
                            catch (Exception e)
                            {
                                log.Error("Error during starting installation of MSI.", e);
                                stats.ActionLog(Status.MSIInstallationError);
                                stats.SendException(new Exception($"Error during starting installation of MSI. {e}"));

                                // Any failure before the MSI is started is reported as exit code
                                // -1 and counted, so the loop can still reach filesToInstall.
                                this.CompleteInstall?.Invoke(installData?.ProcessStartInfo?.FileName, new InstallCompleteEventArgs
                                {
                                    ExitCode = -1,
                                    FileType = InstallCompleteEventArgs.DownloadFileType.Msi
                                });
                                Interlocked.Increment(ref InstallationQueue.filesInstalled);
                                continue;
                            }
                        }

                        using (Process process = new Process())
                        {
                            process.StartInfo = installData?.ProcessStartInfo;
                            bool started = false;

                            try
                            {
                                log.InfoFormat("Start process: '{0}' with arguments: '{1}'", installData?.ProcessStartInfo?.FileName, installData?.ProcessStartInfo?.Arguments);
                                // Start returns false when no new process was started; that case
                                // and an exception both leave started false.
                                started = process.Start();
                            }
                            catch (Exception e)
                            {
                                log.Error($"Starting of process: '{process?.StartInfo?.FileName}' with arguments: '{process?.StartInfo?.Arguments}' has error: {e.Message}", e);
                                stats.SendException(new Exception($"Starting of process: '{process?.StartInfo?.FileName}' with arguments: '{process?.StartInfo?.Arguments}' has error: {e.Message}"));
                            }

                            // If Start threw, the process was never started; it is reported as
                            // exit code -1 and counted like any other installer.
                            string processFileName = process?.StartInfo?.FileName ?? string.Empty;

                            this.StartInstall?.Invoke(processFileName, null);

                            // Only DotNet and ThirdPartySoftware set the event's FileType; any
                            // other non-MSI type keeps the default value.
                            switch (installData?.FileType)
                            {
                                case InstallData.DownloadFileType.DotNet:
                                    installCompleteEventArgs.FileType = InstallCompleteEventArgs.DownloadFileType.DotNet;
                                    //send statistic
                                    stats.ActionLog(Status.DownloaderDotNetStartInstallation);
                                    break;
                                case InstallData.DownloadFileType.ThirdPartySoftware:
                                    installCompleteEventArgs.FileType = InstallCompleteEventArgs.DownloadFileType.ThirdPartySoftware;
                                    //send statistic
                                    stats.ActionLog(Status.ThirdPartySoftwareStartInstallation);
                                    break;
                            }

                            if (started)
                            {
                                // Blocks the worker until the installer exits, so non-MSI
                                // installers run strictly one at a time.
                                process.WaitForExit();
                            }

                            int exitCode = started ? process.ExitCode : -1;
                            installCompleteEventArgs.ExitCode = exitCode;

                            this.CompleteInstall?.Invoke(processFileName, installCompleteEventArgs);

                            log.Info($"Process: '{installData?.ProcessStartInfo?.FileName}' exited with code: {exitCode}.");

                            switch (installData?.FileType)
                            {
                                case InstallData.DownloadFileType.DotNet:
                                    switch (exitCode)
                                    {
                                        case 0:
                                            log.Info(".NET Framework installation is complete.");
                                            //send statistic
                                            stats.ActionLog(Status.DownloaderDotNetCompleteInstallation);
                                            break;
                                        // 1602 and 3010 are the Windows Installer codes for user
                                        // cancellation and for success with a restart required;
                                        // neither sends the failure statistic.
                                        case 1602:
                                            log.Error(".NET Framework exit code 1602: the user cancels installation.");
                                            break;
                                        case 3010:
                                            log.Info("A restart is required to complete the installation of .NET Framework. This message indicates success.");
                                            break;

                                        default:

                                            // The yyyyMMdd part uses today's local date. A setup
                                            // log written before midnight is therefore not found
                                            // after it.
                                            string errorLogFileMask = $"Microsoft .NET Framework 4.5.1 Setup_{DateTime.Now.ToString("yyyyMMdd")}_*.html";
                                            log.Error($".NET Framework installation is failed with code: {exitCode}");

                                            // In quiet mode the setup log is looked for in the
                                            // system Temp folder, otherwise in the current user's
                                            // temp path.
                                            DirectoryInfo errorLogPath = this.isQuietMode ? new DirectoryInfo(@"C:\Windows\Temp") : new DirectoryInfo(Path.GetTempPath());

                                            if (Directory.Exists(errorLogPath.FullName))
                                            {
                                                // Only the newest matching file by last write time
                                                // is uploaded. When none match, nothing is sent, but
                                                // the failure statistic still is.
                                                FileInfo lastLogFile = errorLogPath.GetFiles(errorLogFileMask, SearchOption.TopDirectoryOnly).OrderByDescending(f => f.LastWriteTime).FirstOrDefault();
                                                if (lastLogFile != null)
                                                {
                                                    this.stats.SendFile(lastLogFile.FullName, UploadFileType.DotNetLog);
                                                }
                                            }

                                            //send statistic
                                            this.stats.ActionLog(Status.DownloaderDotNetInstallationFailed);

                                            break;
                                    }
                                    break;
                                case InstallData.DownloadFileType.ThirdPartySoftware:

                                    // Any non-zero code, including -1 for a failed start, counts
                                    // as a failure for third-party software.
                                    if (exitCode == 0)
                                    {
                                        this.stats.ActionLog(Status.ThirdPartySoftwareInstalled);
                                    }
                                    else
                                    {
                                        this.stats.ActionLog(Status.ThirdPartySoftwareFailed);
                                    }
                                    break;
                            }

                            //increment installed files count
                            Interlocked.Increment(ref InstallationQueue.filesInstalled);
                            continue;
                        }
                    }
                }

                // Raised on the worker thread with null sender and arguments once the counter
                // matches filesToInstall. It is not raised if the loop ends through an exception.
                this.AllFilesInstalledEvent?.Invoke(null, null);
            }
            catch (Exception e)
            {
                log.Error("Execute installation error", e);
                stats.SendException(e);
            }
        }

        /// <summary>
        /// Handles the end of an MSI started by the worker. Every exit-code branch clears
        /// isMsiRunning, which releases a worker waiting to start the next MSI, and the MSI is then
        /// reported and counted. When sender is not an MsiSetup, nothing is cleared or counted.
        /// </summary>
        private void MsiSetup_SetupComplete(object sender, EventArgs e)
        {
            try
            {
                MsiSetup msi = sender as MsiSetup;
                if (msi != null)
                {
                    int code = msi.ExitCode;
                    string logFile = msi.LogFile;

                    switch (code)
                    {
                        // -1 is reported by MsiSetup itself rather than by Windows Installer and
                        // is sent as an exception.
                        case -1:
                            log.Info($"Exception when running the installation of MSI.");
                            IsMsiInstalled = false;
                            isMsiRunning = false;
                            stats.ActionLog(Status.MSIInstallationError);
                            stats.SendException(new Exception($"Exception when running the installation of MSI."));
                            break;
                        case 0:
                            IsMsiInstalled = true;
                            isMsiRunning = false;
                            log.Info($"MSI installation complete.");
                            //send statistic
                            stats.ActionLog(Status.Completed);
                            break;
                        case 1602:
                            IsMsiInstalled = false;
                            isMsiRunning = false;
                            log.Error($"MSI installation failed with 1602 code.");
                            //send statistic
                            stats.ActionLog(Status.UserCancellation);
                            break;
                        case 1633:
                            IsMsiInstalled = false;
                            isMsiRunning = false;
                            log.Error($"MSI installation failed with 1633 code. The platform being installed to is not supported by the installer.");
                            //send statistic
                            stats.ActionLog(Status.MSIInstallationError);
                            stats.SendException(new Exception($"MSI installation failed with 1633 code. The platform being installed to is not supported by the installer."));
                            break;

                        // Other codes are treated as failures. The log is examined on a separate
                        // thread, so this handler returns without waiting.
                        default:
                            log.Info($"MSI installation failed.");
                            IsMsiInstalled = false;
                            isMsiRunning = false;
                            SendMsiLogAsync(logFile);
                            break;
                    }

                    this.CompleteInstall?.Invoke(msi.MsiFile, new InstallCompleteEventArgs()
                    {
                        ExitCode = code,
                        FileType = InstallCompleteEventArgs.DownloadFileType.Msi
                    });
                    // This increment is what accounts for an MSI in the worker loop, since the MSI
                    // branch there continues without counting.
                    Interlocked.Increment(ref InstallationQueue.filesInstalled);
                }
            }
            catch (Exception ex)
            {
                log.Error("MSI setup complete error", ex);
                stats.SendException(ex);
            }
        }

        private void SendMsiLogAsync(string logFile)
        {
            Thread sendMsiLogThread = new Thread((object _) =>
            {
                try
                {
                    try
                    {
                        // Waits up to two minutes, checking once a second, while more than one
                        // process named msiexec exists, so the log is read only after those runs
                        // end or the deadline passes.
                        DateTime executionDeadline = DateTime.UtcNow.AddMinutes(2);
                        while (Process.GetProcessesByName("msiexec").Length > 1
                            && DateTime.UtcNow < executionDeadline)
                        {
                            Thread.Sleep(1000);
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure to list processes only skips the wait; the log is still
                        // processed.
                        log.Warn("MSI error, can't get info about running state of msiexec", e);
                    }

                    if (File.Exists(logFile))
                    {
                        string logContent = File.ReadAllText(logFile);

                        // A log reporting error 1925 is recorded as a permission problem and
                        // returns early, so neither the log upload nor the generic MSI error below
                        // is sent.
                        if (!string.IsNullOrEmpty(logContent) &&
                            logContent.Contains("Error 1925. You do not have sufficient privileges"))
                        {
                            log.Error($"MSI installation failed with 1925 code.");
                            //send statistic
                            stats.ActionLog(Status.MsiInstallerInsufficientPermission);
                            return;
                        }
                        else
                        {
                            stats.SendFile(logFile, UploadFileType.MsiLog);
                        }
                    }

                    // Reached after the log was uploaded or when it does not exist; in both cases
                    // the generic failure is recorded.
                    stats.ActionLog(Status.MSIInstallationError);
                    stats.SendException(new Exception("MSI is not installed correctly."));
                }
                catch (Exception ex)
                {
                    log.Error("Exception during processing of the MSI installation error.", ex);
                    stats.SendException(new Exception("Exception during processing of the MSI installation error. " + ex));
                }
            });
            // As a foreground thread it keeps the process alive until the wait and upload finish,
            // even if the application is otherwise closing.
            sendMsiLogThread.IsBackground = false;
            sendMsiLogThread.Start();
        }
    }
}
