using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Downloader;
using Stubs;
using Xunit;
using static Tests.TestEnvironment;

namespace Tests
{
    /// <summary>
    /// Downloader.exe run as a user runs it, against the content server and the stand-ins.
    /// </summary>
    public class FlowTests
    {
        private const string DotNetInstaller = "NDP451-KB2858728-x86-x64-AllOS-ENU.exe";

        /// <summary>
        /// The Downloader in FOLDER/dl, its content in FOLDER/content served on the settings' port.
        /// </summary>
        private static string Deploy(string dotNetInstaller, int msiExitCode, out ContentServer server)
        {
            string folder = NewFolder();
            string content = Directory.CreateDirectory(Path.Combine(folder, "content")).FullName;
            string downloader = Directory.CreateDirectory(Path.Combine(folder, "dl")).FullName;
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(Build("001_Downloader", "Downloader.exe"))).Where(f => !f.EndsWith(".log")))
            {
                File.Copy(file, Path.Combine(downloader, Path.GetFileName(file)));
            }

            string config = Path.Combine(downloader, "Downloader.exe.config");
            File.WriteAllText(config, File.ReadAllText(config).Replace(DotNetInstaller, dotNetInstaller));
            File.Copy(Stub("Installer"), Path.Combine(content, dotNetInstaller));
            PackMsi(Path.Combine(content, "BelvoTo.msi"), msiExitCode, Stub("Communicator"), Stub("Communicator", "Common.dll"));
            File.WriteAllText(Path.Combine(content, "installer.json"), "{\"downloadUrl\":\"http://127.0.0.1:18080/BelvoTo.msi\",\"version\":\"1.2\"}");
            File.WriteAllText(Path.Combine(content, "game.json"), "{\"ApkPackageName\":\"com.example.game\",\"AppName\":\"Game\",\"IconUrl\":\"http://127.0.0.1:18080/icon.png\"}");
            File.WriteAllBytes(Path.Combine(content, "icon.png"), new byte[2048]);
            server = StartServer(content);
            return folder;
        }

        private static Process Start(string folder, string arguments, string runtime = "mono")
        {
            var startInfo = new ProcessStartInfo(runtime, "Downloader.exe " + arguments) { UseShellExecute = false, WorkingDirectory = Path.Combine(folder, "dl") };
            startInfo.EnvironmentVariables["USERPROFILE"] = Path.Combine(folder, "systemprofile");
            return Process.Start(startInfo);
        }

        [Fact]
        public void AQuietRunInstallsStartsTheAppAndIsMirroredByASecondWindow()
        {
            string folder = Deploy(DotNetInstaller, 0, out var server);
            string appData = Path.Combine(folder, "appdata");
            try
            {
                using (var quiet = Start(folder, $"-q \"-app={appData}\""))
                {
                    Assert.True(WaitFor(() => server.Find("/game.json").Count > 0));
                    using (var second = Start(folder, "-q"))
                    using (var mirror = Start(folder, ""))
                    {
                        Assert.True(quiet.WaitForExit(120000));
                        Assert.True(second.WaitForExit(30000));
                        Assert.True(mirror.WaitForExit(30000));
                    }
                }

                // Initialization, silent mode, already running, .NET and MSI installed, Communicator, finished.
                Assert.Empty(new[] { "22", "48", "50", "57", "2", "31", "51" }.Except(Statuses(server)));
                Assert.Contains(Path.Combine(appData, "game.json"), File.ReadAllText(Path.Combine(folder, "dl", "BelvoTo", "Communicator.log")));
                Assert.Contains("<string>mono", File.ReadAllText(Path.Combine(appData, "UninstallData.xml")));
                Assert.Contains("The mirrored Downloader has ended.", File.ReadAllText(Path.Combine(folder, "dl", "Downloader.log")));
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void ACommonAppWithoutItsGameJsonRunsOnTheDefaultJson()
        {
            string folder = Deploy(DotNetInstaller, 0, out var server);
            string appData = Path.Combine(folder, "appdata");
            string config = Path.Combine(folder, "dl", "Downloader.exe.config");
            File.WriteAllText(config, File.ReadAllText(config).Replace("\"CommonApp\" value=\"false\"", "\"CommonApp\" value=\"true\"").Replace(":18080/game.json", ":18080/{Source}/{AppId}/game.json"));
            File.Copy(Path.Combine(folder, "content", "game.json"), Path.Combine(folder, "content", "default.json"));

            // Under Mono the main module, whose name the Downloader reads, is the runtime.
            string exe = Path.Combine(folder, "dl", "Racer_app2_web_77.exe");
            File.Copy("/usr/bin/mono-sgen", exe);
            Run("chmod", $"+x \"{exe}\"");
            try
            {
                using (var quiet = Start(folder, $"-q \"-app={appData}\"", exe))
                {
                    Assert.True(quiet.WaitForExit(120000));
                }

                Assert.Single(server.Find("/web/app2/game.json"));
                Assert.Contains("51", Statuses(server));
                Assert.Contains(Path.Combine(appData, "default.json"), File.ReadAllText(Path.Combine(folder, "dl", "BelvoTo", "Communicator.log")));
                Assert.Contains("Racer_app2_web_77.exe", File.ReadAllText(Path.Combine(appData, "UninstallData.xml")));
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void FailedDotNetAndMsiInstallsEndTheRunWithoutTheApp()
        {
            string folder = Deploy("NDP451_7.exe", 3, out var server);
            try
            {
                using (var quiet = Start(folder, "-q"))
                {
                    Assert.True(quiet.WaitForExit(120000));
                }

                Assert.True(WaitFor(() => server.Find("/api/msilog?").Count == 1));
                Assert.Empty(new[] { "22", "58", "20" }.Except(Statuses(server)));
                Assert.DoesNotContain("31", Statuses(server));
                Assert.DoesNotContain("51", Statuses(server));
                Assert.False(File.Exists(Path.Combine(folder, "dl", "BelvoTo", "Communicator.log")));
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void TheDotNetDialogLinkOpensDotNetUrlInTheDefaultBrowser()
        {
            string folder = NewFolder();
            string browser = Script(folder, "browser");
            string current = Environment.CurrentDirectory;
            Environment.CurrentDirectory = Cmd(folder, browser);
            try
            {
                using (var dialog = new FormDotNetInstall())
                {
                    var link = (LinkLabel)dialog.Controls["llbDownloadLink"];
                    typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
                    Assert.Equal(DialogResult.OK, dialog.DialogResult);
                }
            }
            finally
            {
                Environment.CurrentDirectory = current;
            }

            Assert.True(WaitFor(() => Output(browser) != null));
            Assert.Equal("http://127.0.0.1:18080/dotnet.html", Output(browser));
        }
    }
}
