/*
 * Hooks the vision service into the test run lifecycle. Before all nests start, it clears the
 * server state and refreshes its context. After all nests finish, it clears the state again. The
 * blocking service calls run on the thread pool, and the per-nest events do nothing.
 */
using IDEA.CommonModels.Interfaces.Tests;
using IDEA.CommonModels.Models;
using VisionRunner.Services;
using Serilog;
using VisionRunner.Services.Properties;

namespace VisionRunner.Notifications
{
    /// <summary>
    /// Implements ITestNotification to execute custom operations when test events occur during a test run.
    /// </summary>
    public class VisionCLINotification : ITestNotification
    {
        private readonly VisionRunnerService _visionRunnerService;

        /// <summary>
        /// Initializes a new instance of the VisionCLINotification.
        /// </summary>
        /// <param name="visionRunnerService">The vision CLI service. Cannot be null</param>
        public VisionCLINotification(VisionRunnerService visionRunnerService)
        {
            if (visionRunnerService == null)
            {
                throw new System.ArgumentNullException(nameof(visionRunnerService));
            }

            _visionRunnerService = visionRunnerService;
        }

        public async Task OnAllNestsFinished(bool globalResult)
        {
            try
            {
                await Task.Run(() => _visionRunnerService.Cleanup());
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred during vision cleanup on nests finished state.");
            }
        }

        public async Task OnAllNestsStarting(TestCancelEventArgs cancelEvent)
        {
            try
            {
                // Cleanup must finish before UpdateContext runs; an exception from either skips
                // the rest and goes to the catch.
                await Task.Run(() => _visionRunnerService.Cleanup());
                await Task.Run(() => _visionRunnerService.UpdateContext());
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred during vision cleanup on nests finished state.");
                // A failure here cancels the whole run with the resource error text, whereas the
                // finished hook only logs.
                cancelEvent.SetCancel(Resource.ErrorVisionCleanup);
            }
        }

        /// <summary>
        /// Nothing is done per nest; the vision work is tied only to the all-nests events.
        /// </summary>
        public Task OnNestFinished(int nest, bool result)
        {
            return Task.CompletedTask;
        }

        public Task OnNestStarting(int nest, TestCancelEventArgs cancelEvent)
        {
            return Task.CompletedTask;
        }
    }
}
