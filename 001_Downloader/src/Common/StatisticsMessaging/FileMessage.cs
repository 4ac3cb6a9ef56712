namespace Common.StatisticsMessaging
{
    /// <summary>
    /// A log file to upload.
    /// </summary>
    public class FileMessage : StatisticsMessage
    {
        public string FilePath { get; set; }
        public UploadFileType FileType { get; set; }
    }
}
