/*
 * Drives InstallationQueue end to end against the local content server in three runs: each run
 * builds MSI packages with PackMsi or copies installer executables, queues them and waits for
 * AllFilesInstalledEvent. The test then checks the exit codes reported through CompleteInstall,
 * the static IsMsiInstalled flag and the statistics requests the server recorded. All three queues
 * share InstallationQueue's static state, so the runs must stay in this order. One AutoResetEvent
 * serves every run, because each successful WaitOne resets it for the next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Common.StatisticsMessaging;
using Downloader;
using Downloader.ProgressEstimation;
using Xunit;
using static Tests.TestEnvironment;

namespace Tests
{
    /// <summary>
    /// InstallationQueue running MSIs through MsiSetup and msiexec's stand-in, and plain installers.
    /// </summary>
    public class InstallationTests
    {
        [Fact]
        public void ExitCodesBecomeStatusesAndFailedLogsAreUploaded()
        {
            string folder = NewFolder();
            // A fresh hwid lets server.Find pick out this test's requests among those left by
            // other tests on the same server.
            string hwid = Guid.NewGuid().ToString("N");
            var server = StartServer(folder);
            try
            {
                var stats = new Statistics("http://127.0.0.1:18080/api", "1.0", "Windows", "Downloader", hwid, "install");
                var completed = new List<string>();
                var allInstalled = new AutoResetEvent(false);
                ProgressEstimationManager.EstimateProvided.Set();
                Func<bool, InstallationQueue> newQueue = quiet =>
                {
                    var queue = new InstallationQueue(stats, quiet);
                    // CompleteInstall may be raised off the test thread, so the list is locked,
                    // and entries are compared sorted because completion order is not fixed.
                    queue.CompleteInstall += (s, e) => { lock (completed) completed.Add($"{e.FileType} {e.ExitCode}"); };
                    queue.AllFilesInstalledEvent += (s, e) => allInstalled.Set();
                    return queue;
                };
                Func<string, string, InstallData.DownloadFileType, InstallData> item = (file, arguments, type) =>
                    new InstallData { ProcessStartInfo = new ProcessStartInfo(file, arguments) { UseShellExecute = false }, FileType = type };
                Func<string, string> installer = name =>
                {
                    // The asserts expect the copied installer to exit with the number in its file
                    // name, 5 for setup_5.exe and 7 for NDP451_7.exe.
                    File.Copy(Stub("Installer"), Path.Combine(folder, name));
                    return Path.Combine(folder, name);
                };

                var first = newQueue(true);
                // INSTALLDIR is quoted so the folder path survives as one property value, and the
                // assert below expects Communicator.exe to land in folder/app.
                first.Add(item(PackMsi(Path.Combine(folder, "ok.msi"), 0, Stub("Communicator")), $"INSTALLDIR=\"{folder}/app\"", InstallData.DownloadFileType.Msi));
                first.Add(item(installer("setup_5.exe"), "", InstallData.DownloadFileType.ThirdPartySoftware));
                first.ExecuteInstallation(2, true);
                Assert.True(allInstalled.WaitOne(30000));
                Assert.True(InstallationQueue.IsMsiInstalled);
                Assert.True(File.Exists(Path.Combine(folder, "app", "Communicator.exe")));
                Assert.Equal(new[] { "Msi 0", "ThirdPartySoftware 5" }, completed.OrderBy(c => c));

                // The installed-files counter is shared by every queue, so the second run counts on.
                completed.Clear();
                var second = newQueue(false);
                // Packed to end with 3, so this MSI fails, its log is uploaded and IsMsiInstalled
                // turns false for this run.
                second.Add(item(PackMsi(Path.Combine(folder, "broken.msi"), 3), "", InstallData.DownloadFileType.Msi));
                second.Add(item(installer("NDP451_7.exe"), "/q /norestart", InstallData.DownloadFileType.DotNet));
                second.ExecuteInstallation(4, true);
                Assert.True(allInstalled.WaitOne(30000));
                Assert.False(InstallationQueue.IsMsiInstalled);
                Assert.Equal(new[] { "DotNet 7", "Msi 3" }, completed.OrderBy(c => c));

                // Uploads go out in the background, so WaitFor polls until the MSI log, the .NET
                // upload and the status 20 action have all arrived.
                Assert.True(WaitFor(() => server.Find("/api/msilog?hwid=" + hwid).Count == 1 && server.Find("/api/dotnetInstall?hwid=" + hwid).Count == 1 && server.Find("status=20&").Count == 1));
                Assert.Contains("Installation completed with status: 3", server.Find("/api/msilog?hwid=" + hwid).Single().BodyText);
                // Ordinal sorting compares the codes as strings, so "2" precedes "20" and "20"
                // precedes "56".
                Assert.Equal(new[] { "1", "1", "2", "20", "56", "58", "62", "64" }, Statuses(server, "/api/action?hwid=" + hwid).OrderBy(s => s, StringComparer.Ordinal));

                // Like Windows Installer, this msiexec fails while another one runs; an installer that
                // can't be started ends as -1.
                completed.Clear();
                string busy = Path.Combine(folder, "busy");
                // The script keeps a marker file for one second and exits 1 if another call finds
                // it, yet both MSIs below must still finish with 0.
                Script(folder, "msiexec", $"[ -e '{busy}' ] && exit 1\ntouch '{busy}'; sleep 1; rm '{busy}'");
                string path = Environment.GetEnvironmentVariable("PATH");
                // Prepending the folder makes this msiexec script the one found first, and the
                // finally block restores PATH for the other tests.
                Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + path);
                try
                {
                    var third = newQueue(true);
                    third.Add(item(PackMsi(Path.Combine(folder, "first.msi"), 0), "", InstallData.DownloadFileType.Msi));
                    third.Add(item(PackMsi(Path.Combine(folder, "second.msi"), 0), "", InstallData.DownloadFileType.Msi));
                    // missing.exe is never created, so the process cannot start and the item is
                    // reported as -1.
                    third.Add(item(Path.Combine(folder, "missing.exe"), "", InstallData.DownloadFileType.ThirdPartySoftware));
                    third.ExecuteInstallation(7, false);
                    Assert.True(allInstalled.WaitOne(30000));
                    Assert.Equal(new[] { "Msi 0", "Msi 0", "ThirdPartySoftware -1" }, completed.OrderBy(c => c));
                }
                finally
                {
                    Environment.SetEnvironmentVariable("PATH", path);
                }
            }
            finally
            {
                // Stopped even when an assert fails, so the next test can listen on port 18080.
                server.Stop();
            }
        }
    }
}
