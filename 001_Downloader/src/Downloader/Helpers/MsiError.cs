namespace Downloader.Helpers
{
    /// <summary>
    /// Windows Installer return codes of MsiGetProductInfo.
    /// </summary>
    public enum MsiError : uint
    {
        Success = 0,
        InvalidParameter = 87,
        MoreData = 234,
        UnknownProduct = 1605,
        UnknownProperty = 1608,
        BadConfiguration = 1610
    }
}
