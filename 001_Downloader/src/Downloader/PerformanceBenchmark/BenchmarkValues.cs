/*
 * Turns a benchmark time into install time estimates. It picks the reference row whose benchmark
 * time is closest and scales that row's three durations by the ratio of the measured time to the
 * reference time. A larger benchmark time, meaning a slower machine, gives proportionally larger
 * estimates.
 */
using System.Linq;
using Downloader.ProgressEstimation;

namespace Downloader.PerformanceBenchmark
{
    public static class BenchmarkValues
    {
        /// <summary>
        /// This value do not reflect real write speed - it's simple benchmark value, which show relative performance of device.
        /// </summary>
        public static InstallEstimationValue GetClosestEstimaton(long benchmarkMilliseconds)
        {
            // Keys are reference benchmark times in milliseconds; each row holds the install,
            // Android launch and icon creation durations used for that key. The table is rebuilt
            // on every call.
            var benchmarkValues = new System.Collections.Generic.Dictionary<long, InstallEstimationValue>
            {
                {
                    1487,
                    new InstallEstimationValue()
                    {
                        MsiInstallationMilliseconds = 15116,
                        LaunchAndroidMilliseconds = 59505,
                        CreateIconsMilliseconds = 2185
                    }
                },
                {
                    1949,
                    new InstallEstimationValue()
                    {
                        MsiInstallationMilliseconds = 20226,
                        LaunchAndroidMilliseconds = 90022,
                        CreateIconsMilliseconds = 2363
                    }
                },
                {
                    2682,
                    new InstallEstimationValue()
                    {
                        MsiInstallationMilliseconds = 96041,
                        LaunchAndroidMilliseconds = 117930,
                        CreateIconsMilliseconds = 3271
                    }
                },
                {
                    3290,
                    new InstallEstimationValue()
                    {
                        MsiInstallationMilliseconds = 35400,
                        LaunchAndroidMilliseconds = 217636,
                        CreateIconsMilliseconds = 3703
                    }
                },
                {
                    5208,
                    new InstallEstimationValue()
                    {
                        MsiInstallationMilliseconds = 78035,
                        LaunchAndroidMilliseconds = 194615,
                        CreateIconsMilliseconds = 6349
                    }
                }
            };

            // BenchmarkProcessor returns 0 when it could not measure; that case yields the row
            // keyed 5208 without scaling.
            if (benchmarkMilliseconds == 0)
            {
                return benchmarkValues.Last().Value;
            }

            InstallEstimationValue result = null;
            long? difference = null;
            foreach (var kvp in benchmarkValues)
            {
                long newValue = System.Math.Abs(kvp.Key - benchmarkMilliseconds);
                // Only a strictly smaller distance replaces the pick, so on a tie the earlier,
                // smaller key wins; e.g. 1718 is 231 from both 1487 and 1949 and keeps 1487.
                if (difference.HasValue && (newValue >= difference.Value))
                {
                    continue;
                }
                difference = newValue;
                // Example: 2000 is closest to 1949, giving a factor near 1.026, so the install
                // estimate becomes about 20755 from 20226 and the launch estimate about 92377 from
                // 90022.
                float multiplyer = (float)benchmarkMilliseconds / kvp.Key;
                // A new object is built so the table rows are never changed; the int casts
                // truncate toward zero.
                result = new InstallEstimationValue()
                {
                    MsiInstallationMilliseconds = (int)(kvp.Value.MsiInstallationMilliseconds * multiplyer),
                    LaunchAndroidMilliseconds = (int)(kvp.Value.LaunchAndroidMilliseconds * multiplyer),
                    CreateIconsMilliseconds = (int)(kvp.Value.CreateIconsMilliseconds * multiplyer)
                };
            }
            // Never null for a nonzero input, since the first row always sets result.
            return result;
        }
    }
}
