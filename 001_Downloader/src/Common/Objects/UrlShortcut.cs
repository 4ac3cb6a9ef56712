using System;

namespace Common.Objects
{
    [Serializable]
    public class UrlShortcut
    {
        public string Caption { get; set; }
        public string Url { get; set; }
        /// <summary>
        /// IconUrl is an image shown next to Caption.
        /// </summary>
        public string IconUrl { get; set; }
    }
}
