using System;
using System.Configuration;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Common.Objects;
using Common.StatisticsMessaging;
using Common.Utils;
using Downloader.CommonProgressing.RemoteDownloaderInfo;
using Downloader.Helpers;
using Downloader.Objects;
using log4net;
using log4net.Config;

namespace Downloader
{
    public static class Program
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static bool isQuietMode;
        public static ApplicationData applicationData;
        public static PlayStoreData playStoreData;
        public static FormMain form;

        [STAThread]
        public static void Main(string[] args)
        {
            XmlConfigurator.Configure();
            StartupData startupData = StartupDataManager.ParseStartupArgs(args);
            isQuietMode = startupData?.IsQuietMode ?? false;
            SilentMessageBox.Instance.IsQuietMode = isQuietMode;

            try
            {
                BrowserFeatureControl.SetBrowserFeatureControl();
            }
            catch (Exception ex)
            {
                log.Error("Can't set the browser feature control.", ex);
            }

            Application.EnableVisualStyles();
            int port = int.Parse(ConfigurationManager.AppSettings["IpcPort"]);
            Statistics stats = CreateStatistics(startupData?.InstallPath);
            form = new FormMain(startupData, stats, port);

            var running = new RemoteDownloaderInfoClient();
            running.Connect(port);
            int runningProcessId = 0;
            try
            {
                runningProcessId = running.GetProcessId();
            }
            catch (Exception)
            {
                log.Info("No other Downloader is running.");
            }

            if (runningProcessId != 0)
            {
                if (!running.IsQuiteMode() || isQuietMode)
                {
                    log.Info($"Downloader {runningProcessId} is already running.");
                    stats.ActionLog(Status.DownloaderAlreadyRunning);
                    stats.Stop();
                    return;
                }

                form.Mirror(running, runningProcessId);
            }
            else
            {
                form.StartWork();
            }

            if (isQuietMode)
            {
                Application.Run();
            }
            else
            {
                Application.Run(form);
            }
        }

        /// <summary>
        /// The hardware id is derived from the machine's name and MAC address; each run has a new
        /// install id.
        /// </summary>
        private static Statistics CreateStatistics(string installPath)
        {
            Utility.GetMacAndIpAddress(out string mac, out string _);
            string hwid;
            using (var md5 = MD5.Create())
            {
                hwid = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + mac))).ToString();
            }

            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            return new Statistics(ConfigurationManager.AppSettings["StatisticsUrl"], version, "Windows", "Downloader", hwid, Guid.NewGuid().ToString(), installPath);
        }
    }
}
