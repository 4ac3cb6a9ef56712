// Stand-in for the .NET Framework installer and third-party installers: exits with the number after
// the last '_' of its file name (setup_1603.exe exits 1603), else 0. A failing .NET installer
// (named NDP*) leaves its setup log in the temp folder, as the real one does.
using System;
using System.IO;

namespace Stubs
{
    public static class Installer
    {
        public static int Main(string[] args)
        {
            string name = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName);
            int.TryParse(name.Substring(name.LastIndexOf('_') + 1), out int exitCode);
            Console.WriteLine($"{name} {string.Join(" ", args)} exits with {exitCode}.");
            if (exitCode != 0 && name.StartsWith("NDP"))
            {
                string log = Path.Combine(Path.GetTempPath(), $"Microsoft .NET Framework 4.5.1 Setup_{DateTime.Now:yyyyMMdd_HHmmss}.html");
                File.WriteAllText(log, $"<html><body>Setup failed with {exitCode}.</body></html>");
            }

            return exitCode;
        }
    }
}
