namespace Common.StatisticsMessaging
{
    /// <summary>
    /// A user activity; it carries only the shared fields.
    /// </summary>
    public class ActivityMessage : StatisticsMessage
    {
    }
}
