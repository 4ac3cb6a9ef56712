using System;

namespace Common.StatisticsMessaging
{
    /// <summary>
    /// Date has no setter, so implementations supply it themselves.
    /// </summary>
    public interface IStatisticsMessage
    {
        string Hwid { get; set; }
        string InstallId { get; set; }
        string MacAddress { get; set; }

        string IpAddressLocal { get; set; }

        DateTime Date { get; }

        string SourceUrl { get; set; }

        /// <summary>
        /// Nullable, so an unknown value stays distinct from false.
        /// </summary>
        bool? Virtualization { get; set; }

        string Platform { get; set; }

        string Version { get; set; }

        string EmulatorType { get; set; }

        string GoogleAnalyticsId { get; set; }
    }
}
