/*
 * Request contract carrying Hwid and InstallId strings.
 */
namespace ServiceStatistics.ServiceModel
{
    public interface ILogRequest
    {
        string Hwid { get; set; }

        string InstallId { get; set; }
    }
}
