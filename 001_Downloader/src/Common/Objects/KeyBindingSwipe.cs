/*
 * Serializable binding of a key and its description to two points, X1/Y1 and X2/Y2, used for a
 * swipe.
 */
using System;

namespace Common.Objects
{
    [Serializable]
    public class KeyBindingSwipe
    {
        public string Key { get; set; }
        public string Description { get; set; }

        public int X1 { get; set; }

        public int X2 { get; set; }

        public int Y1 { get; set; }

        public int Y2 { get; set; }
    }
}
