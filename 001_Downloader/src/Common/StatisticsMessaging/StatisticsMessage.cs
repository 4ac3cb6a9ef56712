using System;

namespace Common.StatisticsMessaging
{
    /// <summary>
    /// The fields every statistics message carries.
    /// </summary>
    public abstract class StatisticsMessage : IStatisticsMessage
    {
        public string Hwid { get; set; }
        public string InstallId { get; set; }
        public string MacAddress { get; set; }
        public string IpAddressLocal { get; set; }
        public string SourceUrl { get; set; }
        public bool? Virtualization { get; set; }
        public string Platform { get; set; }
        public string Version { get; set; }
        public string EmulatorType { get; set; }
        public string GoogleAnalyticsId { get; set; }
        /// <summary>
        /// Set once, when the message is created; retries keep the original time.
        /// </summary>
        public DateTime Date { get; } = DateTime.UtcNow;
    }
}
