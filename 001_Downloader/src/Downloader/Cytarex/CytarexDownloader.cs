/*
 * Downloads files over HTTP, each on its own thread started by DownloadAsync, and raises all of
 * its events on that thread. Download retries the whole file on web or I/O errors and keeps one
 * DownloadResult and one stopwatch across the tries. Copy streams the body and raises progress and
 * bandwidth events as it goes. Once the tries end, DownloadCompleted carries the outcome. Any
 * other exception ends the thread and raises only ExceptionThrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using log4net;

namespace Downloader.Cytarex
{
    /// <summary>
    /// Downloads each file over HTTP on its own thread, trying a failed file again up to
    /// MaxTriesCount times, and reports progress, bandwidth and the result.
    /// </summary>
    public class CytarexDownloader
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly bool isBackground;

        /// <summary>
        /// Values of zero or below still give one try.
        /// </summary>
        public int MaxTriesCount { get; set; } = 1;

        public event EventHandler<DownloadExceptionEventArgs> ExceptionThrown;
        public event EventHandler<FileInfoReceivedEventArgs> FileInfoReceived;
        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;
        public event EventHandler<BandwidthEventArgs> BandwidthMeasured;
        public event EventHandler<DownloadCompletedEventArgs> DownloadCompleted;

        /// <summary>
        /// With isBackground the download threads don't keep the process alive.
        /// </summary>
        public CytarexDownloader(bool isBackground)
        {
            this.isBackground = isBackground;
        }

        /// <summary>
        /// Starts the download of url into file and returns at once; bufferKilobytes is the size of
        /// each read.
        /// </summary>
        public void DownloadAsync(string url, string file, int bufferKilobytes)
        {
            // The size is given in kilobytes, so 64 becomes 65,536-byte reads.
            new Thread(() => Download(url, file, bufferKilobytes * 1024)) { IsBackground = isBackground }.Start();
        }

        private void Download(string url, string file, int bufferSize)
        {
            try
            {
                // The result lives across tries and collects the try count and the last exception.
                var result = new DownloadResult { FileUrl = url, FilePath = file };
                // The stopwatch is shared by all tries, so ElapsedMs and the bandwidth timing
                // include time spent on failed tries.
                var stopwatch = Stopwatch.StartNew();
                bool infoSent = false;
                // For example, with MaxTriesCount 3 and two failures followed by a success, the
                // loop ends with TriesCount 3 and Success true.
                while (!result.Success && result.TriesCount < Math.Max(MaxTriesCount, 1))
                {
                    result.TriesCount++;
                    try
                    {
                        using (var response = WebRequest.Create(url).GetResponse())
                        using (var input = response.GetResponseStream())
                        using (var output = File.Create(file))
                        {
                            long length = response.ContentLength;
                            // FileInfoReceived fires only for the first response, even when later
                            // tries get new responses.
                            if (!infoSent)
                            {
                                infoSent = true;
                                FileInfoReceived?.Invoke(this, new FileInfoReceivedEventArgs { DownloadFileInfo = new DownloadFileInfo { FileUrl = url, FilePath = file, FileLength = length } });
                            }

                            Copy(url, input, output, length, new byte[bufferSize], stopwatch);
                        }

                        result.Success = true;
                        // Clears the exception of any earlier failed try, so a success carries no
                        // stale error.
                        result.Exception = null;
                    }
                    catch (Exception ex) when (ex is WebException || ex is IOException)
                    {
                        log.Warn($"Try {result.TriesCount} of {MaxTriesCount} to download '{url}' failed: {ex.Message}");
                        // After the last failed try, the result keeps Success false and this last
                        // exception, and DownloadCompleted is still raised.
                        result.Exception = ex;
                    }
                }

                DownloadCompleted?.Invoke(this, new DownloadCompletedEventArgs { Result = result });
            }
            catch (Exception ex)
            {
                ExceptionThrown?.Invoke(this, new DownloadExceptionEventArgs { Exception = ex });
            }
        }

        /// <summary>
        /// Copies the response, reporting progress after each read and the mean speed of the last
        /// minute at most once a second.
        /// </summary>
        private void Copy(string url, Stream input, Stream output, long length, byte[] buffer, Stopwatch stopwatch)
        {
            // The queue holds pairs of (elapsed ms, bytes read) covering the last minute. It is
            // never empty at Peek, because the current read was just added.
            var samples = new Queue<KeyValuePair<long, long>>();
            long progress = 0, lastMeasureMs = 0;
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
                progress += read;
                long now = stopwatch.ElapsedMilliseconds;
                samples.Enqueue(new KeyValuePair<long, long>(now, read));
                while (samples.Peek().Key < now - 60000)
                {
                    samples.Dequeue();
                }

                // When the server sends no length, ContentLength is -1. The current progress is
                // then reported as the length, so the share reads as complete.
                ProgressChanged?.Invoke(this, new ProgressChangedEventArgs { FileUrl = url, FileLength = length < 0 ? progress : length, Progress = progress, ElapsedMs = now });

                // lastMeasureMs starts at 0, so the first figure comes once the stopwatch passes
                // one second. On a retry it can come at the first read.
                if (now - lastMeasureMs >= 1000)
                {
                    lastMeasureMs = now;
                    // The span is at least one second. For example, 50,000 bytes read within 300
                    // ms is reported as 50,000 bytes/s, not 166,666. Over 20,000 ms with 4,000,000
                    // bytes, the figure is 200,000 bytes/s.
                    long spanMs = Math.Max(now - samples.Peek().Key, 1000);
                    BandwidthMeasured?.Invoke(this, new BandwidthEventArgs { Bandwidth = new Bandwidth { FileUrl = url, Mean1Minute = samples.Sum(s => s.Value) * 1000 / spanMs } });
                }
            }
        }
    }
}
