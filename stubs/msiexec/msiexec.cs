// Stand-in for Windows Installer's msiexec, found on PATH. An "MSI" here is a zip whose entry
// "exitcode" holds the code to exit with; on 0 its other entries are installed into INSTALLDIR.
//   msiexec /i "package.msi" [INSTALLDIR="dir"] [/qn] [/l*v "log"]   install, writing the log
//   msiexec --pack package.msi EXITCODE FILE...                      make such a package (over 1 MiB)
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Stubs
{
    public static class MsiExec
    {
        public static int Main(string[] args)
        {
            if (args[0] == "--pack")
            {
                using (var zip = ZipFile.Open(args[1], ZipArchiveMode.Create))
                {
                    using (var writer = new StreamWriter(zip.CreateEntry("exitcode").Open()))
                    {
                        writer.Write(args[2]);
                    }

                    foreach (string file in args.Skip(3))
                    {
                        zip.CreateEntryFromFile(file, Path.GetFileName(file));
                    }

                    var padding = new byte[1100 * 1024];
                    new Random().NextBytes(padding);
                    using (var stream = zip.CreateEntry("padding.bin", CompressionLevel.NoCompression).Open())
                    {
                        stream.Write(padding, 0, padding.Length);
                    }
                }

                return 0;
            }

            string msi = null, log = null, installDir = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "/i") msi = args[++i];
                else if (args[i].StartsWith("/l")) log = args[++i];
                else if (args[i].StartsWith("INSTALLDIR=")) installDir = args[i].Substring("INSTALLDIR=".Length).Trim('"');
            }

            int exitCode;
            try
            {
                using (var zip = ZipFile.OpenRead(msi))
                using (var reader = new StreamReader(zip.GetEntry("exitcode").Open()))
                {
                    exitCode = int.Parse(reader.ReadToEnd().Trim());
                    if (exitCode == 0 && installDir != null)
                    {
                        Directory.CreateDirectory(installDir);
                        foreach (var entry in zip.Entries.Where(e => e.Name != "exitcode" && e.Name != "padding.bin"))
                        {
                            entry.ExtractToFile(Path.Combine(installDir, entry.Name), true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                exitCode = 1620;
            }

            if (log != null)
            {
                File.WriteAllText(log, $"=== Verbose logging started: msiexec {string.Join(" ", args)} ==={Environment.NewLine}" +
                                       $"MSI (s): Product: {Path.GetFileName(msi)} -- Installation completed with status: {exitCode}.{Environment.NewLine}");
            }

            return exitCode;
        }
    }
}
