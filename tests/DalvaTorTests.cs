using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;
using DalvaTor;
using Microsoft.Win32;
using Xunit;
using static Tests.TestEnvironment;

namespace Tests
{
    /// <summary>
    /// DalvaTor's Service1 driven as the service manager drives it.
    /// </summary>
    public class DalvaTorTests
    {
        private class Host : Service1
        {
            public void Start(params string[] args) => OnStart(args);
            public void Command(int command) => OnCustomCommand(command);
        }

        private static readonly string SavedConfig = Path.Combine(Path.GetTempPath(), "ResumeService.dat");

        [Fact]
        public void StartWithArgumentsSavesThemAndStartsTheDownloaderQuietly()
        {
            string downloader = Script(NewFolder(), "downloader");

            new Host().Start("--downloaderExePath=" + downloader, "--localAppDataTempPath=/u/tmp", "--profileUserPath=/u",
                "--desktopUserPath=/u/desk", "--localAppDataPath=/u/app", "--apkPackageName=com.example", "--playstore");

            DownloaderConfig saved;
            using (var stream = File.OpenRead(SavedConfig))
            {
                saved = (DownloaderConfig)new XmlSerializer(typeof(DownloaderConfig)).Deserialize(stream);
            }

            Assert.Equal(downloader, saved.DownloaderFile);
            Assert.Equal("com.example", saved.ApkPackageName);
            Assert.True(saved.LaunchPlayStore);
            Assert.True(WaitFor(() => Output(downloader) != null));
            Assert.Equal("-q --localAppDataTempPath=/u/tmp --profileUserPath=/u --desktopUserPath=/u/desk --localAppDataPath=/u/app", Output(downloader));
        }

        [Fact]
        public void StartWithoutArgumentsTakesNoConfigurationFromAMissingOrUnownedFile()
        {
            File.Delete(SavedConfig);
            var host = new Host();
            host.Start();
            Assert.Throws<NullReferenceException>(() => host.Command(129));

            // Mono has no File.GetAccessControl, so the ownership check refuses every saved file.
            string downloader = Script(NewFolder(), "downloader");
            using (var stream = File.Create(SavedConfig))
            {
                new XmlSerializer(typeof(DownloaderConfig)).Serialize(stream, new DownloaderConfig { DownloaderFile = downloader });
            }

            host = new Host();
            host.Start();
            Assert.Throws<NullReferenceException>(() => host.Command(129));
            Assert.Null(Output(downloader));
        }

        [Fact]
        public void Command128EndsTheRunningDownloader()
        {
            // Mono names every other managed process "mono-sgen", so a copy of sleep stands in for the
            // running Downloader.
            string downloader = Path.Combine(NewFolder(), "dlrunning");
            File.Copy("/bin/sleep", downloader);
            Run("chmod", $"+x \"{downloader}\"");
            using (Process process = Run(downloader, "60", wait: false))
            {
                try
                {
                    Assert.True(WaitFor(() => Process.GetProcessesByName("dlrunning").Length > 0));
                    // Mono's WMI watcher, which can't start, throws from its finalizer too, so the
                    // service manager's stand-in runs the service in a process of its own.
                    Run("mono", $"\"{Stub("ServiceHost")}\" \"{Build("002_Common/src/DalvaTor", "DalvaTor.exe")}\" 128 \"--downloaderExePath={downloader}\"", wait: false);
                    Assert.True(process.WaitForExit(10000));
                }
                finally
                {
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }
                }
            }
        }

        [Fact]
        public void Command129RunsTheSilentModeAction()
        {
            string folder = NewFolder();
            string communicator = Script(folder, "communicator");
            string browser = Script(folder, "browser");
            string json = Path.Combine(folder, "game.json");
            string[] start = { "--downloaderExePath=" + Path.Combine(folder, "none.exe"), "--communicatorPath=" + communicator, "--jsonPath=" + json, "--silentModeArgs=http://127.0.0.1/welcome?a=1" };

            var host = new Host();
            host.Start(start[0], start[1], start[2], "--silentMode=Unknown");
            host.Command(129);
            Assert.Null(Output(communicator));

            host = new Host();
            host.Start(start[0], start[1], start[2], "--silentMode=InstallAppRun", "--playstore");
            host.Command(129);
            Assert.True(WaitFor(() => Output(communicator) != null));
            Assert.Equal("playstore " + json, Output(communicator));

            using (var choice = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice"))
            using (var command = Registry.ClassesRoot.CreateSubKey(@"TestsBrowserURL\shell\open\command"))
            {
                choice.SetValue("ProgId", "TestsBrowserURL");
                command.SetValue(null, $"\"{browser}\" -- \"%1\"");
            }

            try
            {
                host = new Host();
                host.Start(start[0], start[3], "--silentMode=InstallAppWeb");
                host.Command(129);
                Assert.True(WaitFor(() => Output(browser) != null));
                Assert.Equal("-- http://127.0.0.1/welcome?a=1", Output(browser));
            }
            finally
            {
                Registry.ClassesRoot.DeleteSubKeyTree("TestsBrowserURL");
            }

            // With no default browser registered, cmd.exe's start hands the URL to the desktop's browser.
            string desktopBrowser = Script(folder, "desktopBrowser");
            Cmd(folder, desktopBrowser);
            host = new Host();
            host.Start(start[0], start[3], "--silentMode=InstallAppWeb");
            host.Command(129);
            Assert.True(WaitFor(() => Output(desktopBrowser) != null));
            Assert.Equal("http://127.0.0.1/welcome?a=1", Output(desktopBrowser));
        }
    }
}
