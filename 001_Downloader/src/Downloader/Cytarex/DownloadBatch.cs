/*
 * Groups downloads under a numeric batch id, each stored in a string-keyed dictionary.
 */
using System.Collections.Generic;

namespace Downloader.Cytarex
{
    public class DownloadBatch
    {
        public int BatchId { get; set; }

        public Dictionary<string, DownloadFileInfo> Downloads { get; set; }
    }
}
