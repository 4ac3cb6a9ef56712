using System;

namespace Common.StatisticsMessaging
{
    /// <summary>
    /// An error caught by the installer.
    /// </summary>
    public class ExceptionMessage : StatisticsMessage
    {
        public Exception Exception { get; set; }
        public string ApkPackageName { get; set; }
    }
}
