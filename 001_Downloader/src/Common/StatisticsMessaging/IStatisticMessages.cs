using System;


namespace Common.StatisticsMessaging
{
    public enum UploadFileType
    {
        /// <summary> .Net logs
        /// </summary>
        DotNetLog,

        MsiLog,

        /// <summary> Artifact logs
        /// </summary>
        ArtifactsLog

    }

    /// <summary>
    /// Shared fields carried by every statistics message sent to the reporting service.
    /// </summary>
    public interface IStatisticsMessage
    {
        string Hwid { get; set; }

        string InstallId { get; set; }

        string MacAddress { get; set; }

        string IpAddressLocal { get; set; }

        /// <summary>
        /// Read-only, so each implementation decides when the timestamp is set.
        /// </summary>
        DateTime Date { get; }
        string SourceUrl { get; set; }

        //OS level virtualization, h/w virtualization
        bool? Virtualization { get; set; }

        string Platform { get; set; }

        string Version { get; set; }

        //if the emulator is equipped with Houdini binary translator
        string EmulatorType { get; set; }
        string GoogleAnalyticsId { get; set; }
    }

}
