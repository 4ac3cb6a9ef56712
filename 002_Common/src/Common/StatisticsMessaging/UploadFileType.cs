namespace Common.StatisticsMessaging
{
    /// <summary>
    /// Explicit values keep the numbers used for uploads stable.
    /// </summary>
    public enum UploadFileType
    {
        DotNetLog = 0,
        MsiLog = 1,
        ArtifactsLog = 2
    }
}
