namespace ServiceStatistics.ServiceModel.Interfaces
{
    public interface ILimitedRequest
    {
        /// <summary>
        /// Offset is nullable so an absent offset differs from zero.
        /// </summary>
        int Limit { get; set; }

        int? Offset { get; set; }
    }
}
