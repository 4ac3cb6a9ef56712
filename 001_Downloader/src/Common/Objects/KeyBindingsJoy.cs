/*
 * Serializable joystick binding made of four direction keys, each with its own description, plus
 * an X/Y position and a Radius. Nothing here checks or limits these values.
 */
using System;

namespace Common.Objects
{
    [Serializable]
    public class KeyBindingsJoy
    {
        public string KeyUp { get; set; }
        public string KeyUpDescription { get; set; }

        public string KeyDown { get; set; }
        public string KeyDownDescription { get; set; }

        public string KeyLeft { get; set; }
        public string KeyLeftDescription { get; set; }

        public string KeyRight { get; set; }
        public string KeyRightDescription { get; set; }

        public int X { get; set; }

        public int Y { get; set; }

        public int Radius { get; set; }
    }
}
