/*
 * Starts IpcServer on a fixed port inside the test process and calls it back over IPC. The
 * Progressing endpoint is reached through a remoting proxy, and the Info endpoint through
 * RemoteDownloaderInfoClient. Program.isQuietMode and Program.form are static and set before
 * listening, and the Info answers checked below reflect them.
 */
using System;
using System.Diagnostics;
using CommonProgressing;
using Common.StatisticsMessaging;
using Downloader;
using Downloader.CommonProgressing;
using Downloader.CommonProgressing.RemoteDownloaderInfo;
using Downloader.Objects;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The Progressing and Info IPC endpoints that IpcServer registers.
    /// </summary>
    public class IpcTests
    {
        [Fact]
        public void ProgressReachesTheDispatcherAndInfoTellsTheRunningDownloader()
        {
            const int port = 18101;
            Program.isQuietMode = true;
            Program.form = new FormMain(new StartupData(), new Statistics("http://127.0.0.1:18080/api", "1.0", "Windows", "Downloader", "ipc-test", "install"), port);
            IpcServer.StartListening(port);
            bool completed = false;
            ProgressDispatcher.Instance.ProgressComplete += (s, e) => completed = true;

            // GetObject only builds a proxy, and nothing crosses the channel until the first
            // method call.
            var progress = (ICommonProgress)Activator.GetObject(typeof(ICommonProgress), $"ipc://localhost:{port}/Progressing");
            progress.SetProgressValue(42, (int)CommonProgressSource.Communicator);
            progress.ProgressComplete();
            Assert.Equal(42, ProgressDispatcher.Instance.ProgressValue);
            Assert.True(completed);

            var client = new RemoteDownloaderInfoClient();
            client.Connect(port);
            // The server runs in this process, so the reported id is the test's own.
            Assert.Equal(Process.GetCurrentProcess().Id, client.GetProcessId());
            Assert.True(client.IsQuiteMode());
            Assert.Equal(42, client.GetProgressValue());
            // Only a progress value was sent, so the status is still the initial one.
            Assert.Equal(ProgressStatus.Initializing, client.GetProgressStatus());
            Assert.Equal("Initializing...", client.GetStatusText());
            client.Disconnect();
        }
    }
}
