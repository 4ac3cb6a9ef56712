/*
 * Estimates the remaining time over an ordered list of steps and announces it once a second. A
 * caller supplies the step list with TrySetETASource, starts the count with StartETACalculation,
 * moves through steps with SetCurrentStep and may revise times with the Update methods. The total
 * is the current step's countdown plus the average seconds of every other step not yet passed. On
 * each tick the timer raises RemainingSecondsChanged with that total. All of this is static state
 * shared by every caller.
 */
using Downloader.CommonProgressing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using log4net;

namespace Downloader.ProgressEstimation
{
    public static class ProgressEstimationManager
    {
        private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// A Windows Forms timer raises Tick through the message loop of the thread that owns it,
        /// so the handler runs on the UI thread.
        /// </summary>
        private static readonly System.Windows.Forms.Timer progressTimer = new System.Windows.Forms.Timer { Interval = 1000 };

        /// <summary>
        /// Seconds left in the current step; it is reset to the step's average whenever the step
        /// changes and goes down by one per tick, never below zero.
        /// </summary>
        private static volatile int currentStepRemainingSeconds = 0;

        private static List<ProgressStepEstimation> etaSteps = null;

        /// <summary>
        /// The step being counted down; it is left out of the sum of remaining steps so its time is
        /// not counted twice.
        /// </summary>
        private static ProgressStepEstimation currentStep;

        /// <summary>
        /// Created unsignalled.
        /// </summary>
        public static ManualResetEvent EstimateProvided { get; set; } = new ManualResetEvent(false);

        /// <summary>
        /// True only while the timer runs, which is from StartETACalculation until
        /// StopETACalculation.
        /// </summary>
        public static bool ProgressEstimationActivated => progressTimer?.Enabled ?? false;
        public static event RemainingSecondsEventDelegate RemainingSecondsChanged;

        static ProgressEstimationManager()
        {
            // Hooked once in the static constructor, so each tick calls UpdateProgressETAValue
            // once.
            progressTimer.Tick += UpdateProgressETAValue;
        }

        public static bool TrySetETASource(List<ProgressStepEstimation> source)
        {
            // Compared by reference: passing the same list again changes nothing and returns
            // false. A different list resets the current step and countdown but keeps whatever
            // IsPassed flags its steps already hold.
            if (etaSteps == source)
            {
                return false;
            }
            currentStepRemainingSeconds = 0;
            currentStep = null;
            etaSteps = source;

            log.Debug("ETA: Switched to new resource");
            foreach (ProgressStepEstimation pS in etaSteps)
            {
                log.Debug($"{pS.ProgressStep} = {pS.StepETAAverageSeconds}");
            }
            return true;
        }

        public static void StartETACalculation()
        {
            if (etaSteps == null)
            {
                throw new ApplicationException("Steps were not set.");
            }
            // Picks the first step not yet passed; First throws InvalidOperationException if every
            // step is passed.
            currentStep = etaSteps.First(s => !s.IsPassed);
            currentStepRemainingSeconds = currentStep.StepETAAverageSeconds;
            if (!progressTimer.Enabled)
            {
                // If the timer is already running, a second call only restarts the current step's
                // countdown.
                progressTimer.Enabled = true;
            }
        }

        public static void StopETACalculation()
        {
            if (currentStep != null)
            {
                // Marks the current step as done so it drops out of later totals; currentStep
                // itself is kept.
                currentStep.IsPassed = true;
            }
            progressTimer.Enabled = false;
        }

        public static void SetCurrentStep(ProgressStatus progressStep)
        {
            if (etaSteps == null)
            {
                throw new ApplicationException("ETA: Estimation steps are not specified");
            }

            ProgressStepEstimation newStep = null;
            // Walks the list in order and marks every unpassed step before the requested one as
            // passed. Example: with A current and B and C pending, asking for C marks A and B
            // passed and makes C current with its full average.
            foreach (ProgressStepEstimation eta in etaSteps)
            {
                if (eta.IsPassed)
                {
                    continue;
                }
                if (eta.ProgressStep == progressStep)
                {
                    newStep = eta;
                    break;
                }
                eta.IsPassed = true;
            }
            if (currentStep != null)
            {
                currentStep.IsPassed = true;
            }
            // If the step is not found, the loop has already marked every unpassed step as passed,
            // and the old current step too; the throw leaves currentStep pointing at that old
            // step.
            currentStep = newStep ?? throw new ApplicationException($"Can not find {progressStep} in remaining steps.");
            currentStepRemainingSeconds = currentStep.StepETAAverageSeconds;
        }

        public static int GetTotalRemainingSeconds()
        {
            // Example: 30 seconds left in the current step plus pending steps of 60 and 20 gives
            // 110.
            return currentStepRemainingSeconds + GetEtaSecondsOfRemainingSteps();
        }

        public static void AddETAStep(List<ProgressStepEstimation> steps, ProgressStatus step, int seconds)
        {
            // Only appends to the given list; the estimate changes only if that list is or becomes
            // the source.
            steps.Add(new ProgressStepEstimation()
            {
                ProgressStep = step,
                StepETAAverageSeconds = seconds
            });
        }

        public static bool UpdateRemainingSecondsOfStep(ProgressStatus progressStep, int newRemainingSeconds)
        {
            if (etaSteps == null)
            {
                throw new ApplicationException("ETA: Estimation steps are not specified");
            }

            log.Debug($"ETA: update {progressStep} step remaining seconds with value {newRemainingSeconds}");

            // Takes the first step with that status, passed or not; changing a passed step's
            // average does not change the total.
            ProgressStepEstimation step = etaSteps.FirstOrDefault(p => p.ProgressStep == progressStep);

            if (step == null)
            {
                return false;
            }
            step.StepETAAverageSeconds = newRemainingSeconds;

            // For the current step, the running countdown also restarts at the new value.
            if (currentStep?.ProgressStep == progressStep)
            {
                UpdateRemainingSecondsOfCurrentStep(newRemainingSeconds);
            }
            return true;
        }

        public static void UpdateRemainingSecondsOfCurrentStep(int remainingSeconds)
        {
            log.Debug($"ETA: sec current step remaining seconds as {remainingSeconds}");
            // Ignored when no step is current.
            if (currentStep != null)
            {
                currentStepRemainingSeconds = remainingSeconds;
            }
        }


        private static IEnumerable<ProgressStepEstimation> GetOtherNotPassedSteps()
        {
            if (etaSteps == null)
            {
                throw new ApplicationException("ETA: Estimation steps are not specified");
            }
            // A step that is passed or current is excluded.
            return etaSteps.Where(p => p.IsPassed == false && p != currentStep);
        }

        private static int GetEtaSecondsOfRemainingSteps()
        {
            return GetOtherNotPassedSteps().Sum(s => s.StepETAAverageSeconds);
        }

        private static void UpdateProgressETAValue(object myObject, EventArgs eventArgs)
        {
            // Stops at zero: an overrunning step holds at 0, and the total rests on the remaining
            // steps until the step changes or is updated.
            if (currentStepRemainingSeconds > 0)
            {
                currentStepRemainingSeconds--;
            }

            int remainingSeconds = GetTotalRemainingSeconds();
            // Logs only on multiples of ten, e.g. 90 and 80 but not 89.
            if (remainingSeconds > 0 && remainingSeconds % 10 == 0)
            {
                log.Debug($"ETA: Total remaining seconds {remainingSeconds}");
            }

            // Raised on every tick, even when the total has not changed.
            RemainingSecondsChanged?.Invoke(remainingSeconds);
        }
    }
}
