/*
 * Integration tests that start the BlindDog.CLI executable placed beside the test binaries and
 * drive it through VisionRunnerService. Each test writes the vision settings into the shared
 * SettingsManager singleton before creating a service, so the assembly runs tests one at a time.
 * The tests cover the following: bad settings leaving the service closed; the open, close and
 * reinitialize cycle; giving up on a server that never answers; step results kept until cleanup;
 * server refusals raised as InvalidOperationException; and the notification's cleanup and cancel
 * behaviour.
 */
using IDEA.CommonModels.Models;
using IDEA.Settings.Manager;
using IDEA.Settings.Models;
using System.Diagnostics;
using System.Net.Sockets;
using VisionRunner.Models.Commands;
using VisionRunner.Notifications;
using VisionRunner.Services.Properties;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VisionRunner.Services.Tests
{
    public class VisionRunnerServiceTests
    {
        private static readonly string _serverExePath = Path.Combine(AppContext.BaseDirectory, "BlindDog.CLI");

        /// <summary>
        /// Removes the entry first, so passing null leaves no vision settings at all, which is one
        /// of the bad cases.
        /// </summary>
        private static void SetVisionSettings(CLIsettings settings)
        {
            SettingsManager.Instance.CliSettingsDic.Remove(VisionRunnerService.VisionKeyCLINode);
            if (settings != null)
            {
                SettingsManager.Instance.CliSettingsDic[VisionRunnerService.VisionKeyCLINode] = settings;
            }
        }

        [Fact]
        public void Open_WithBadSettings_LeavesServiceClosed()
        {
            var exePath = _serverExePath;
            // Cases, in order: no settings, disabled, empty connection, connection without a port,
            // and an executable path that does not exist. Open must return normally for each,
            // since a thrown exception would fail the test.
            var badSettings = new[]
            {
                null,
                new CLIsettings { Enabled = false, Connection = "localhost:5555", ExePath = exePath },
                new CLIsettings { Enabled = true, Connection = "", ExePath = exePath },
                new CLIsettings { Enabled = true, Connection = "localhost", ExePath = exePath },
                new CLIsettings { Enabled = true, Connection = "localhost:5555", ExePath = Path.Combine(AppContext.BaseDirectory, "missing") },
            };

            foreach (var settings in badSettings)
            {
                SetVisionSettings(settings);
                // Disposed at the end of each iteration, before the next settings are written.
                using var service = new VisionRunnerService();

                service.Open();

                Assert.False(service.IsOpen);
            }
        }

        private static VisionRunnerService OpenService()
        {
            // Every test that needs a running server uses port 5557 and the settings singleton, so
            // these tests could not safely run at the same time.
            SetVisionSettings(new CLIsettings { Enabled = true, Connection = "localhost:5557", ExePath = _serverExePath, ConnectionTimeout = 10 });
            var service = new VisionRunnerService();
            service.Open();
            return service;
        }

        private static StepRunningOptions Step(string name)
        {
            return new StepRunningOptions { VstepName = name };
        }

        [Fact]
        public void Open_StartsServer_CloseStopsIt_ReinitializeOpensAgain()
        {
            using var service = OpenService();

            Assert.True(service.IsOpen);
            Assert.True(service.IsServerReady());
            Assert.True(service.HasLoadedSuccessfully());

            service.Close();

            Assert.False(service.IsOpen);
            // Waits up to 5000 ms for each process of that name on the machine to exit after
            // Close.
            Assert.All(Process.GetProcessesByName("BlindDog.CLI"), process => Assert.True(process.WaitForExit(5000)));

            service.Reinitialize();

            Assert.True(service.IsOpen);
            Assert.True(service.IsServerReady());
        }

        [Fact]
        public void Open_WhenServerNeverAnswers_StopsWaitingAndCloseReleases()
        {
            // Holds port 5558 with a plain TCP listener that accepts connections but never
            // replies.
            var silentListener = TcpListener.Create(5558);
            silentListener.Start();
            SetVisionSettings(new CLIsettings { Enabled = true, Connection = "localhost:5558", ExePath = _serverExePath, ConnectionTimeout = 1 });
            using var service = new VisionRunnerService();

            try
            {
                // Open runs on a worker task, and Wait returns false if it is still running after
                // 10 seconds. With a 1-second connection timeout, Open must give up well within
                // that limit.
                Assert.True(Task.Run(service.Open).Wait(TimeSpan.FromSeconds(10)));

                service.Close();

                Assert.False(service.IsOpen);
            }
            finally
            {
                // Frees the port even when an assertion above fails.
                silentListener.Stop();
            }
        }

        [Fact]
        public void RunStep_KeepsEachStepResultUntilCleanup()
        {
            using var service = OpenService();
            service.OpenCameras();
            service.OpenLightingDevices();

            // Two different step names are run, and the first one's result is still retrievable
            // afterwards, so results are kept per name rather than only the latest.
            Assert.Equal("Fiducial", service.RunStep(Step("Fiducial")).VstepName);
            Assert.Equal("Barcode", service.RunStep(Step("Barcode")).VstepName);
            Assert.Equal("Fiducial", service.GetStepResult(Step("Fiducial")).VstepName);

            service.Cleanup();

            // After Cleanup, the same lookup is refused and surfaces as InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => service.GetStepResult(Step("Fiducial")));
        }

        [Fact]
        public void RunStep_WithCamerasClosed_ThrowsWithServerDetails()
        {
            using var service = OpenService();

            // The cameras were never opened, so the server refuses the step and its details text
            // must appear in the exception message.
            var exception = Assert.Throws<InvalidOperationException>(() => service.RunStep(Step("Fiducial")));

            Assert.Contains("Cameras are closed.", exception.Message);
        }

        [Fact]
        public void ImageCommands_ReturnResultForNamedStep()
        {
            using var service = OpenService();
            service.OpenCameras();

            Assert.Equal("Generated", service.GenerateImage(Step("Generated")).VstepName);
            Assert.Equal("Pasted", service.PasteImage(Step("Pasted")).VstepName);
            Assert.Equal("History", service.PasteImageToHistory(Step("History")).VstepName);
        }

        [Fact]
        public async Task Notification_OnOpenService_CleansUpWithoutCancelling()
        {
            using var service = OpenService();
            var notification = new VisionCLINotification(service);
            var cancelEvent = new TestCancelEventArgs();
            service.OpenCameras();
            service.RunStep(Step("Fiducial"));

            // On an open service, starting a run does not cancel and clears the result kept just
            // before.
            await notification.OnAllNestsStarting(cancelEvent);

            Assert.False(cancelEvent.Cancel);
            Assert.Throws<InvalidOperationException>(() => service.GetStepResult(Step("Fiducial")));

            service.RunStep(Step("Fiducial"));
            // Finishing all nests clears kept results as well.
            await notification.OnAllNestsFinished(true);

            Assert.Throws<InvalidOperationException>(() => service.GetStepResult(Step("Fiducial")));
        }

        [Fact]
        public void StepCommands_BeforeOpen_Throw()
        {
            // Never opened, so every step command is expected to throw.
            using var service = new VisionRunnerService();
            var options = new StepRunningOptions { VstepName = "Fiducial" };

            Assert.Throws<InvalidOperationException>(() => service.RunStep(options));
            Assert.Throws<InvalidOperationException>(() => service.GenerateImage(options));
            Assert.Throws<InvalidOperationException>(() => service.PasteImage(options));
            Assert.Throws<InvalidOperationException>(() => service.PasteImageToHistory(options));
        }

        [Fact]
        public async Task OnAllNestsStarting_WhenCleanupFails_CancelsRunWithResourceText()
        {
            using var service = new VisionRunnerService();
            var notification = new VisionCLINotification(service);
            var cancelEvent = new TestCancelEventArgs();

            // The service was never opened, so the cleanup done on starting is expected to fail
            // and cancel the run.
            await notification.OnAllNestsStarting(cancelEvent);

            Assert.True(cancelEvent.Cancel);
            // Checks that the resource text is not empty, so the equality below cannot pass on a
            // blank reason.
            Assert.False(string.IsNullOrEmpty(Resource.ErrorVisionCleanup));
            Assert.Equal(Resource.ErrorVisionCleanup, cancelEvent.CancelReason);
        }
    }
}
