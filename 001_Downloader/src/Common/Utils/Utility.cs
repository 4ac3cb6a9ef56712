using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using log4net;

namespace Common.Utils
{
    public static class Utility
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// MAC and IPv4 address of the first working network interface other than loopback; both
        /// stay empty when there is none.
        /// </summary>
        public static void GetMacAndIpAddress(out string mac, out string ip)
        {
            mac = string.Empty;
            ip = string.Empty;
            try
            {
                foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (adapter.OperationalStatus != OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    {
                        continue;
                    }

                    var address = adapter.GetIPProperties().UnicastAddresses
                        .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                    if (address != null)
                    {
                        mac = adapter.GetPhysicalAddress().ToString();
                        ip = address.Address.ToString();
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Can't read the network interfaces.", ex);
            }
        }

        /// <summary>
        /// Whether the processor offers hardware virtualization (vmx or svm), read from the kernel's
        /// processor list; null where that can't be told. The install path is not needed for it.
        /// </summary>
        public static bool? IsVirtualizationEnabled(string installPath)
        {
            try
            {
                const string cpuInfo = "/proc/cpuinfo";
                if (!File.Exists(cpuInfo))
                {
                    return null;
                }

                var flags = File.ReadAllLines(cpuInfo).FirstOrDefault(l => l.StartsWith("flags"));
                return flags == null ? (bool?)null : flags.Split(' ').Any(f => f == "vmx" || f == "svm");
            }
            catch (Exception ex)
            {
                log.Warn("Can't tell whether virtualization is enabled.", ex);
                return null;
            }
        }

        /// <summary>
        /// Writes the bytes even over an existing read-only file.
        /// </summary>
        public static void ForceWriteBytesToFile(string path, byte[] bytes)
        {
            if (File.Exists(path))
            {
                File.SetAttributes(path, FileAttributes.Normal);
            }

            File.WriteAllBytes(path, bytes);
        }
    }
}
