/*
 * Serializable binding of a key and its description to a single X/Y point.
 */
using System;

namespace Common.Objects
{
    [Serializable]
    public class KeyBindingTap
    {
        public string Key { get; set; }
        public string Description { get; set; }

        public int X { get; set; }

        public int Y { get; set; }
    }
}
