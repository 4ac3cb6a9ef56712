/*
 * Wraps one msiexec run. StartInstall builds the command line, starts msiexec without waiting and
 * returns. When msiexec exits, the exit code is stored and SetupComplete is raised. If the process
 * can't start, the same event fires at once with -1, so callers always get exactly one completion
 * from one StartInstall.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using log4net;

namespace Downloader.CommonProgressing.ExternalMsi
{
    /// <summary>
    /// Runs msiexec on an MSI with a verbose log and raises SetupComplete with its exit code, or -1
    /// when msiexec could not run.
    /// </summary>
    public class MsiSetup
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly string arguments;
        private readonly bool isQuietMode;

        public event EventHandler<SetupCompleteEventArgs> SetupComplete;

        public string MsiFile { get; }

        public string LogFile { get; }

        public int ExitCode { get; private set; }

        public MsiSetup(string msiFile, string arguments, bool isQuietMode)
        {
            MsiFile = msiFile;
            this.arguments = arguments;
            this.isQuietMode = isQuietMode;
            // The log sits in the temp folder and is named after the MSI, so "setup.msi" logs to
            // "setup_install.log". Two MSIs with the same file name share one log path.
            LogFile = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(msiFile) + "_install.log");
        }

        /// <summary>
        /// Returns at once; SetupComplete follows when msiexec exits.
        /// </summary>
        public void StartInstall()
        {
            // For the file "C:\t\a.msi", arguments "X=1" and quiet mode, this gives /i
            // "C:\t\a.msi" X=1 /qn /l*v "<temp>\a_install.log". Without quiet mode the /qn switch
            // is left out.
            string msiArguments = $"/i \"{MsiFile}\" {arguments} {(isQuietMode ? "/qn " : string.Empty)}/l*v \"{LogFile}\"";
            log.Info("Start msiexec " + msiArguments);
            try
            {
                var process = new Process
                {
                    StartInfo = new ProcessStartInfo("msiexec", msiArguments) { UseShellExecute = false },
                    EnableRaisingEvents = true
                };
                // EnableRaisingEvents makes Exited fire on a worker thread. ExitCode must be read
                // before Dispose, and subscribers get the event on that thread.
                process.Exited += (sender, e) =>
                {
                    ExitCode = process.ExitCode;
                    process.Dispose();
                    OnSetupComplete();
                };
                process.Start();
            }
            catch (Exception ex)
            {
                log.Error("Can't start msiexec.", ex);
                ExitCode = -1;
                OnSetupComplete();
            }
        }

        private void OnSetupComplete()
        {
            log.Info($"msiexec exited with code {ExitCode}.");
            SetupComplete?.Invoke(this, new SetupCompleteEventArgs(ExitCode));
        }
    }
}
