/*
 * Drives VisionRunnerService from a console. The two command-line arguments become the vision CLI
 * settings, and each line of standard input is read as a command word and an optional step name.
 * Main owns the service, its notification and the log. Execute maps the word to one service or
 * notification call and returns the text to print, and Describe turns a step result into that
 * text. A failed command is printed and the loop goes on until input ends.
 */
using IDEA.CommonModels.Models;
using IDEA.Settings.Manager;
using IDEA.Settings.Models;
using Serilog;
using VisionRunner.Models.Commands;
using VisionRunner.Models.Results;
using VisionRunner.Notifications;
using VisionRunner.Services;

namespace VisionRunner.Example
{
    /// <summary>
    /// Does the IDEA host's part: fills the vision settings, creates the service and its notification,
    /// then runs one command a line from standard input.
    /// Usage: VisionRunner.Example CONNECTION EXEPATH, e.g. localhost:5555 path/to/BlindDog.CLI
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Console().CreateLogger();
            // Needs at least two arguments, or indexing args throws before any service exists. The
            // settings are stored under the service's own key before the service is created, with
            // a connection timeout of 10.
            SettingsManager.Instance.CliSettingsDic[VisionRunnerService.VisionKeyCLINode] = new CLIsettings { Enabled = true, Connection = args[0], ExePath = args[1], ConnectionTimeout = 10 };

            // Disposed once standard input ends and the loop exits.
            using (var service = new VisionRunnerService())
            {
                var notification = new VisionCLINotification(service);
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    // Splits into at most two parts, so "run Fiducial A" gives "run" and "Fiducial
                    // A". A blank or all-space line gives no parts and is skipped.
                    var words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    if (words.Length == 0)
                    {
                        continue;
                    }

                    // A line holding only a command, such as "open", leaves the step name null.
                    var options = new StepRunningOptions { VstepName = words.ElementAtOrDefault(1) };
                    try
                    {
                        Console.WriteLine(await Execute(service, notification, words[0], options));
                    }
                    catch (Exception ex)
                    {
                        // Refusals and other failures print only their message, so one bad command
                        // does not end the session.
                        Console.WriteLine(ex.Message);
                    }
                }
            }

            Log.CloseAndFlush();
        }

        /// <summary>
        /// Matches the word exactly and case-sensitively. Lifecycle commands report IsOpen
        /// afterwards, and an unknown word is returned as text rather than thrown.
        /// </summary>
        private static async Task<string> Execute(VisionRunnerService service, VisionCLINotification notification, string command, StepRunningOptions options)
        {
            switch (command)
            {
                case "open":
                    service.Open();
                    return $"IsOpen: {service.IsOpen}";
                case "close":
                    service.Close();
                    return $"IsOpen: {service.IsOpen}";
                case "reinitialize":
                    service.Reinitialize();
                    return $"IsOpen: {service.IsOpen}";
                case "ready":
                    return $"IsServerReady: {service.IsServerReady()}";
                case "loaded":
                    return $"HasLoadedSuccessfully: {service.HasLoadedSuccessfully()}";
                case "opencameras":
                    service.OpenCameras();
                    return "Cameras opened.";
                case "closecameras":
                    service.CloseCameras();
                    return "Cameras closed.";
                case "openlights":
                    service.OpenLightingDevices();
                    return "Lighting devices opened.";
                case "closelights":
                    service.CloseLightingDevices();
                    return "Lighting devices closed.";
                case "updatecontext":
                    service.UpdateContext();
                    return "Context updated.";
                case "cleanup":
                    service.Cleanup();
                    return "Cleaned up.";
                case "run":
                    return Describe(service.RunStep(options));
                case "result":
                    return Describe(service.GetStepResult(options));
                case "generate":
                    return Describe(service.GenerateImage(options));
                case "paste":
                    return Describe(service.PasteImage(options));
                case "history":
                    return Describe(service.PasteImageToHistory(options));
                case "starting":
                    // A fresh event for each call, so an earlier cancellation does not carry over.
                    // The reply tells whether the notification cancelled and gives its reason.
                    var cancelEvent = new TestCancelEventArgs();
                    await notification.OnAllNestsStarting(cancelEvent);
                    return cancelEvent.Cancel ? $"Run cancelled: {cancelEvent.CancelReason}" : "Run not cancelled.";
                case "finished":
                    await notification.OnAllNestsFinished(true);
                    return "All nests finished.";
                default:
                    return $"Unknown command '{command}'.";
            }
        }

        private static string Describe(VisionStepResult result)
        {
            // A null result would throw here, and Main's catch prints it as a message.
            return $"Step result for '{result.VstepName}'.";
        }
    }
}
