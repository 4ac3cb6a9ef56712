/*
 * Copies one stream into another through a buffer as large as the whole input, so a file is
 * normally moved in one read and one write.
 */
using System.IO;

namespace Downloader.PerformanceBenchmark
{
    public static class StreamExtensions
    {
        /// <summary>
        /// Do not use that extension in other places. It will be breaking because of 'in the same time read amd write via one buffer'
        /// </summary>
        public static void CopyTo(this Stream input, Stream output)
        {
            // Length needs a seekable input; an empty input gives a zero-length buffer, Read
            // returns 0 and nothing is written.
            byte[] buffer = new byte[input.Length];

            int bytesRead;
            while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, bytesRead);
            }
        }
    }
}
