/*
 * Two display modes, windowed or fullscreen, and no other values.
 */
namespace Common.Objects
{
    public enum WindowMode
    {
        Window,
        Fullscreen
    }
}
