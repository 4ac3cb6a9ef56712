using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Common.Objects;
using Common.StatisticsMessaging;
using Common.Utils;
using Downloader;
using Downloader.Cytarex;
using Downloader.Objects;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Xunit;
using static Tests.TestEnvironment;

namespace Tests
{
    /// <summary>
    /// DownloadManager over the Cytarex downloader, against the content server.
    /// </summary>
    public class DownloadTests
    {
        private static List<DownloadResult> Download(string msiUrl, string dotNetUrl, List<DownloadManagerProgressChangedEventArgs> progress, out DownloadManager manager)
        {
            var stats = new Statistics("http://127.0.0.1:18080/api", "1.0", "Windows", "Downloader", "download-test", "install");
            var envData = new EnvironmentData { SysInfo = new SysInfo(Path.GetTempPath()) { HasDotNetFramework451 = false }, EmulatorNeedsUpdate = true };
            manager = new DownloadManager(stats, new StartupData { RetryCount = 3 }, envData, null, null, msiUrl, dotNetUrl);
            List<DownloadResult> results = null;
            manager.ProgressChanged += (s, e) => { lock (progress) progress.Add(e); };
            manager.DownloadCompleted += (s, e) => results = e.Results;
            Assert.True(manager.StartDownloadAsync().Wait(30000));
            Assert.True(WaitFor(() => results != null));
            return results;
        }

        [Fact]
        public void BothFilesArriveWithCombinedProgress()
        {
            string folder = NewFolder();
            File.WriteAllBytes(Path.Combine(folder, "setup.msi"), new byte[300000]);
            File.WriteAllBytes(Path.Combine(folder, "dotnet.exe"), new byte[200000]);
            var server = StartServer(folder);
            try
            {
                var progress = new List<DownloadManagerProgressChangedEventArgs>();
                var results = Download("http://127.0.0.1:18080/setup.msi", "http://127.0.0.1:18080/dotnet.exe", progress, out var manager);

                Assert.All(results, r => Assert.True(r.Success));
                Assert.Equal(300000, new FileInfo(Path.Combine(manager.DownloaderPath, "setup.msi")).Length);
                Assert.Equal(200000, new FileInfo(Path.Combine(manager.DownloaderPath, "dotnet.exe")).Length);
                var last = progress.Last(p => p.TotalBytes == 500000);
                Assert.Equal(500000, last.DownloadedBytes);
                Assert.Equal(0, last.RemainingMs);
            }
            finally
            {
                server.Stop();
            }
        }

        /// <summary>
        /// Holds the logging thread (and no other) for two seconds at a line that holds the text, as
        /// a slow step would.
        /// </summary>
        private class SlowLine : IAppender
        {
            public string Text;

            public string Name { get; set; }

            public void Close()
            {
            }

            public void DoAppend(LoggingEvent loggingEvent)
            {
                if (loggingEvent.RenderedMessage.Contains(Text))
                {
                    Thread.Sleep(2000);
                }
            }
        }

        [Fact]
        public void AFileThatCompletesBeforeTheQueueIsBuiltIsReportedOnce()
        {
            string folder = NewFolder();
            File.WriteAllBytes(Path.Combine(folder, "ndp.exe"), new byte[1000]);
            string local = NewFolder();
            string gameJson = Path.Combine(local, "game.json");
            File.WriteAllText(gameJson, "{}");
            var server = StartServer(folder);
            var root = ((Hierarchy)LogManager.GetRepository()).Root;
            var slowLine = new SlowLine { Text = "already exists" };
            root.AddAppender(slowLine);
            root.Repository.Configured = true;
            try
            {
                var stats = new Statistics("http://127.0.0.1:18080/api", "1.0", "Windows", "Downloader", "download-test", "install");
                var envData = new EnvironmentData { SysInfo = new SysInfo(Path.GetTempPath()) { HasDotNetFramework451 = false } };
                var startupData = new StartupData { RetryCount = 3, GameJsonUrl = "http://127.0.0.1:18080/game.json", GameJsonFilePath = gameJson, LocalAppDataPath = local };
                var manager = new DownloadManager(stats, startupData, envData, new ApplicationData(), null, null, "http://127.0.0.1:18080/ndp.exe");
                int completions = 0;
                manager.DownloadCompleted += (s, e) => Interlocked.Increment(ref completions);

                // The .NET installer arrives while the existing game JSON's line is logged.
                manager.StartDownloadAsync();
                Assert.True(WaitFor(() => completions > 0, 5000));
                Thread.Sleep(500);
                Assert.Equal(1, completions);
                manager.WaitDownloadComplete(new DownloadManager.DownloadManagerWaitHandle());
            }
            finally
            {
                root.RemoveAppender(slowLine);
                server.Stop();
            }
        }

        [Fact]
        public void AMissingFileIsTriedMaxTriesCountTimesAndFails()
        {
            string folder = NewFolder();
            File.WriteAllBytes(Path.Combine(folder, "setup.msi"), new byte[1000]);
            var server = StartServer(folder);
            try
            {
                var results = Download("http://127.0.0.1:18080/setup.msi", "http://127.0.0.1:18080/missing.exe", new List<DownloadManagerProgressChangedEventArgs>(), out _);

                var missing = results.Single(r => r.FileUrl.EndsWith("missing.exe"));
                Assert.False(missing.Success);
                Assert.Equal(3, missing.TriesCount);
                Assert.Equal(3, server.Find("/missing.exe").Count);
                Assert.True(results.Single(r => r.FileUrl.EndsWith("setup.msi")).Success);
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
