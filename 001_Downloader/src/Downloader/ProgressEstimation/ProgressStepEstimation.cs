/*
 * One step in the time estimate: its progress status, its expected seconds and whether it has been
 * passed.
 */
using Downloader.CommonProgressing;

namespace Downloader.ProgressEstimation
{
    public class ProgressStepEstimation
    {
        public ProgressStatus ProgressStep { get; set; }
        /// <summary>
        /// Seconds
        /// </summary>
        public int StepETAAverageSeconds { get; set; }
        public bool IsPassed { get; set; }
    }
}
