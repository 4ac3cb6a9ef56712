/*
 * Serializable pair of a URL and a WindowMode describing a window to open.
 */
using System;

namespace Common.Objects
{
    [Serializable]
    public class OpenWindowOnClose
    {
        public string Url { get; set; }
        public WindowMode Mode { get; set; }
    }
}
