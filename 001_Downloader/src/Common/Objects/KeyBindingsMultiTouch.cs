/*
 * Serializable multi-touch binding held entirely as strings: description, hold type, key and touch
 * type.
 */
using System;

namespace Common.Objects
{
    [Serializable]
    public class KeyBindingsMultiTouch
    {
        public string Description { get; set; }
        public string HoldType { get; set; }
        public string Key { get; set; }
        public string MultiTouchType { get; set; }
    }
}
