/*
 * Holds emulator install state and system information as a plain settable bag with no logic.
 */
using Common.Utils;
using log4net;

namespace Downloader.Objects
{
    public class EnvironmentData
    {
        public bool IsEmulatorInstalled { get; set; }

        public bool EmulatorNeedsUpdate { get; set; }

        public SysInfo SysInfo { get; set; }
    }
}
