/*
 * Progress reporting contract, where SetProgressValue takes its source as a plain int, Msi being 0
 * and Communicator 1.
 */
namespace CommonProgressing
{
    public enum CommonProgressSource
    {
        Msi,
        Communicator
    };

    public interface ICommonProgress
    {
        void SetProgressValue(int value, int source);

        void ProgressComplete();

        void Hide();

        void CollectErrorReports();
    }
}
