/*
 * Checks three independent sets of rules: UninstallDataManager's XML record across separate
 * instances, the benchmark-scaled estimates and the step-based time left kept by
 * ProgressEstimationManager, and the HTML5 check that decides on the intro video.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Downloader;
using Downloader.CommonProgressing;
using Downloader.PerformanceBenchmark;
using Downloader.ProgressEstimation;
using Xunit;
using static Tests.TestEnvironment;

namespace Tests
{
    /// <summary>
    /// The uninstall record, the time-left estimate and the intro video's rule.
    /// </summary>
    public class RulesTests
    {
        [Fact]
        public void UninstallDataKeepsEarlierEntriesAndNoDuplicates()
        {
            string path = Path.Combine(NewFolder(), "UninstallData.xml");
            // The repeated exe name and the shortcut that differs only in letter case are both
            // expected to collapse into single entries.
            var first = new UninstallDataManager(path);
            first.AddExeNameIfNotExists("Game_a_web.exe");
            first.AddExeNameIfNotExists("Game_a_web.exe");
            first.AddFileIfNotExists(@"C:\Desk\Game.lnk", "a");
            first.AddFileIfNotExists(@"c:\desk\game.lnk", "a");
            Assert.True(first.WriteData());

            // A new manager loads the existing file first, so writing keeps the earlier exe name
            // and appends the new one.
            var second = new UninstallDataManager(path);
            second.AddExeNameIfNotExists("Other_b_web.exe");
            Assert.True(second.WriteData());

            var third = new UninstallDataManager(path);
            Assert.Equal(new[] { "Game_a_web.exe", "Other_b_web.exe" }, third.UninstallData.ExeNames);
            Assert.Single(third.UninstallData.Shortcuts);

            // An unreadable file gives empty data rather than an exception.
            File.WriteAllText(path, "not xml");
            Assert.Empty(new UninstallDataManager(path).UninstallData.ExeNames);
        }

        [Fact]
        public void TheEstimateFollowsTheBenchmarkAndTheSteps()
        {
            // A score of 0 selects the slowest entry unscaled.
            InstallEstimationValue slowest = BenchmarkValues.GetClosestEstimaton(0);
            Assert.Equal(78035, slowest.MsiInstallationMilliseconds);
            // A score of 3898 scales the entry values by 3898/3290, about 1.185, so 35400 becomes
            // roughly 41942.
            InstallEstimationValue scaled = BenchmarkValues.GetClosestEstimaton(3898);
            Assert.Equal((int)(35400 * (3898f / 3290)), scaled.MsiInstallationMilliseconds);
            Assert.Equal((int)(217636 * (3898f / 3290)), scaled.LaunchAndroidMilliseconds);

            string testFile = Path.Combine(NewFolder(), "benchmark.tmp");
            // The benchmark must leave no test file behind.
            Assert.True(BenchmarkProcessor.RunBenchmarkAndGetMilliseconds(1024 * 1024, testFile, 2) >= 0);
            Assert.False(File.Exists(testFile));

            var steps = new List<ProgressStepEstimation>();
            ProgressEstimationManager.AddETAStep(steps, ProgressStatus.Downloading, 10);
            ProgressEstimationManager.AddETAStep(steps, ProgressStatus.Installing, 20);
            ProgressEstimationManager.AddETAStep(steps, ProgressStatus.StartApp, 30);
            Assert.True(ProgressEstimationManager.TrySetETASource(steps));
            // Once a source is set, later calls return false.
            Assert.False(ProgressEstimationManager.TrySetETASource(steps));
            // 10 + 20 + 30 seconds while no step has passed.
            Assert.Equal(60, ProgressEstimationManager.GetTotalRemainingSeconds());

            // Moving to Installing marks Downloading as passed, leaving 20 + 30 = 50.
            ProgressEstimationManager.SetCurrentStep(ProgressStatus.Installing);
            Assert.True(steps[0].IsPassed);
            Assert.Equal(50, ProgressEstimationManager.GetTotalRemainingSeconds());
            // StartApp drops to 5, so 20 + 5 = 25.
            Assert.True(ProgressEstimationManager.UpdateRemainingSecondsOfStep(ProgressStatus.StartApp, 5));
            Assert.Equal(25, ProgressEstimationManager.GetTotalRemainingSeconds());
            // Done is not among the steps, so nothing is updated.
            Assert.False(ProgressEstimationManager.UpdateRemainingSecondsOfStep(ProgressStatus.Done, 5));
            // Returning to a step that has already passed throws.
            Assert.Throws<ApplicationException>(() => ProgressEstimationManager.SetCurrentStep(ProgressStatus.Downloading));
        }

        [Fact]
        public void TheIntroVideoIsNotShownOnWindows10N()
        {
            Assert.False(BrowserFeatureControl.IsHtml5Supported("Microsoft Windows 10 Pro N"));
        }
    }
}
