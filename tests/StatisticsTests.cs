/*
 * Sends every kind of statistics message through Statistics and checks that each one reaches both
 * the statistics API paths and the /loggly/ paths of the local server. Both queues deliver in the
 * background, so assertions run only after WaitFor sees every expected request. The second test
 * starts the queues while nothing listens on the port and shows that queued messages are resent
 * once a server appears.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Common.StatisticsMessaging;
using Common.Utils;
using Xunit;
using static Tests.TestEnvironment;

namespace Tests
{
    /// <summary>
    /// Statistics through StatisticsQueue and LogglyQueue, as the settings join them.
    /// </summary>
    public class StatisticsTests
    {
        [Fact]
        public void EachMessageReachesTheStatisticsServerAndTheLogService()
        {
            string folder = NewFolder();
            string hwid = Guid.NewGuid().ToString("N");
            string msiLog = Path.Combine(folder, "msi.log");
            string dotNetLog = Path.Combine(folder, "dotnet.html");
            File.WriteAllText(msiLog, "MSI log text");
            File.WriteAllText(dotNetLog, ".NET log text");
            var server = StartServer(folder);
            try
            {
                // SourceUrl contains ? and &, so it has to be escaped to stay one query value.
                var stats = new Statistics("http://127.0.0.1:18080/api", "1.0", "Windows", "Downloader", hwid, "install-1") { ApkPackageName = "com.example", SourceUrl = "http://127.0.0.1/page?a=1&b=2" };
                stats.ActionLog(Status.DownloaderInitialization);
                stats.SendException(new InvalidOperationException("boom"));
                stats.SendSysInfo(new SysInfo(folder));
                stats.SendFile(msiLog, UploadFileType.MsiLog);
                stats.SendFile(dotNetLog, UploadFileType.DotNetLog);

                // Keyed on the hwid so requests left by other tests are ignored.
                Assert.True(WaitFor(() => server.Find("/api/dotnetInstall?hwid=" + hwid).Count == 1 && server.Find("/loggly/").Count(r => r.BodyText.Contains(hwid)) == 4));
                Assert.Contains("status=22&instId=install-1", server.Find("/api/action?hwid=" + hwid).Single().Url);
                Assert.Contains("apkPackageName=com.example", server.Find("/api/action?hwid=" + hwid).Single().Url);
                Assert.Contains("&sourceUrl=" + Uri.EscapeDataString("http://127.0.0.1/page?a=1&b=2") + "&", server.Find("/api/action?hwid=" + hwid).Single().Url);
                Assert.Contains("boom", Uri.UnescapeDataString(server.Find("/api/exception").Single(r => r.BodyText.Contains(hwid)).BodyText));
                string sysInfo = server.Find("/api/sysinfo").Single(r => r.BodyText.Contains(hwid)).BodyText;
                // The runner is Unix, so SysInfo reports os=Unix.
                Assert.Contains("&os=Unix", sysInfo);
                Assert.Matches("&cpuUsage=[0-9]+&", sysInfo);
                Assert.Matches("&ram=[0-9]+&ramFree=[0-9]+&", sysInfo);
                Assert.Contains("MSI log text", server.Find("/api/msilog?hwid=" + hwid).Single().BodyText);
                byte[] zip = server.Find("/api/dotnetInstall?hwid=" + hwid).Single().Body;
                // The .NET log is uploaded zipped: the body holds the ZIP local-header signature
                // and the inner file name.
                Assert.Contains("PK\u0003\u0004", Encoding.ASCII.GetString(zip));
                Assert.Contains("dotnet.html", Encoding.ASCII.GetString(zip));
                // The temporary zip is removed after the upload.
                Assert.False(File.Exists(Path.Combine(folder, "dotnet.zip")));
                Assert.Contains("\"status\":22", server.Find("/loggly/inputs/local-input-key/tag/downloader,belvoto,status").Single(r => r.BodyText.Contains(hwid)).BodyText);
                // Both uploaded logs use the file tag, so the body mentioning .NET is the one
                // selected.
                Assert.Contains(".NET log text", server.Find("/loggly/inputs/local-input-key/tag/downloader,belvoto,file").Single(r => r.BodyText.Contains("HWID: " + hwid) && r.BodyText.Contains(".NET")).BodyText);
                Assert.Contains("\"cpu\"", server.Find("/loggly/inputs/local-input-key/tag/downloader,belvoto,sysInfo").Single(r => r.BodyText.Contains(hwid)).BodyText);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void AMessageStaysQueuedUntilTheServerAnswers()
        {
            string hwid = Guid.NewGuid().ToString("N");
            // Port 18081 has no listener yet, so the first send attempts fail.
            var statistics = new StatisticsQueue { Url = "http://127.0.0.1:18081/api", Source = "Downloader" };
            var loggly = new LogglyQueue { Url = "http://127.0.0.1:18081/loggly/inputs", Token = "key", Source = "Downloader" };
            foreach (var queue in new StatisticsMessagingQueue[] { statistics, loggly })
            {
                queue.Start();
                queue.Send(new ActionMessage { Hwid = hwid, Status = Status.Start });
            }

            // Messages sent while the server is down must be kept until it answers.
            System.Threading.Thread.Sleep(2500);
            var server = StartServer(NewFolder(), 18081);
            try
            {
                Assert.True(WaitFor(() => server.Find("/api/action?hwid=" + hwid).Count == 1 && server.Find("/loggly/inputs/key/tag/downloader,belvoto,status").Count == 1));
            }
            finally
            {
                // The queues are stopped before the server so they do not keep resending to a
                // closed port.
                statistics.Stop();
                loggly.Stop();
                server.Stop();
            }
        }
    }
}
