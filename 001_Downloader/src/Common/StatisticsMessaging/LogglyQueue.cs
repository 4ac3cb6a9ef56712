/*
 * Sends statistics messages as JSON over HTTP POST to a Loggly input endpoint, as one of the
 * background queues run by StatisticsMessagingQueue. GetLogglyQueue builds an instance from the
 * log4net configuration and yields null when that configuration lacks an endpoint or key. Action,
 * install and system-info messages become anonymous objects serialized with camel-case names and
 * go through SendToLoggly, while file messages post the file text. Each override's return value
 * tells the base worker whether to drop the message (true) or keep it at the head and try again
 * (false).
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;

namespace Common.StatisticsMessaging
{
    public class LogglyQueue : StatisticsMessagingQueue
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Turns the anonymous objects' PascalCase names into camelCase JSON keys, e.g. InstallId
        /// becomes installId.
        /// </summary>
        private static readonly JsonSerializerSettings camelCase = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };
        /// <summary>
        /// Read once per instance and added to every JSON payload.
        /// </summary>
        private readonly string MachineName = System.Environment.MachineName;
        /// <summary>
        /// Text of the last exception logged by SendToLoggly; a failure with the same text is not
        /// logged again, so a message retried every second logs its error once.
        /// </summary>
        private string lastExceptionMessage;

        /// <summary>
        /// Key placed in the request path right after Url.
        /// </summary>
        public string Token { get; set; }

        /// <summary>
        /// A locked file is read up to six times: attempts counts 1 to 6, the sixth failure (6 &gt;
        /// 5) gives up, and five 10-second waits lie between, about 50 seconds in all.
        /// </summary>
        private const int maxAttemptsToAccessToFile = 5;
        private const int delayBetweenFileAccessAttempts = 10; // In seconds

        public LogglyQueue() { }


        /// <summary>
        /// Looks at the direct children of the log4net element; for each whose name attribute is
        /// LogglyAppender it reads the value attributes of its rootUrl and inputKey children, a
        /// later match overwriting an earlier one. Returns null, after logging, when the element is
        /// null, either value is empty, or parsing throws.
        /// </summary>
        public static LogglyQueue GetLogglyQueue(XmlElement log4NetXml)
        {
            try
            {
                string url = string.Empty;
                string token = string.Empty;

                if (log4NetXml == null)
                {
                    log.Error("The 'log4net' section is not found in configuration.");
                    return null;
                }

                // Non-element children such as comments have null Attributes, which the
                // null-conditional chain turns into a non-match instead of an exception.
                foreach (XmlNode element in log4NetXml)
                {
                    if (element.Attributes?["name"]?.Value == "LogglyAppender")
                    {
                        url = element.SelectSingleNode("rootUrl")?.Attributes?["value"]?.Value;
                        token = element.SelectSingleNode("inputKey")?.Attributes?["value"]?.Value;
                    }
                }

                if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(token))
                {
                    log.Error("Some of 'rootUrl' or 'inputKey' elements in log4net configuration are null or not found.");
                    return null;
                }

                // No separator is inserted, so a root of "x/" gives "x/inputs" while "x" gives
                // "xinputs".
                return new LogglyQueue
                {
                    Url = url + "inputs",
                    Token = token
                };
            }
            catch (Exception ex)
            {
                log.Error("Error during parsing log4net configuration.", ex);
                return null;
            }
        }

        /// <summary>
        /// Text of the last send announcement from SendAction or SendInstallApp; an identical
        /// announcement is skipped, so retries of one message log once.
        /// </summary>
        private string lastSendMessage;
        /// <summary>
        /// Posts the UTF-8 text to Url/Token/tag/ followed by three comma-separated tags: Source
        /// with its first letter lowercased, a fixed tag, then the given tag, e.g. Source
        /// "Downloader" and tag "status" give "downloader,...,status". Returns true only for a 200
        /// response; every exception, including one from a null or empty Source, is caught and
        /// gives false.
        /// </summary>
        private bool SendToLoggly(string message, string tag, string errorMessage)
        {
            try
            {

                byte[] bytes = Encoding.UTF8.GetBytes(message);
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(Url + "/" + Token + "/tag/" + Source[0].ToString().ToLowerInvariant() + Source.Substring(1) + ",belvoto," + tag);
                webRequest.Method = "POST";
                webRequest.KeepAlive = true;
                webRequest.ContentType = "application/json";
                webRequest.ContentLength = bytes.Length;

                using (Stream stream = webRequest.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }

                // GetResponse throws WebException for error statuses, so this comparison is false
                // only for other success codes such as 204.
                using (HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse())
                {
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (Exception ex)
            {
                // An error status comes as a WebException whose response holds the connection.
                (ex as WebException)?.Response?.Dispose();
                if (lastExceptionMessage != ex.Message)
                {
                    log.Error(errorMessage, ex);
                    lastExceptionMessage = ex.Message;
                }

                return false;
            }
        }

        /// <summary>
        /// The outcome of SendToLoggly decides whether the queue drops or retries the action.
        /// </summary>
        public override bool SendAction(ActionMessage message)
        {
            if (message == null)
            {
                log.Warn("SendAction: message is null");
                return false;
            }

            // The announcement holds only the status number and Url, so three retries of status 3
            // give a single info line.
            string logMessage = string.Format("Sending status '{0}' to {1}.", (int)message.Status, Url);
            if (lastSendMessage != logMessage)
            {
                log.Info(logMessage);
            }

            lastSendMessage = logMessage;

            // Status is cast so the JSON carries the number, not the enum name.
            var objToSend = new
            {
                MachineName = MachineName,
                message.InstallId,
                message.Hwid,
                message.IpAddressLocal,
                message.MacAddress,
                message.Virtualization,
                message.Platform,
                message.SourceUrl,
                message.Version,
                Status = (int)message.Status,
                message.EmulatorType,
                message.ApkPackageName,
                message.Date,
                message.GoogleAnalyticsId
            };

            string json = JsonConvert.SerializeObject(objToSend, camelCase);
            return SendToLoggly(json, "status", string.Format("Can't send ActionLog status: '{0}' to Loggly [{1}]", (int)message.Status, Url));
        }

        /// <summary>
        /// Same flow as SendAction with the installApp tag; ExtensionId is always sent empty, and
        /// an empty or null SourceUrl is replaced by a fixed default address.
        /// </summary>
        public override bool SendInstallApp(InstallAppMessage message)
        {
            string logMessage = "Sending InstallApp '" + message?.GameTitle + "' to " + Url + ".";
            if (lastSendMessage != logMessage)
            {
                log.Info(logMessage);
            }

            lastSendMessage = logMessage;

            var objToSend = new
            {
                MachineName = MachineName,
                ExtensionId = string.Empty,
                InstallId = message?.InstallId,
                Hwid = message?.Hwid,
                MacAddress = message?.MacAddress,
                GameTitle = message?.GameTitle,
                IpAddressLocal = message?.IpAddressLocal,
                SourceUrl = !string.IsNullOrEmpty(message?.SourceUrl) ? message?.SourceUrl : "http://stats.example/api/enext",
                Virtualization = message?.Virtualization,
                Platform = message?.Platform,
                Version = message?.Version,
                EmulatorType = message?.EmulatorType,
                ApkPackageName = message?.ApkPackageName,
                message.Date,
                message.GoogleAnalyticsId
            };

            string json = JsonConvert.SerializeObject(objToSend, camelCase);
            return SendToLoggly(json, "installApp", "Can't send InstallApp '" + message.GameTitle + "' to Loggly [" + Url + "]");
        }


        /// <summary>
        /// Posts the system-info fields with the sysInfo tag; unlike the other senders it logs its
        /// announcement on every call.
        /// </summary>
        public override bool SendSysInfo(SysInfoMessage message)
        {
            log.Info("Send SysInfo to loggly " + Url);

            var objToSend = new
            {
                MachineName = MachineName,
                Hwid = message?.Hwid,
                MacAddress = message?.MacAddress,
                IpAddressLocal = message?.IpAddressLocal,
                Version = message?.Version,
                Cpu = message?.Cpu,
                CpuUsage = message?.CpuUsage,
                Os = message?.Os,
                OsArchitecture = message?.OsArchitecture,
                Ram = message?.Ram,
                RamFree = message?.RamFree,
                HddFreeSpace = message?.HddFreeSpace,
                DotNetVersions = message?.DotNetVersions,
                Gpu = message?.Gpu,
                InstallId = message?.InstallId,
                Haxm = message?.Haxm,
                VirtualizationData = message?.VirtualizationData,
                Bandwidth = message?.Bandwidth,
                EmulatorType = message?.EmulatorType,
                OpenGLVersion = message?.OpenGLVersion,
                OpenGLVendor = message?.OpenGLVendor,
                OpenGLRendered = message?.OpenGLRendered,
                OpenGLExtensions = message?.OpenGLExtensions,
                message.Date
            };

            string json = JsonConvert.SerializeObject(objToSend, camelCase);
            return SendToLoggly(json, "sysInfo", "Can't send SysInfo hwid='" + message.Hwid + "' to Loggly [" + Url + "]");
        }

        /// <summary>
        /// Returning true makes the queue drop the message unsent; in Statistics, exceptions are
        /// still posted by StatisticsQueue.
        /// </summary>
        public override bool SendException(ExceptionMessage message)
        {
            return true;
        }

        /// <summary>
        /// Activity messages are likewise dropped without sending.
        /// </summary>
        public override bool SendActivity(ActivityMessage message)
        {
            return true;
        }

        /// <summary>
        /// A missing file counts as handled and is dropped; a file still locked after the retries
        /// gives false, so the worker keeps the message and later starts the whole read cycle
        /// again.
        /// </summary>
        public override bool SendFile(FileMessage message)
        {
            if (!File.Exists(message.FilePath))
            {
                log.Warn("File not found: " + message.FilePath + ".");
                return true;
            }

            int attempts = 1;
            string logContent;

            while (true)
            {
                try
                {
                    // ReadAllText throws IOException while another process holds the file open,
                    // which leads to the wait-and-retry below.
                    logContent = File.ReadAllText(message.FilePath);
                    break;
                }
                catch (IOException ex)
                {
                    if (attempts > maxAttemptsToAccessToFile)
                    {
                        log.Error($"Could not access file {message.FilePath}", ex);
                        return false;
                    }
                    else
                    {
                        Thread.Sleep(delayBetweenFileAccessAttempts * 1000);
                        attempts++;
                    }
                }
            }

            // The body is the file text, not JSON, after a first line such as "HWID: A1;
            // InstallID: 7".
            return SendToLoggly("HWID: " + message?.Hwid + "; InstallID: " + message?.InstallId + Environment.NewLine + logContent, "file", "Error during sending file to server.");
        }
    }
}
