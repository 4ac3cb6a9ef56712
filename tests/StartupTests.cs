/*
 * Checks how start-up data is assembled. ParseStartupArgs merges command-line switches with the
 * configured defaults, and CommonAppDataManager splits a renamed executable's name into game
 * fields. TryReadApplicationData fetches JSON descriptions with retries and a default-URL
 * fallback, and MsiHelper reads the installer description. Tests that need HTTP start the local
 * content server on port 18080 and stop it in finally blocks.
 */
using System;
using System.IO;
using System.Threading;
using Common.Managers;
using Common.Objects;
using Downloader;
using Downloader.Helpers;
using Downloader.Objects;
using Stubs;
using Xunit;
using static Tests.TestEnvironment;

namespace Tests
{
    /// <summary>
    /// Start-up data from settings and arguments, the JSON descriptions and the installer info.
    /// </summary>
    public class StartupTests
    {
        [Fact]
        public void ArgumentsOverrideTheSettings()
        {
            // Paths come from the switches, while GameJsonUrl, RetryCount and SilentMode are not
            // given here and come from the configured defaults.
            StartupData data = StartupDataManager.ParseStartupArgs(new[] { "-q", "-app=/x/app", "-tmp=/x/tmp", "-p=/x", "-d=/x/desk" });

            Assert.True(data.IsQuietMode);
            Assert.Equal("/x/app", data.LocalAppDataPath);
            Assert.Equal("/x/tmp", data.LocalAppDataTempPath);
            Assert.Equal("/x/desk", data.DesktopUserPath);
            Assert.Equal("http://127.0.0.1:18080/game.json", data.GameJsonUrl);
            // The local game.json path is derived from the -app folder.
            Assert.Equal(Path.Combine("/x/app", "game.json"), data.GameJsonFilePath);
            Assert.Null(data.PlaystoreJsonFilePath);
            Assert.Equal(5, data.RetryCount);
            Assert.Equal("InstallAppRun", data.SilentMode);

            StartupData defaults = StartupDataManager.ParseStartupArgs(new string[0]);
            Assert.False(defaults.IsQuietMode);
            // Without -app, the path is built from USERPROFILE, so that variable must be set where
            // the test runs.
            Assert.Equal(Path.Combine(Environment.GetEnvironmentVariable("USERPROFILE"), "AppData", "Local", "BelvoTo"), defaults.LocalAppDataPath);
        }

        [Fact]
        public void TheCommonAppExeNameFillsTheGameUrl()
        {
            // The name splits on underscores into title Racer, AppId app_1, source web and id 42,
            // and the " (2)" copy suffix is ignored.
            CommonAppData app = CommonAppDataManager.ParseCommonAppData("Racer_app_1_web_42 (2).exe");

            Assert.Equal("Racer", app.GameTitle);
            Assert.Equal("app_1", app.AppId);
            Assert.Equal("web", app.Source);
            Assert.Equal("42", app.GoogleAnalyticsId);
            Assert.Equal("http://h/app_1/web/game.json", app.ParseTemplateUrl("http://h/{AppId}/{source}/game.json"));
            // A name without that pattern gives null.
            Assert.Null(CommonAppDataManager.ParseCommonAppData("Downloader.exe"));
        }

        [Fact]
        public void GameJsonIsReadWithRetryAndTheDefaultUrlFallback()
        {
            string content = NewFolder();
            string local = NewFolder();
            File.WriteAllText(Path.Combine(content, "game.json"), "{\"AppName\":\"Game\"}");
            File.WriteAllText(Path.Combine(content, "default.json"), "{\"AppName\":\"Default\"}");
            var data = new StartupData { IsCommonApp = true, DefaultUrl = "http://127.0.0.1:18080/default.json", LocalAppDataPath = local, RetryCount = 1 };
            Func<string, bool> giveUp = message => true;
            ContentServer server = null;
            // The server starts three seconds later on another thread, so the first download fails
            // and only the retry can succeed, and server stays null until then.
            new Thread(() => { Thread.Sleep(3000); server = StartServer(content); }).Start();
            try
            {
                // The server is down at the first try and up at the retry, 10 seconds later.
                Assert.Equal("Game", StartupDataManager.TryReadApplicationData<ApplicationData>(data, "http://127.0.0.1:18080/game.json", Path.Combine(local, "game.json"), false, giveUp).AppName);
                // missing.json does not exist, so the description comes from DefaultUrl instead.
                Assert.Equal("Default", StartupDataManager.TryReadApplicationData<ApplicationData>(data, "http://127.0.0.1:18080/missing.json", Path.Combine(local, "missing.json"), false, giveUp).AppName);

                // The Play Store description has no fallback: a missing one ends with null once the retries are spent.
                data.RetryCount = 0;
                Assert.Null(StartupDataManager.TryReadApplicationData<PlayStoreData>(data, "http://127.0.0.1:18080/missing.json", Path.Combine(local, "playstore.json"), false, giveUp));
            }
            finally
            {
                server?.Stop();
            }
        }

        [Fact]
        public void InstallerInfoGivesTheMsiUrlsAndVersion()
        {
            // Quiet mode keeps error message boxes from blocking the test.
            SilentMessageBox.Instance.IsQuietMode = true;
            string content = NewFolder();
            File.WriteAllText(Path.Combine(content, "installer.json"), "{\"downloadUrl\":\"http://h/a.msi\",\"downloadUrlx86\":\"http://h/b.msi\",\"version\":\"2.1.3\"}");
            File.WriteAllText(Path.Combine(content, "bad.json"), "{\"version\":\"two\"}");
            var server = StartServer(content);
            try
            {
                UpdateData info = MsiHelper.GetMsiUrl("http://127.0.0.1:18080/installer.json", true);
                Assert.Equal("http://h/a.msi", info.DownloadUrl);
                Assert.Equal("http://h/b.msi", info.DownloadUrlx86);
                Assert.Equal(new Version(2, 1, 3), info.Version);
                // A version that cannot be parsed gives VersionZero instead of failing.
                Assert.Equal(MsiHelper.VersionZero, MsiHelper.GetMsiUrl("http://127.0.0.1:18080/bad.json", true).Version);
            }
            finally
            {
                server.Stop();
            }

            // With the server stopped, the description cannot be fetched and null is returned.
            Assert.Null(MsiHelper.GetMsiUrl("http://127.0.0.1:18080/installer.json", true));
        }
    }
}
