/*
 * Checks the operation types that track download, extract, driver install and software install
 * steps. Each reported event maps to an ActionState. Progress percentages are animated toward
 * their targets in the background, so tests await them rather than reading them right after
 * Report. OperationHost combines several operations into a weighted TotalProgress and follows
 * whichever operation started last.
 */
namespace Torlafen.Installer.Application.ViewModel.Tests
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Torlafen.WEB;
    using Xunit;
    using static StubsHomeTest;

    public class OperationTests
    {
        /// <summary>
        /// Builds the operation that matches the event's enum type and reports that one event to
        /// it, so a single theory covers all four operation kinds. An event of any other type
        /// throws.
        /// </summary>
        private static Operation Reported(object e) => e switch
        {
            DownloadProgress.EventType d => Report(new DownloadOperation(1), new DownloadProgress(d)),
            ExtractProgressEvents x => Report(new ExtractOperation(1), new ExtractProgress(x)),
            InstallDriverEvent d => Report(new InstallDriverOperation(PrinterModel.LX610, 1), new InstallDriverProgress(d)),
            InstallSoftwareEvent s => Report(new InstallSoftwareOperation(SoftwareTitle.PTCreate, 1), new InstallSoftwareProgress(s)),
            _ => throw new ArgumentException(),
        };

        /// <summary>
        /// Being generic over IProgress&lt;TProgress&gt;, Report hands back the operation with its
        /// concrete type, so callers can read type-specific members without a cast.
        /// </summary>
        private static T Report<T, TProgress>(T operation, TProgress progress) where T : IProgress<TProgress>
        {
            operation.Report(progress);
            return operation;
        }

        /// <summary>
        /// The mapping is uneven. A driver awaiting plug and play already counts as Finished, while
        /// a cancelled driver or software install counts as Failed rather than Cancelled. A
        /// software Succeeded still reads InProgress, while Skipped reads Finished.
        /// </summary>
        [Theory]
        [InlineData(DownloadProgress.EventType.Starting, ActionState.InProgress)]
        [InlineData(DownloadProgress.EventType.Downloading, ActionState.InProgress)]
        [InlineData(DownloadProgress.EventType.Cancelled, ActionState.Cancelled)]
        [InlineData(DownloadProgress.EventType.Failed, ActionState.Failed)]
        [InlineData(DownloadProgress.EventType.Completed, ActionState.Finished)]
        [InlineData(ExtractProgressEvents.Starting, ActionState.InProgress)]
        [InlineData(ExtractProgressEvents.Preparing, ActionState.InProgress)]
        [InlineData(ExtractProgressEvents.Cancelled, ActionState.Cancelled)]
        [InlineData(ExtractProgressEvents.Failed, ActionState.Failed)]
        [InlineData(ExtractProgressEvents.Completed, ActionState.Finished)]
        [InlineData(InstallDriverEvent.InstallingDriver, ActionState.InProgress)]
        [InlineData(InstallDriverEvent.AwaitingPlugAndPlay, ActionState.Finished)]
        [InlineData(InstallDriverEvent.Succeeded, ActionState.Finished)]
        [InlineData(InstallDriverEvent.Failed, ActionState.Failed)]
        [InlineData(InstallDriverEvent.Cancelled, ActionState.Failed)]
        [InlineData(InstallDriverEvent.SetupFileNotFound, ActionState.Failed)]
        [InlineData(InstallSoftwareEvent.Queued, ActionState.InProgress)]
        [InlineData(InstallSoftwareEvent.Succeeded, ActionState.InProgress)]
        [InlineData(InstallSoftwareEvent.Skipped, ActionState.Finished)]
        [InlineData(InstallSoftwareEvent.Failed, ActionState.Failed)]
        [InlineData(InstallSoftwareEvent.Cancelled, ActionState.Failed)]
        public void EachReportedEventSetsItsState(object reportedEvent, ActionState expected)
        {
            Assert.Equal(expected, Reported(reportedEvent).State);
        }

        [Fact]
        public async Task HostWeighsProgressAndFollowsTheLastStartedOperation()
        {
            // The values 1 and 3 act as weights in the host's total, as the final assertion shows.
            var download = new DownloadOperation(1);
            var extract = new ExtractOperation(3);
            var host = new OperationHost(download, extract);
            int totalChanges = 0;
            // Only notifications for TotalProgress are counted.
            host.PropertyChanged += (s, e) => totalChanges += e.PropertyName == nameof(OperationHost.TotalProgress) ? 1 : 0;

            download.Report(new DownloadProgress(DownloadProgress.EventType.Starting));
            Assert.Same(download, host.ActiveOperation);
            // At 50 of 200 bytes the counters update at once, but the percentage of 0.25 arrives
            // through animation, so it is awaited.
            download.Report(new DownloadProgress(DownloadProgress.EventType.Downloading, 50, 200));
            Assert.Equal((50L, 200L), (download.BytesDownloaded, download.TotalBytes));
            await WaitFor(() => download.ProgressPercentage == 0.25);
            download.Report(new DownloadProgress(DownloadProgress.EventType.Downloading, 200, 200));
            // After 200 of 200 and Completed the bar reaches 1.0. The host keeps following
            // download until another operation starts.
            download.Report(new DownloadProgress(DownloadProgress.EventType.Completed));
            await WaitFor(() => download.ProgressPercentage == 1.0);
            Assert.Same(download, host.ActiveOperation);

            // Preparing with a 360-byte package starts the extract, and the host switches to it.
            extract.Report(new ExtractProgress(ExtractProgressEvents.Preparing, packageTotalBytes: 360));
            Assert.Same(extract, host.ActiveOperation);
            // The next report comes while the tick that reaches 0.25 still holds the animation.
            bool reported = false;
            // Bytes are counted per file, and a new report for a file replaces its earlier count.
            // Files a=30 and b=60 give 90/360 = 0.25. When the animation reaches 0.25, the handler
            // reports a=120 from another thread and sleeps to hold the tick. That late report must
            // still land, giving 120 + 60 = 180 bytes and 180/360 = 0.5.
            extract.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(Operation.ProgressPercentage) && extract.ProgressPercentage == 0.25 && !reported)
                {
                    reported = true;
                    Task.Run(() => extract.Report(new ExtractProgress(ExtractProgressEvents.Extracting, "a", 120)));
                    Thread.Sleep(200);
                }
            };
            extract.Report(new ExtractProgress(ExtractProgressEvents.Extracting, "a", 30));
            extract.Report(new ExtractProgress(ExtractProgressEvents.Extracting, "b", 60));
            await WaitFor(() => extract.ProgressPercentage == 0.5);
            Assert.Equal(180, extract.BytesTransferred);

            // The total is (1.0 × 1 + 0.5 × 3) / 4 = 0.625.
            Assert.Equal((1.0 + 3 * 0.5) / 4, host.TotalProgress, 6);
            // At least four notifications are required, without pinning the exact number the
            // animation produces.
            Assert.True(totalChanges >= 4);
        }

        [Fact]
        public void FailureDetailsAreSetBeforeTheFailedState()
        {
            var download = new DownloadOperation(1);
            string messageAtFailure = null;
            // ErrorMessage is captured at the moment State changes, so the assertion sees the
            // message as it stood when Failed was raised.
            download.PropertyChanged += (s, e) => messageAtFailure = e.PropertyName == nameof(Operation.State) ? download.ErrorMessage : messageAtFailure;
            var extract = Report(new ExtractOperation(1), new ExtractProgress(ExtractProgressEvents.Failed, errorMessage: "bad zip"));
            var driver = Report(new InstallDriverOperation(PrinterModel.LX610, 1), new InstallDriverProgress(InstallDriverEvent.Failed, errorMessage: "no inf"));
            var software = Report(new InstallSoftwareOperation(SoftwareTitle.PTCreate, 1), new InstallSoftwareProgress(InstallSoftwareEvent.Failed, errorMessage: "msi"));

            download.Report(new DownloadProgress(DownloadProgress.EventType.Failed, errorMessage: "gone"));

            Assert.Equal("gone", messageAtFailure);
            // The other three operation kinds keep their failure message as well.
            Assert.Equal(("bad zip", "no inf", "msi"), (extract.ErrorMessage, driver.ErrorMessage, software.ErrorMessage));
        }

        [Fact]
        public async Task InstallsEaseTowardTheirPointsAndFinishQuickly()
        {
            var driver = new InstallDriverOperation(PrinterModel.LX610, 1);
            driver.Report(new InstallDriverProgress(InstallDriverEvent.InstallingDriver));
            // The driver install reports no byte counts, so after InstallingDriver the bar creeps
            // forward with no further reports. It must pass 0.02 while staying below 0.7.
            await WaitFor(() => driver.ProgressPercentage >= 0.02);
            Assert.True(driver.ProgressPercentage < 0.7);

            // Succeeded carries the installed version and brings the bar to 1.0.
            driver.Report(new InstallDriverProgress(InstallDriverEvent.Succeeded, new Version(1, 2)));
            Assert.Equal(new Version(1, 2), driver.InstalledVersion);
            await WaitFor(() => driver.ProgressPercentage == 1.0);

            var software = new InstallSoftwareOperation(SoftwareTitle.PTCreate, 1);
            // Skipped carries the installed version 2.0 and the target 1.0, in that order, and
            // still ends at 1.0.
            software.Report(new InstallSoftwareProgress(InstallSoftwareEvent.Skipped, new Version(2, 0), new Version(1, 0)));
            Assert.Equal((new Version(2, 0), new Version(1, 0)), (software.InstalledVersion, software.TargetVersion));
            await WaitFor(() => software.ProgressPercentage == 1.0);
        }

        [Fact]
        public async Task SmallStepsJumpAndAnimationsNeverMoveTheBarBack()
        {
            var operation = new Operation("step", 1);
            // The animation to 0.6 is awaited. The next target, 0.574, is a step of 0.026 and is
            // applied at once with no wait.
            operation.SetProgressPercentage(0.6, PercentAnimation.StaticRate);
            await WaitFor(() => operation.ProgressPercentage == 0.6);
            operation.SetProgressPercentage(0.574, PercentAnimation.StaticRate);
            Assert.Equal(0.574, operation.ProgressPercentage);

            // The animation toward 0.2 stays put and rounds to 0.57, below the shown value.
            operation.SetProgressPercentage(0.2, PercentAnimation.StaticRate);
            Thread.Sleep(100);
            Assert.Equal(0.574, operation.ProgressPercentage);
        }
    }
}
