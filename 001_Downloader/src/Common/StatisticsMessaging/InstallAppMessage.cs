namespace Common.StatisticsMessaging
{
    /// <summary>
    /// The game being installed.
    /// </summary>
    public class InstallAppMessage : StatisticsMessage
    {
        public string GameTitle { get; set; }
        public string ExtensionId { get; set; }
        public string ApkPackageName { get; set; }
    }
}
