/*
 * Measures how fast this machine can write and gzip a block of random bytes, as a relative
 * performance figure. RunBenchmarkAndGetMilliseconds repeats a timed cycle: it creates a buffer,
 * writes it to testFilePath and compresses it to a file beside it with Compress, which streams
 * through StreamExtensions.CopyTo. It then reduces the timings to one number.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Common.Utils;
using log4net;

namespace Downloader.PerformanceBenchmark
{
    public static class BenchmarkProcessor
    {
        private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        public static long RunBenchmarkAndGetMilliseconds(int bytesLength, string testFilePath, int testsCount)
        {
            // A result of 0 means no measurement; BenchmarkValues.GetClosestEstimaton handles 0 by
            // returning its last row unscaled.
            if (bytesLength <= 0 || string.IsNullOrEmpty(testFilePath) || testsCount <= 0)
            {
                return 0;
            }

            // The .gz file sits beside the test file, e.g. "dir\bench.tmp" gives "dir\bench.gz".
            var compressedFileName = Path.GetFileNameWithoutExtension(testFilePath) + ".gz";
            var compressedFile = Path.Combine(Path.GetDirectoryName(testFilePath), compressedFileName);

            var stopWatch = new Stopwatch();
            long[] compressedMilliseconds = new long[testsCount];
            int successfulTestRunsCount = 0;
            try
            {
                while (successfulTestRunsCount < testsCount)
                {
                    stopWatch.Reset();
                    stopWatch.Start();
                    // The buffer is rebuilt inside the timed span, so each timing covers
                    // generating, writing and compressing the data.
                    var buffer = CreateBuffer(bytesLength);
                    Utility.ForceWriteBytesToFile(testFilePath, buffer);

                    Compress(testFilePath, compressedFile);

                    stopWatch.Stop();
                    var fi = new FileInfo(compressedFile);
                    // Random bytes do not compress, so gzip output is normally at least as long as
                    // the input; a smaller file counts as a failed run, and the loop keeps going
                    // until testsCount runs have passed.
                    if (fi.Length >= buffer.Length)
                    {
                        compressedMilliseconds[successfulTestRunsCount] = stopWatch.ElapsedMilliseconds;
                        log.Debug($"ETA: Benchmark test {successfulTestRunsCount + 1} has {compressedMilliseconds[successfulTestRunsCount]} seconds");
                        successfulTestRunsCount++;
                    }
                    else
                    {
                        log.Debug($"ETA: Benchmark test failed.");
                    }
                }
                File.Delete(compressedFile);
                File.Delete(testFilePath);
            }

            catch (Exception ex)
            {
                log.Error("Can't provide compression benchmark", ex);
            }
            if(successfulTestRunsCount == 0)
                return 0;

            // An exception can end the loop early; only the slots of finished runs count.
            Array.Resize(ref compressedMilliseconds, successfulTestRunsCount);

            long result = 0;
            // If any two runs differ by more than a second, the fastest run is taken; otherwise
            // the mean is used. For example, 1200, 1300 and 2500 give 1200, while 1200, 1300 and
            // 1500 give 4000 / 3 = 1333 after truncation.
            if (compressedMilliseconds.Any(x => compressedMilliseconds.Any(y => Math.Abs(x - y) > 1000)))
            {
                result = compressedMilliseconds.Min();
            }
            else
            {
                result = (long)((float)compressedMilliseconds.Sum() / successfulTestRunsCount);
            }
            return result;
        }

        private static byte[] CreateBuffer(int bytesLength)
        {
            var rnd = new Random();
            var buffer = new byte[bytesLength];
            rnd.NextBytes(buffer);
            return buffer;
        }

        private static void Compress(string tempFile, string compressedFile)
        {
            // Using blocks dispose in reverse order, so the GZipStream writes its footer into the
            // file stream before that file is closed and its length is read.
            using (FileStream originalFileStream = new FileStream(tempFile, FileMode.OpenOrCreate))
            using (FileStream compressedFileStream = File.Create(compressedFile))
            using (GZipStream compressionStream = new GZipStream(compressedFileStream, CompressionMode.Compress))
            {
                // Called as a static method because Stream's own CopyTo instance method would
                // otherwise win over this extension.
                StreamExtensions.CopyTo(originalFileStream, compressionStream);
            }
        }
    }
}
