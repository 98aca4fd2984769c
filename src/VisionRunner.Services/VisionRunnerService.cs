/*
 * Runs and talks to an external vision server process over a NetMQ request/reply socket. Open
 * reads the "vision" CLI settings, parses the ip and port from the connection string, reuses or
 * launches the server executable and connects the socket. It then marks the service open and polls
 * the ready command until the configured timeout. Every command goes through SendReceive, which
 * checks IsOpen, serializes the request to JSON and, under a lock, sends one frame and waits for
 * one reply. Close sends a quit command, disposes the socket and kills every process with the
 * server's name.
 */
using IDEA.Extensions;
using IDEA.Settings.Manager;
using IDEA.Settings.Models;
using NetMQ;
using NetMQ.Sockets;
using Serilog;
using System.Diagnostics;
using System.Text.RegularExpressions;
using VisionRunner.Models.Commands;
using VisionRunner.Models.Results;

namespace VisionRunner.Services
{
    public class VisionRunnerService : IVisionRunnerService, IDisposable
    {
        public const string VisionKeyCLINode = "vision";
        /// <summary>
        /// Running servers are found by this name, so any process with it is reused or killed, not
        /// only ones started here.
        /// </summary>
        private const string _cliProcessName = "BlindDog.CLI";

        /// <summary>
        /// Serializes access to the single socket so request/reply pairs from different threads
        /// never interleave; a NetMQ REQ socket needs each send followed by its receive.
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// Holds the settings from the last Open call; null until then, which makes IsServerReady
        /// fall back to a blocking receive.
        /// </summary>
        private CLIsettings _visionCliSettings;
        private RequestSocket _client;
        /// <summary>
        /// Set only after the socket is created and cleared in Close; every command path through
        /// SendReceive refuses to run while it is false.
        /// </summary>
        public bool IsOpen { get; private set; }

        public VisionRunnerService()
        {
            IsOpen = false;
        }

        /// <summary>
        /// Failures are logged rather than thrown, and a disabled setting leaves the service
        /// closed, so callers must check IsOpen afterwards. Calling it while already open does
        /// nothing.
        /// </summary>
        public void Open()
        {
            if (IsOpen)
            {
                return;
            }

            try
            {
                _visionCliSettings = RetrieveVisionCLIsettings();
                if (!_visionCliSettings.Enabled)
                {
                    Log.Error("Vision CLI is disabled.");
                    return;
                }

                OpenServerAndUpdateFields(_visionCliSettings);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Could not open vision runner.");
            }
        }

        private static (string Ip, int Port) GetConnDataFromString(CLIsettings visionCLIsettings)
        {
            if (visionCLIsettings == null)
            {
                throw new ArgumentNullException(nameof(visionCLIsettings));
            }

            var connString = visionCLIsettings.Connection;
            if (string.IsNullOrWhiteSpace(connString))
            {
                throw new InvalidOperationException("Connection string is empty.");
            }

            var match = Regex.Match(connString, @"((?:(?:\d{1,3}\.){3}(?:\d{1,3}))|(?:localhost))(?:\s*\:\s*)(\d{1,5})", RegexOptions.IgnoreCase);
            if (match == null || !match.Success || match.Groups.Count < 3)
            {
                throw new InvalidOperationException($"Could not get ip and port. Intended connection: '{connString}'.");
            }

            return (match.Groups[1].Value, match.Groups[2].Value.Parse<int>());
        }

        /// <summary>
        /// Order matters: IsOpen must be true before waiting, because IsServerReady goes through
        /// SendReceive, which refuses to send while closed. A server that never reports ready still
        /// leaves the service open.
        /// </summary>
        private void OpenServerAndUpdateFields(CLIsettings visionCliSettings)
        {
            var client = OpenServer(visionCliSettings) ?? throw new InvalidOperationException("Client socket is null.");

            Log.Information("Vision CLI runner opened successfully. Waiting for server process to be ready.");
            _client = client;
            IsOpen = true;
            Log.Information("Vision runner is open. Waiting for ready status...");
            WaitUntilServerIsReady(visionCliSettings.ConnectionTimeout);
        }

        /// <summary>
        /// Polls the ready command about every 100 ms until it answers true or the elapsed time
        /// passes timeoutInSeconds. Errors, including a single ready request timing out, are logged
        /// and polling continues; reaching the timeout only logs and returns.
        /// </summary>
        private void WaitUntilServerIsReady(int timeoutInSeconds)
        {
            var sw = Stopwatch.StartNew();
            var isReady = false;
            do
            {
                try
                {
                    if (IsServerReady())
                    {
                        isReady = true;
                        break;
                    }

                    Thread.Sleep(100);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "An error occurred reading server: {Message}", ex.Message);
                }
            } while (sw.Elapsed.TotalSeconds <= timeoutInSeconds);

            if (!isReady)
            {
                Log.Error("Timeout has been reached and server is not ready yet. Timeout: {TimeoutInSeconds} seconds.", timeoutInSeconds);
                return;
            }

            Log.Information("Vision runner is ready.");
        }

        /// <summary>
        /// Checks the host and that the executable path is non-empty and exists on disk before any
        /// process is touched. The '&gt;' prefix makes NetMQ connect to the address rather than
        /// bind it.
        /// </summary>
        private RequestSocket OpenServer(CLIsettings clisettings)
        {
            var (ip, port) = GetConnDataFromString(clisettings);
            if (string.IsNullOrWhiteSpace(ip))
            {
                throw new InvalidOperationException($"IP to Vision Server is in incorrect format.");
            }

            var exePath = clisettings.ExePath;
            if (exePath == null || string.IsNullOrWhiteSpace(exePath))
            {
                throw new InvalidOperationException($"Exe path setting is empty.");
            }

            if (!File.Exists(exePath))
            {
                throw new InvalidOperationException($"Could not locate file '{exePath}'.");
            }

            var serverProcess = GetCLIrunningProcess(ip, port, exePath) ?? throw new InvalidOperationException("Could not get a valid vision runner service.");
            Log.Debug("VisionCLI process Id: {Id}", serverProcess.Id);

            return new RequestSocket($">tcp://{ip}:{port}");
        }

        /// <summary>
        /// If several servers are running, all are killed and one fresh server is started. Exactly
        /// one is reused as is, without checking that it uses this ip and port. If none is running,
        /// a new one is started.
        /// </summary>
        private Process GetCLIrunningProcess(string ip, int port, string processExePath)
        {
            var cliRunningProcesses = GetCLIrunningProcesses().ToList();
            if (cliRunningProcesses.Count > 1)
            {
                KillOpenedServerProcessesIfAny();
                return RunVisionCLIasProcess(ip, port, processExePath);
            }

            if (cliRunningProcesses.Count == 1)
            {
                return cliRunningProcesses[0];
            }

            return RunVisionCLIasProcess(ip, port, processExePath);
        }

        /// <summary>
        /// Launches the executable without a window, passing "-ip &lt;ip&gt; -port &lt;port&gt;".
        /// Both output streams are redirected and read asynchronously, which keeps the pipes
        /// drained so the child does not stall on a full buffer.
        /// </summary>
        private Process RunVisionCLIasProcess(string ip, int port, string exePath)
        {
            Process cliProcess = new();
            cliProcess.Exited += RunnerProcess_Exited;
            cliProcess.StartInfo.FileName = exePath;
            cliProcess.StartInfo.CreateNoWindow = true;
            cliProcess.StartInfo.UseShellExecute = false;
            cliProcess.StartInfo.RedirectStandardOutput = true;
            cliProcess.StartInfo.RedirectStandardError = true;
            cliProcess.StartInfo.Arguments = $"-ip {ip} -port {port}";
            cliProcess.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;
            cliProcess.Start();
            cliProcess.BeginErrorReadLine();
            cliProcess.BeginOutputReadLine();
            return cliProcess;
        }

        private void RunnerProcess_Exited(object sender, EventArgs e)
        {
            Log.Warning("Vision Runner process has exited.");
        }

        /// <summary>
        /// Closes an open server, waits 500 ms, then opens again, which reloads settings and
        /// relaunches or reuses the process. Open swallows its own errors, so success shows only in
        /// IsOpen.
        /// </summary>
        public void Reinitialize()
        {
            try
            {
                Log.Debug("Reinitializing vision CLI...");
                if (IsOpen)
                {
                    Close();
                    Log.Debug("Server killed, opening server...");
                    Thread.Sleep(500);
                }

                Open();
                Log.Debug("Server opened, ready.");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Cannot reinitialize vision service.");
            }
        }

        /// <summary>
        /// The quit request is sent directly with a 5 s timeout, outside the lock and the open
        /// checks of SendReceive. The finally block disposes the socket, kills server processes and
        /// clears IsOpen even when the quit reply times out.
        /// </summary>
        public void Close()
        {
            if (!IsOpen)
            {
                return;
            }

            try
            {
                var request = new CommandRequest(SupportedCommands.QUIT);

                try
                {
                    _ = SendReceiveNonBlocking(request, 5000);
                }
                finally
                {
                    DisposeResources();

                    IsOpen = false;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Cannot kill the vision runner service.");
            }
        }

        /// <summary>
        /// The disposed socket stays in _client; later sends are stopped by IsOpen being false,
        /// which Close sets right after this call.
        /// </summary>
        private void DisposeResources()
        {
            _client?.Close();
            _client?.Dispose();
            KillOpenedServerProcessesIfAny();
        }

        /// <summary>
        /// Kills every still-running process with the server name, logging per-process failures
        /// without stopping, then pauses 100 ms.
        /// </summary>
        private static void KillOpenedServerProcessesIfAny()
        {
            var processes = GetCLIrunningProcesses();
            if (!processes.Any())
            {
                return;
            }

            foreach (var process in processes)
            {
                if (process.HasExited)
                {
                    Log.Debug("Process '{ProcessName}' has already exited.", process.ProcessName);
                    continue;
                }

                Log.Debug("Killing process '{ProcessName}'.", process.ProcessName);
                try
                {
                    process.Kill();
                    Log.Debug("Process '{ProcessName}' killed OK.", process.ProcessName);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Process '{ProcessName}' could not be killed.", process.ProcessName);
                }
            }

            Thread.Sleep(100);
        }

        private static IEnumerable<Process> GetCLIrunningProcesses()
        {
            return Process.GetProcessesByName(_cliProcessName);
        }

        /// <summary>
        /// The camera, lighting, context and cleanup commands share one pattern: a blocking send
        /// with no timeout, then an exception if the reply is null or not accepted.
        /// </summary>
        public void OpenCameras()
        {
            var response = SendReceive(new CommandRequest(SupportedCommands.OPENCAMERAS));
            ValidateCommandResponse(response);
        }

        public void CloseCameras()
        {
            var response = SendReceive(new CommandRequest(SupportedCommands.CLOSECAMERAS));
            ValidateCommandResponse(response);
        }
        public void OpenLightingDevices()
        {
            var response = SendReceive(new CommandRequest(SupportedCommands.OPENLIGHTINGDEVICES));
            ValidateCommandResponse(response);
        }

        public void CloseLightingDevices()
        {
            var response = SendReceive(new CommandRequest(SupportedCommands.CLOSELIGHTINGDEVICES));
            ValidateCommandResponse(response);
        }

        public void UpdateContext()
        {
            var response = SendReceive(new CommandRequest(SupportedCommands.UPDATECONTEXT));
            ValidateCommandResponse(response);
        }

        public void Cleanup()
        {
            var response = SendReceive(new CommandRequest(SupportedCommands.CLEANUP));
            ValidateCommandResponse(response);
        }

        /// <summary>
        /// Converts the configured seconds to milliseconds, e.g. ConnectionTimeout 10 gives a 10000
        /// ms wait. With no settings loaded, the product is null and the receive blocks.
        /// </summary>
        public bool IsServerReady()
        {
            var response = SendReceive(new CommandRequest(SupportedCommands.CHECKIFREADY), _visionCliSettings?.ConnectionTimeout * 1000);
            ValidateCommandResponse(response);
            return response.IsReady;
        }

        public bool HasLoadedSuccessfully()
        {
            var response = SendReceive(new CommandRequest(SupportedCommands.HASLOADEDSUCCESSFULLY));
            ValidateCommandResponse(response);
            return response.HasLoadedSuccessfully;
        }

        /// <summary>
        /// attempts counts down after each pass, so the default of 3 allows up to four sends.
        /// Rejected or empty replies raise only on the pass where attempts is 0; an accepted reply
        /// ends the loop. A send that throws is logged, and continue still uses up an attempt.
        /// </summary>
        public VisionStepResult RunStep(StepRunningOptions stepRunningOptions, int maxAttempts = 3)
        {
            var attempts = maxAttempts;
            CommandResponse response = null;
            if (!IsOpen)
            {
                throw new InvalidOperationException("Server not opened.");
            }

            do
            {
                try
                {
                    response = SendReceive(new CommandRequest(SupportedCommands.RUN, stepRunningOptions));
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error running vision step.");
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(response.Details))
                {
                    Log.Information("Response details: '{Details}'", response.Details);
                }

                if (response == null && attempts == 0)
                {
                    throw new InvalidOperationException($"Server response is null.");
                }

                if (!response.Accepted && attempts == 0)
                {
                    throw new InvalidOperationException($"Command was not accepted: '{response.Details}'.");
                }

                if (response.StepResult == null && attempts == 0)
                {
                    throw new InvalidOperationException("Step result received from server is null.");
                }

                if (response.Accepted)
                {
                    break;
                }

                Log.Debug("Step run retry...");
            } while (attempts-- > 0);

            // Null here means no send returned a reply; an accepted reply without a step result is
            // rejected on the next line.
            if (response == null)
            {
                throw new InvalidOperationException("Could not run step.");
            }

            return response.StepResult ?? throw new InvalidOperationException("Could not get a valid vision step result from response.");
        }

        /// <summary>
        /// Unlike RunStep, the image commands make one attempt and do not check Accepted; only a
        /// null reply or a missing step result raises.
        /// </summary>
        public VisionStepResult GenerateImage(StepRunningOptions stepRunningOptions)
        {
            if (!IsOpen)
            {
                throw new InvalidOperationException("Server not opened.");
            }

            var response = SendReceive(new CommandRequest(SupportedCommands.GENERATEIMAGE, stepRunningOptions));
            return response == null
                ? throw new InvalidOperationException("Could not generate image. Response is null")
                : response.StepResult ?? throw new InvalidOperationException("Could not get a valid vision step result from response.");
        }

        public VisionStepResult PasteImage(StepRunningOptions stepRunningOptions)
        {
            if (!IsOpen)
            {
                throw new InvalidOperationException("Server not opened.");
            }

            var response = SendReceive(new CommandRequest(SupportedCommands.PASTEIMAGE, stepRunningOptions));
            return response == null
                ? throw new InvalidOperationException("Could not paste image. Response is null")
                : response.StepResult ?? throw new InvalidOperationException("Could not get a valid vision step result from response.");
        }
        
        /// <summary>
        /// Same single-attempt flow for the history paste command; it is not on
        /// IVisionRunnerService, so it is reachable only through the concrete type.
        /// </summary>
        public VisionStepResult PasteImageToHistory(StepRunningOptions stepRunningOptions)
        {
            if (!IsOpen)
            {
                throw new InvalidOperationException("Server not opened.");
            }

            var response = SendReceive(new CommandRequest(SupportedCommands.PASTEIMAGETOHISTORYCOMMAND, stepRunningOptions));
            return response == null
                ? throw new InvalidOperationException("Could not paste image to history path. Response is null")
                : response.StepResult ?? throw new InvalidOperationException("Could not get a valid vision step result from response.");
        }

        public VisionStepResult GetStepResult(StepRunningOptions stepRunningOptions)
        {
            var response = SendReceive(new CommandRequest(SupportedCommands.GETSTEPRESULT, stepRunningOptions));
            ValidateCommandResponse(response);

            return response.StepResult ?? throw new InvalidOperationException($"Step result for '{stepRunningOptions.VstepName}' received from server is null.");
        }

        /// <summary>
        /// A null timeout selects the blocking receive, and any value selects the timed one in
        /// milliseconds. The open and client checks run before the lock; the send and receive run
        /// inside it.
        /// </summary>
        private CommandResponse SendReceive(CommandRequest request, int? timeout = null)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (!IsOpen)
            {
                throw new InvalidOperationException("Vision server not open.");
            }

            if (_client == null)
            {
                throw new InvalidOperationException("Client not valid.");
            }

            lock (_lock)
            {
                return !timeout.HasValue ? SendReceiveBlocking(request) : SendReceiveNonBlocking(request, timeout.Value);
            }
        }

        /// <summary>
        /// Waits up to timeout ms for a single string frame and raises on expiry rather than
        /// returning null.
        /// </summary>
        private CommandResponse SendReceiveNonBlocking(CommandRequest request, int timeout)
        {
            _client.SendFrame(request.ToJson(true));
            if (!_client.TryReceiveFrameString(TimeSpan.FromMilliseconds(timeout), out var jsonResponse))
            {
                throw new InvalidOperationException("Response timed out.");
            }

            return CommandResponse.FromJson(jsonResponse);
        }

        private CommandResponse SendReceiveBlocking(CommandRequest request)
        {
            _client.SendFrame(request.ToJson(true));
            var jsonResponse = _client.ReceiveFrameString();
            return CommandResponse.FromJson(jsonResponse);
        }

        /// <summary>
        /// A missing "vision" key and a null entry both raise.
        /// </summary>
        private static CLIsettings RetrieveVisionCLIsettings()
        {
            if (!SettingsManager.Instance.CliSettingsDic.TryGetValue(VisionKeyCLINode, out var visionCLIsettings))
            {
                throw new InvalidOperationException("Could not find data for vision CLI settings.");
            }

            return visionCLIsettings ?? throw new InvalidOperationException("CLI settings are null.");
        }

        private static void ValidateCommandResponse(CommandResponse response)
        {
            if (response == null)
            {
                throw new InvalidOperationException($"Server response is null.");
            }

            if (!response.Accepted)
            {
                throw new InvalidOperationException($"Command was not accepted. Details: '{response.Details}'.");
            }
        }

        /// <summary>
        /// Disposing closes the server the same way Close does, so it does nothing when the service
        /// is not open.
        /// </summary>
        public void Dispose()
        {
            Close();
        }
    }
}
