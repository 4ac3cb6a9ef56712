/*
 * Stamps each statistics event with this machine's identity and state and hands it to every
 * configured queue. The constructor records the ids, version and platform, looks up the MAC and IP
 * addresses, probes virtualization support when an install path is given, then creates a Loggly
 * queue if log4net configures one plus a StatisticsQueue for the given URL, and sets each queue's
 * Source before starting its worker. The event methods only build a message and enqueue it on
 * every queue, so they return before anything is sent. Stop waits a fixed time for the workers to
 * drain, then tells them to quit.
 */
using Common.Utils;
using log4net;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Reflection;
using System.Threading;

namespace Common.StatisticsMessaging
{
    public class Statistics
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Filled, with macAddress, by the address lookup in the constructor; IpAddress and
        /// MacAddress read these fields.
        /// </summary>
        public string ipAddress;
        private string macAddress;

        public string IpAddress => ipAddress;

        public string MacAddress => macAddress;

        public string SourceUrl { get; set; }

        public string GoogleAnalyticsId { get; set; }

        /// <summary>
        /// Starts empty rather than null, so messages carry an empty package name until one is set.
        /// </summary>
        public string ApkPackageName { get; set; } = string.Empty;

        public string Hwid { get; }

        public string Version { get; }

        public string Platform { get; }

        public string InstallId { get; }

        public string ExtensionId { get; set; }

        /// <summary>
        /// Every message built here reports this same fixed emulator type.
        /// </summary>
        public string EmulatorType => "vbox";

        public string StatisticsUrl { get; }

        /// <summary>
        /// Null when the constructor got no install path, because the probe runs only then; null is
        /// passed on as each message's Virtualization value.
        /// </summary>
        public bool? IsVirtualizationEnabled { get; }

        /// <summary>
        /// Filled once in the constructor: the Loggly queue first, when configured, then the
        /// statistics-server queue.
        /// </summary>
        private List<StatisticsMessagingQueue> messagingQueues = new List<StatisticsMessagingQueue>();

        public Statistics(string statisticsUrl, string version, string platform, string component, string hwid,
            string installId, string installPath = null)
        {
            StatisticsUrl = statisticsUrl;
            Version = version;

            // A null or empty platform is recorded as "Unknown".
            Platform = string.IsNullOrEmpty(platform) ? "Unknown" : platform;
            InstallId = installId;
            Hwid = hwid;
            Utility.GetMacAndIpAddress(out macAddress, out ipAddress);

            if (installPath != null)
            {
                IsVirtualizationEnabled = Utility.IsVirtualizationEnabled(installPath);
            }

            // When the log4net section is absent or not an XmlElement, the cast gives null,
            // GetLogglyQueue returns null, and only the statistics-server queue is used.
            LogglyQueue logglyQueue = LogglyQueue.GetLogglyQueue(ConfigurationManager.GetSection("log4net") as System.Xml.XmlElement);

            if (logglyQueue != null)
            {
                messagingQueues.Add(logglyQueue);
            }

            // Added in every case, with Url set from statisticsUrl as given.
            messagingQueues.Add(new StatisticsQueue
            {
                Url = statisticsUrl
            });

            // Source is set before Start because workers read it while sending, for Loggly tags
            // and for StatisticsQueue exception posts.
            messagingQueues.ForEach(x =>
            {
                x.Source = component;
                x.Start();
            });
        }

        public void InstallApp(string gameTitle)
        {
            InstallAppMessage msg = new InstallAppMessage
            {
                Hwid = Hwid,
                InstallId = InstallId,
                MacAddress = MacAddress,
                IpAddressLocal = IpAddress,
                SourceUrl = SourceUrl,
                Virtualization = IsVirtualizationEnabled,
                Platform = Platform,
                Version = Version,
                EmulatorType = EmulatorType,
                GameTitle = gameTitle,
                ExtensionId = ExtensionId,
                ApkPackageName = ApkPackageName,
                GoogleAnalyticsId = GoogleAnalyticsId
            };

            // Each queue has its own worker, so a slow or failing queue does not hold up the
            // others.
            messagingQueues.ForEach(x => x.Send(msg));
        }

        public void ActionLog(Status status)
        {
            var msg = new ActionMessage()
            {
                Hwid = Hwid,
                InstallId = InstallId,
                MacAddress = MacAddress,
                IpAddressLocal = IpAddress,
                SourceUrl = SourceUrl,
                Virtualization = IsVirtualizationEnabled,
                Platform = Platform,
                Version = Version,
                EmulatorType = EmulatorType,
                Status = status,
                ApkPackageName = ApkPackageName,
                GoogleAnalyticsId = GoogleAnalyticsId
            };

            messagingQueues.ForEach(x => x.Send(msg));
        }

        /// <summary>
        /// The exception object itself is queued; StatisticsQueue posts its ToString text and
        /// LogglyQueue drops it.
        /// </summary>
        public void SendException(Exception exp)
        {
            var msg = new ExceptionMessage
            {
                Hwid = Hwid,
                InstallId = InstallId,
                MacAddress = MacAddress,
                IpAddressLocal = IpAddress,
                SourceUrl = SourceUrl,
                Virtualization = IsVirtualizationEnabled,
                Platform = Platform,
                Version = Version,
                EmulatorType = EmulatorType,
                Exception = exp,
                ApkPackageName = ApkPackageName,
                GoogleAnalyticsId = GoogleAnalyticsId
            };

            messagingQueues.ForEach(x => x.Send(msg));
        }

        /// <summary>
        /// Only the path is queued; each worker reads or uploads the file later, so the file is
        /// taken as it is at that time.
        /// </summary>
        public void SendFile(string filePath, UploadFileType fileType)
        {
            var msg = new FileMessage
            {
                FilePath = filePath,
                FileType = fileType,
                Hwid = Hwid,
                InstallId = InstallId,
                MacAddress = MacAddress,
                IpAddressLocal = IpAddress,
                SourceUrl = SourceUrl,
                Virtualization = IsVirtualizationEnabled,
                Platform = Platform,
                Version = Version,
                EmulatorType = EmulatorType,
                GoogleAnalyticsId = GoogleAnalyticsId
            };

            messagingQueues.ForEach(x => x.Send(msg));
        }

        /// <summary>
        /// A null sysInfo still sends a message with the identity fields set and every hardware
        /// field null. Virtualization here comes from sysInfo, not from the constructor's probe.
        /// </summary>
        public void SendSysInfo(SysInfo sysInfo)
        {
            var msg = new SysInfoMessage
            {
                Hwid = Hwid,
                MacAddress = MacAddress,
                IpAddressLocal = IpAddress,
                Version = Version,
                InstallId = InstallId,
                Cpu = sysInfo?.CPU,
                CpuUsage = sysInfo?.CPUUsage,
                Os = sysInfo?.OS,
                OsArchitecture = sysInfo?.OSArchitecture,
                Ram = sysInfo?.RAM,
                RamFree = sysInfo?.RAMFree,
                HddFreeSpace = sysInfo?.HDDFreeSpace,
                DotNetVersions = sysInfo?.DotNetVersions,
                Gpu = sysInfo?.GPU,
                VirtualizationData = sysInfo?.VirtualizationData,
                Virtualization = sysInfo?.IsVirtualizationEnabled,
                Bandwidth = sysInfo?.Bandwidth,
                EmulatorType = EmulatorType,
                OpenGLVersion = sysInfo?.OpenGLInfo?.Version,
                OpenGLVendor = sysInfo?.OpenGLInfo?.Vendor,
                OpenGLRendered = sysInfo?.OpenGLInfo?.Renderer,
                OpenGLExtensions = sysInfo?.OpenGLInfo?.Extensions
            };

            // One SysInfoMessage object is shared by all queues, so each reports the same Date,
            // fixed when the object was created.
            messagingQueues.ForEach(x => x.Send(msg));
        }

        /// <summary>
        /// Blocks the caller for 8000 ms whether or not the queues are empty, then signals each
        /// worker to quit; messages still queued then are left unsent.
        /// </summary>
        public void Stop()
        {
            log.Info(string.Format("Stop statistic. Waiting for {0} ms to send data from all queues", 8000));
            // Wait just in case we didn't have time to send all messages
            Thread.Sleep(8000);

            messagingQueues.ForEach(x => x.Stop());
        }
    }
}
