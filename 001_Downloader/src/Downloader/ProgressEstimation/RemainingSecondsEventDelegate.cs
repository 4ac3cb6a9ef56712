/*
 * Callback receiving the total remaining time in whole seconds.
 */
namespace Downloader.ProgressEstimation
{
    public delegate void RemainingSecondsEventDelegate(int totalRemainingSeconds);
}
