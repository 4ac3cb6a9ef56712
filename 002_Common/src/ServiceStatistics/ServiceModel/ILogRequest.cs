namespace ServiceStatistics.ServiceModel
{
    /// <summary>
    /// Identifiers that each logged request carries.
    /// </summary>
    public interface ILogRequest
    {
        string Hwid { get; set; }

        string InstallId { get; set; }
    }
}
