/*
 * Collects a snapshot of this machine for the statistics, all of it inside the SysInfo
 * constructor. It reads the OS version and bitness, free space on the drive that holds the temp
 * folder, physical memory, the CPU name and load, and the installed .NET Framework versions,
 * including whether 4.5.1 or later is present. It also takes a virtualization flag from Utility.
 * Each value is read once and nothing here reads it again. GPU, VirtualizationData, Bandwidth and
 * OpenGLInfo are not set here. Building an instance blocks for about a second because of the CPU
 * sample.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;

namespace Common.Utils
{
    /// <summary>
    /// OpenGL details of the graphics driver.
    /// </summary>
    public class OpenGLInfo
    {
        public string Version { get; set; }
        public string Vendor { get; set; }
        public string Renderer { get; set; }
        public string Extensions { get; set; }
    }

    /// <summary>
    /// This machine's details for the statistics; a value the platform can't give stays null.
    /// </summary>
    public class SysInfo
    {
        /// <summary>
        /// Root registry key with one subkey per installed .NET Framework version. It serves the
        /// version list and is the base of the v4\Full key.
        /// </summary>
        private const string NdpKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP";

        /// <summary>
        /// The Release value of .NET Framework 4.5.1.
        /// </summary>
        private const int DotNet451Release = 378675;

        public string CPU { get; set; }
        public string CPUUsage { get; set; }
        public string OS { get; set; }
        public string OSArchitecture { get; set; }
        public string RAM { get; set; }
        public string RAMFree { get; set; }
        public string HDDFreeSpace { get; set; }
        public string DotNetVersions { get; set; }
        public string GPU { get; set; }
        public string VirtualizationData { get; set; }
        public bool? IsVirtualizationEnabled { get; set; }
        public string Bandwidth { get; set; }
        public OpenGLInfo OpenGLInfo { get; set; }
        public bool HasDotNetFramework451 { get; set; }

        /// <summary>
        /// Everything is measured here, on the calling thread, and the call takes at least the
        /// one-second CPU sampling wait.
        /// </summary>
        public SysInfo(string installPath)
        {
            OS = Environment.OSVersion.VersionString;
            OSArchitecture = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
            // Free bytes on the root of the temp path's drive, for example C:\ when temp lives on
            // C:, as a decimal string.
            HDDFreeSpace = new DriveInfo(Path.GetPathRoot(Path.GetTempPath())).AvailableFreeSpace.ToString();
            IsVirtualizationEnabled = Utility.IsVirtualizationEnabled(installPath);

            var computer = new ComputerInfo();
            // Total and free physical memory in bytes, written as plain decimal strings.
            RAM = computer.TotalPhysicalMemory.ToString();
            RAMFree = computer.AvailablePhysicalMemory.ToString();

            // The first sample of a rate counter is always 0, so the usage is the second, a second later.
            using (var processorTime = new PerformanceCounter("Processor", "% Processor Time", "_Total"))
            {
                processorTime.NextValue();
                Thread.Sleep(1000);
                // The "0" format rounds to a whole percent, so 37.6 becomes "38".
                CPUUsage = processorTime.NextValue().ToString("0");
            }

            using (var processor = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
            {
                // OpenSubKey gives null when the key is missing, and then CPU stays null.
                CPU = processor?.GetValue("ProcessorNameString") as string;
            }

            using (var ndp = Registry.LocalMachine.OpenSubKey(NdpKey))
            {
                // Keeps only subkeys whose names start with "v", the version entries, and joins
                // them as, for example, "v2.0.50727, v4". With no key or no match, the value is
                // null rather than empty.
                var versions = ndp?.GetSubKeyNames().Where(k => k.StartsWith("v")).ToArray();
                DotNetVersions = versions?.Length > 0 ? string.Join(", ", versions) : null;
            }

            using (var full = Registry.LocalMachine.OpenSubKey(NdpKey + @"\v4\Full"))
            {
                // The pattern only matches when Release exists and is stored as an int. A missing
                // key or value, or another value type, leaves the flag false.
                HasDotNetFramework451 = full?.GetValue("Release") is int release && release >= DotNet451Release;
            }
        }
    }
}
