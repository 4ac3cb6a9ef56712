/*
 * Sends statistics messages to the statistics server at Url through separate endpoints: actions as
 * a GET with query parameters, exceptions and system info as form-encoded POSTs, and log files as
 * multipart uploads. Retry comes from the base queue's worker: failed actions and exceptions
 * return false and are tried again, while failed system info returns true and is dropped. File
 * messages go to a separate thread that retries network errors for up to five minutes, so the
 * queue counts them as sent at once. Dates are sent as escaped ISO 8601 text.
 */
using log4net;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Threading;

namespace Common.StatisticsMessaging
{
    public class StatisticsQueue : StatisticsMessagingQueue
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Any exception, a non-success HTTP status included, is logged as a warning and returns
        /// false, so the worker tries the same action again after a one-second pause.
        /// </summary>
        public override bool SendAction(ActionMessage message)
        {
            log.Info(string.Format("Sending status '{0}' to {1}.", (int?)message?.Status, Url));

            try
            {
                // The source URL and the date are escaped, so a query of their own stays inside
                // their values; the other values are sent as they are.
                string queryParams = "/action?hwid=" + message?.Hwid +
                    "&macAddress=" + message?.MacAddress +
                    "&ipAddressLocal=" + message?.IpAddressLocal +
                    "&sourceUrl=" + Uri.EscapeDataString(message?.SourceUrl ?? string.Empty) +
                    "&installDate=" + ISODateString(message.Date) +
                    "&platform=Windows&version=" + message?.Version +
                    $"&virtualization={message?.Virtualization}" +
                    $"&status={(int?)message?.Status}" +
                    "&instId=" + message?.InstallId +
                    "&emulatorType=" + message?.EmulatorType +
                    "&apkPackageName=" + message?.ApkPackageName +
                    "&googleAnalyticsId=" + message?.GoogleAnalyticsId;

                // DownloadString sends the GET; the response text is discarded, and an error
                // status throws WebException into the catch below.
                using (WebClient webClient = new WebClient())
                {
                    webClient.DownloadString(Url + queryParams);
                }

                return true;
            }
            catch (Exception ex)
            {
                log.Warn(string.Format("Can't send ActionLog status: '{0}' to statistics [{1}]. {2}", (int?)message?.Status, Url, ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Posts form fields to Url/exception; apart from the date, only the source and exception
        /// text are escaped.
        /// </summary>
        public override bool SendException(ExceptionMessage message)
        {
            log.Info("Sending exception '" + message?.Exception + "' to " + Url + ".");

            try
            {
                // Escaping keeps characters such as & and = in the exception's ToString text,
                // which includes its stack trace, from splitting the form fields.
                string source = Uri.EscapeDataString(Source);
                string exc = Uri.EscapeDataString(message.Exception.ToString());
                string postData =
                    "instId=" + message?.InstallId +
                    "&hwid=" + message?.Hwid +
                    "&macAddress=" + message?.MacAddress +
                    "&ipAddressLocal=" + message?.IpAddressLocal +
                    "&version=" + message?.Version +
                    "&date=" + ISODateString(message.Date) +
                    "&source=" + source +
                    "&exception=" + exc + "&platform=Windows" +
                    "&emulatorType=" + message?.EmulatorType +
                    "&apkPackageName=" + message?.ApkPackageName;

                using (WebClient webClient = new WebClient())
                {
                    // Tells the server to parse the body as URL-encoded form fields.
                    webClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    webClient.UploadString(Url + "/exception", postData);
                }

                return true;
            }
            catch (Exception ex)
            {
                log.Warn("Can't send exception to statistics [" + Url + "]. Exception: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns true at once, so the worker drops the message and moves on while the upload runs
        /// on its own thread. That thread is a foreground thread, so it can keep the process alive
        /// until the upload ends or gives up.
        /// </summary>
        public override bool SendFile(FileMessage message)
        {
            new Thread(() =>
            {
                // The loop runs while this is true; it is cleared after a successful upload, after
                // any non-web exception, or after a WebException once 300000 ms (five minutes)
                // have passed since the thread began.
                bool stop = true;
                Stopwatch stopWatch = Stopwatch.StartNew();

                while (stop)
                {
                    try
                    {
                        SendFileInternal(message);
                        stop = false;
                    }
                    catch (WebException ex)
                    {
                        log.Warn(string.Format("Can't send file '{0}' to server. status={1} message={2}", message?.FilePath, ex.Status, ex.Message));
                        // Each failed attempt is followed by a one-second pause, so a server that
                        // stays down gets at most about 300 attempts in the five-minute window.
                        Thread.Sleep(1000);
                        stop = (stopWatch.ElapsedMilliseconds < 300000);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Critical error during sending file '" + message?.FilePath + "' to server.", ex);
                        stop = false;
                    }
                }

                stopWatch.Stop();

            })
            { IsBackground = false }.Start();

            return true;
        }

        /// <summary>
        /// A missing path, missing file or empty HWID counts as done and sends nothing. Each of the
        /// three file types goes to its own endpoint with the same hwid and installId query, and
        /// any other type sends nothing. Failures throw to SendFile, which decides whether to
        /// retry.
        /// </summary>
        public bool SendFileInternal(FileMessage message)
        {
            if (string.IsNullOrEmpty(message?.FilePath) || !File.Exists(message.FilePath) || string.IsNullOrEmpty(message.Hwid))
            {
                return true;
            }

            log.Debug("Uploading file '" + message.FilePath + "'. HWID: " + message.Hwid + ". Installation ID: " + message.InstallId);
            string queryParams = "?hwid=" + message.Hwid + "&installId=" + message.InstallId;

            if (message.FileType == UploadFileType.MsiLog)
            {
                log.Info("Start sending of MSI log.");

                using (WebClient webClient = new WebClient())
                {
                    webClient.UploadFile(Url + "/msilog" + queryParams, message.FilePath);
                }

                log.Info("MSI log has been sent.");
            }
            else if (message.FileType == UploadFileType.DotNetLog)
            {
                // The zip is written beside the log with its extension changed, e.g. setup.log
                // becomes setup.zip, and holds the one file under its bare name.
                string dotNetZip = Path.ChangeExtension(message.FilePath, ".zip");
                log.Debug("Zipping .NET Framework log file: '" + message.FilePath + "'.");

                using (ZipStorer zipArchive = ZipStorer.Create(dotNetZip, ".NET Framework log file."))
                {
                    zipArchive.AddFile(ZipStorer.Compression.Deflate, message.FilePath, Path.GetFileName(message.FilePath), string.Empty);
                }

                log.Debug(".NET Framework log file '" + dotNetZip + "' has been zipped.");
                log.Info("Start sending of .NET Framework log.");

                using (WebClient webClient = new WebClient())
                {
                    webClient.UploadFile(Url + "/dotnetInstall" + queryParams, dotNetZip);
                }

                log.Info(".NET Framework log has been sent.");

                // Deleted only after a successful upload; the original log is kept.
                File.Delete(dotNetZip);
                log.Debug("'" + dotNetZip + "' file has been deleted.");
            }
            else if (message.FileType == UploadFileType.ArtifactsLog)
            {
                log.Info("Start sending artifacts logs.");

                using (WebClient webClient = new WebClient())
                {
                    webClient.UploadFile(Url + "/artifactsLog" + queryParams, message.FilePath);
                }

                log.Info("Artifacts log has been sent.");

                // Unlike the other two types, the artifacts log itself is deleted after upload, so
                // a repeated message for it finds no file and returns early.
                File.Delete(message.FilePath);
                log.Debug("'" + message.FilePath + "' file has been deleted.");
            }

            return true;
        }

        /// <summary>
        /// Every failure returns true, so the worker never retries a system-info message; the
        /// failure is only logged.
        /// </summary>
        public override bool SendSysInfo(SysInfoMessage message)
        {
            log.Debug("Sending sysinfo to " + Url + ".");

            try
            {
                // Each free-text value is escaped, with null sent as an empty value; the identity
                // fields, version and emulator type are added to the body unescaped.
                string cpu = Uri.EscapeDataString(message?.Cpu ?? string.Empty);
                string cpuUsage = Uri.EscapeDataString(message?.CpuUsage ?? string.Empty);
                string os = Uri.EscapeDataString(message?.Os ?? string.Empty);
                string architecture = Uri.EscapeDataString(message?.OsArchitecture ?? string.Empty);
                string ram = Uri.EscapeDataString(message?.Ram ?? string.Empty);
                string ramFree = Uri.EscapeDataString(message?.RamFree ?? string.Empty);
                string hddFreeSpace = Uri.EscapeDataString(message?.HddFreeSpace ?? string.Empty);
                string net = Uri.EscapeDataString(message?.DotNetVersions ?? string.Empty);
                string gpu = Uri.EscapeDataString(message?.Gpu ?? string.Empty);
                string glVersion = Uri.EscapeDataString(message?.OpenGLVersion ?? string.Empty);
                string glVendor = Uri.EscapeDataString(message?.OpenGLVendor ?? string.Empty);
                string glRenderer = Uri.EscapeDataString(message?.OpenGLRendered ?? string.Empty);
                string glExtensions = Uri.EscapeDataString(message?.OpenGLExtensions ?? string.Empty);

                string haxm = Uri.EscapeDataString(message?.Haxm ?? string.Empty);
                string virtualizationData = Uri.EscapeDataString(message?.VirtualizationData ?? string.Empty);
                string bandwidth = Uri.EscapeDataString(message?.Bandwidth ?? string.Empty);

                string postData = "hwid=" + message?.Hwid +
                    "&macAddress=" + message?.MacAddress +
                    "&ipAddressLocal=" + message?.IpAddressLocal +
                    "&version=" + message?.Version +
                    "&date=" + ISODateString(message.Date) +
                    "&cpu=" + cpu + "&cpuUsage=" + cpuUsage +
                    "&os=" + os +
                    "&osArchitecture=" + architecture +
                    "&ram=" + ram +
                    "&ramFree=" + ramFree +
                    "&hddFreeSpace=" + hddFreeSpace +
                    "&dotNetVersions=" + net +
                    "&gpu=" + gpu +
                    "&instId=" + message?.InstallId +
                    "&haxm=" + haxm +
                    "&virtualization=" + virtualizationData +
                    "&bandwidth=" + bandwidth +
                    "&emulatorType=" + message?.EmulatorType +
                    "&openGLVersion=" + glVersion +
                    "&openGLVendor=" + glVendor +
                    "&openGLRendered=" + glRenderer +
                    "&openGLExtensions=" + glExtensions;

                using (WebClient webClient = new WebClient())
                {
                    webClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    webClient.UploadString(Url + "/sysinfo", postData);
                }

                return true;
            }
            catch (Exception ex)
            {
                log.Warn("Can't send sysinfo to statistics [" + Url + "]. Exception: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Writes a literal Z without converting, so the text is UTC only when the value already
        /// is, as SysInfoMessage's Date is; escaping then turns each colon into %3A.
        /// </summary>
        private static string ISODateString(DateTime dateTime)
        {
            return Uri.EscapeDataString(dateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture));
        }
    }
}
