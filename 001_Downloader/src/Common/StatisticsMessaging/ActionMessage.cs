namespace Common.StatisticsMessaging
{
    /// <summary>
    /// One status reached by the installer.
    /// </summary>
    public class ActionMessage : StatisticsMessage
    {
        public Status Status { get; set; }
        public string ApkPackageName { get; set; }
    }
}
