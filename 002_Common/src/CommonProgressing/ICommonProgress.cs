namespace CommonProgressing
{
    public interface ICommonProgress
    {
        /// <summary>
        /// The source argument is an int; CommonProgressSource values fit it.
        /// </summary>
        void SetProgressValue(int value, int source);
        void ProgressComplete();
        void Hide();
        void CollectErrorReports();
    }
}
