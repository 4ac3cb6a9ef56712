/*
 * Serializable tilt binding with four direction keys and an X/Y position. Unlike the joystick
 * binding, it stores no descriptions.
 */
using System;

namespace Common.Objects
{
    [Serializable]
    public class KeyBindingsTilt
    {
        public string KeyDown { get; set; }

        public string KeyLeft { get; set; }

        public string KeyRight { get; set; }

        public string KeyUp { get; set; }

        public int X { get; set; }

        public int Y { get; set; }
    }
}
