/*
 * Plain holder for an app id, game title, source and Google Analytics id.
 */
namespace Common.Objects
{
    public class CommonAppData
    {
        public string AppId { get; set; }
        public string GameTitle { get; set; }
        public string Source { get; set; }
        public string GoogleAnalyticsId { get; set; }
    }
}
