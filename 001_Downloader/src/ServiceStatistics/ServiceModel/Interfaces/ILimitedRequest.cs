/*
 * Paging contract with an int Limit and a nullable Offset.
 */
namespace ServiceStatistics.ServiceModel.Interfaces
{
    public interface ILimitedRequest
    {
        int Limit { get; set; }

        int? Offset { get; set; }
    }
}
