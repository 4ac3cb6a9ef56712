namespace CommonProgressing
{
    /// <summary>
    /// Values passed as the int source in ICommonProgress.SetProgressValue.
    /// </summary>
    public enum CommonProgressSource
    {
        Msi = 0,
        Communicator = 1
    }
}
