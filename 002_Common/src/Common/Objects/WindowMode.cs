namespace Common.Objects
{
    /// <summary>
    /// Explicit values keep stored or transmitted numbers stable.
    /// </summary>
    public enum WindowMode
    {
        Window = 0,
        Fullscreen = 1
    }
}
