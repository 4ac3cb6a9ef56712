using System;

namespace Common.Objects
{
    [Serializable]
    public class WebBrowserOption
    {
        public string Url { get; set; }
        /// <summary>
        /// Position and size of the browser window, in pixels.
        /// </summary>
        public int LocationX { get; set; }
        public int LocationY { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }
}
