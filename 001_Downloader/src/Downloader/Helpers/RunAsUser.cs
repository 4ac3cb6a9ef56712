using System;
using System.Diagnostics;
using System.Reflection;
using log4net;

namespace Downloader.Helpers
{
    public static class RunAsUser
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Starts the process as the desktop user, which is the user running the Downloader; false
        /// when it could not be started.
        /// </summary>
        public static bool RunAsDesktopUser(string fileName, string arguments, string workingDirectory, bool wait)
        {
            try
            {
                log.Info($"Start '{fileName}' with arguments '{arguments}' as the desktop user.");
                var startInfo = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false };
                if (!string.IsNullOrEmpty(workingDirectory))
                {
                    startInfo.WorkingDirectory = workingDirectory;
                }

                using (Process process = Process.Start(startInfo))
                {
                    if (wait)
                    {
                        process?.WaitForExit();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                log.Error($"Can't start '{fileName}' as the desktop user.", ex);
                return false;
            }
        }
    }
}
