using IDEA.CommonModels.Models;
using IDEA.Settings.Manager;
using IDEA.Settings.Models;
using VisionRunner.Models.Commands;
using VisionRunner.Notifications;
using VisionRunner.Services.Properties;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VisionRunner.Services.Tests
{
    public class VisionRunnerServiceTests
    {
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
            var exePath = typeof(VisionRunnerServiceTests).Assembly.Location;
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
                using var service = new VisionRunnerService();

                service.Open();

                Assert.False(service.IsOpen);
            }
        }

        [Fact]
        public void StepCommands_BeforeOpen_Throw()
        {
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

            await notification.OnAllNestsStarting(cancelEvent);

            Assert.True(cancelEvent.Cancel);
            Assert.False(string.IsNullOrEmpty(Resource.ErrorVisionCleanup));
            Assert.Equal(Resource.ErrorVisionCleanup, cancelEvent.CancelReason);
        }
    }
}
