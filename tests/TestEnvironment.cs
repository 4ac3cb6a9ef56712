using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Folders, the stand-ins' builds and the content server (on the settings' port 18080) for the
    /// tests.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

        private static readonly string Configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;

        private static string FindRoot(string folder) =>
            Directory.Exists(Path.Combine(folder, "stubs")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/')));

        public static string Build(string project, string file) => Path.Combine(Root, project, "bin", Configuration, "net48", file);

        public static string Stub(string project, string file = null) => Build(Path.Combine("stubs", project), file ?? project + ".exe");

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static ContentServer StartServer(string folder, int port = 18080)
        {
            var server = new ContentServer(folder, port);
            server.Start();
            return server;
        }

        /// <summary>
        /// A bash script that appends its arguments to OUTPUT (its path without extension + .out),
        /// then runs the extra lines.
        /// </summary>
        public static string Script(string folder, string name, string extra = "")
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, $"#!/bin/bash\necho \"$@\" >> '{Path.Combine(folder, name)}.out'\n{extra}\n");
            Run("chmod", $"+x \"{path}\"");
            return path;
        }

        /// <summary>
        /// Puts cmd.exe's stand-in in FOLDER, where Mono finds it as C:\Windows\System32\cmd.exe when
        /// FOLDER is the working directory and as cmd.exe on PATH, and makes BROWSER the default browser.
        /// </summary>
        public static string Cmd(string folder, string browser)
        {
            Directory.CreateDirectory(Path.Combine(folder, "C:", "Windows", "System32"));
            foreach (string name in new[] { "cmd.exe", @"C:\Windows\System32\cmd.exe", Path.Combine("C:", "Windows", "System32", "cmd.exe") })
            {
                File.Copy(Path.Combine(Root, "stubs", "cmd", "cmd"), Path.Combine(folder, name));
            }

            Environment.SetEnvironmentVariable("BROWSER", browser);
            Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            return folder;
        }

        public static string Output(string script) => File.Exists(script + ".out") ? File.ReadAllText(script + ".out").Trim() : null;

        public static Process Run(string file, string arguments, string workingDirectory = null, bool wait = true)
        {
            var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, WorkingDirectory = workingDirectory ?? Root });
            if (wait)
            {
                process.WaitForExit();
            }

            return process;
        }

        /// <summary>
        /// Packs an MSI stand-in that msiexec's stand-in installs with the exit code.
        /// </summary>
        public static string PackMsi(string path, int exitCode, params string[] files)
        {
            Run("mono", $"\"{Stub("msiexec")}\" --pack \"{path}\" {exitCode} " + string.Join(" ", files.Select(f => $"\"{f}\"")));
            return path;
        }

        /// <summary>
        /// The statuses of the actions the server received.
        /// </summary>
        public static string[] Statuses(ContentServer server, string urlPart = "/api/action?") =>
            server.Find(urlPart).Select(r => r.Url.Split(new[] { "&status=" }, StringSplitOptions.None)[1].Split('&')[0]).ToArray();

        public static bool WaitFor(Func<bool> condition, int milliseconds = 30000)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                if (stopwatch.ElapsedMilliseconds > milliseconds)
                {
                    return false;
                }

                Thread.Sleep(100);
            }

            return true;
        }
    }
}
