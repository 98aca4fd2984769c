// Plain stand-in for the BlindDog.CLI vision server: the real one drives cameras and lighting and runs vision steps.
// This one answers VisionRunner's commands over NetMQ request/reply, remembers whether the cameras are open
// and keeps the last result of each step run, so that VisionRunnerService can be started and used.
using NetMQ;
using NetMQ.Sockets;
using System.Text.Json;
using VisionRunner.Models.Commands;
using VisionRunner.Models.Results;

namespace BlindDog.CLI
{
    public static class Program
    {
        private static readonly Dictionary<string, VisionStepResult> _keptResults = new();
        private static bool _camerasOpen;

        /// <summary>
        /// Serves on tcp://ip:port, as started with "-ip IP -port PORT", until a QUIT command.
        /// </summary>
        public static void Main(string[] args)
        {
            var ip = args[Array.IndexOf(args, "-ip") + 1];
            var port = args[Array.IndexOf(args, "-port") + 1];
            using (var server = new ResponseSocket($"@tcp://{ip}:{port}"))
            {
                server.Options.Linger = TimeSpan.FromSeconds(1);
                var quit = false;
                while (!quit)
                {
                    CommandResponse response;
                    try
                    {
                        var request = JsonSerializer.Deserialize<CommandRequest>(server.ReceiveFrameString());
                        quit = request.Command == SupportedCommands.QUIT;
                        response = Answer(request);
                    }
                    catch (Exception ex)
                    {
                        response = Refused($"Invalid request: {ex.Message}");
                    }

                    server.SendFrame(JsonSerializer.Serialize(response));
                }
            }

            NetMQConfig.Cleanup(block: true);
        }

        private static CommandResponse Answer(CommandRequest request)
        {
            switch (request.Command)
            {
                case SupportedCommands.CHECKIFREADY:
                    return new() { Accepted = true, IsReady = true };
                case SupportedCommands.HASLOADEDSUCCESSFULLY:
                    return new() { Accepted = true, HasLoadedSuccessfully = true };
                case SupportedCommands.OPENCAMERAS:
                case SupportedCommands.CLOSECAMERAS:
                    _camerasOpen = request.Command == SupportedCommands.OPENCAMERAS;
                    return new() { Accepted = true };
                case SupportedCommands.CLEANUP:
                    _keptResults.Clear();
                    return new() { Accepted = true };
                case SupportedCommands.QUIT:
                case SupportedCommands.OPENLIGHTINGDEVICES:
                case SupportedCommands.CLOSELIGHTINGDEVICES:
                case SupportedCommands.UPDATECONTEXT:
                    return new() { Accepted = true };
                case SupportedCommands.RUN:
                case SupportedCommands.GENERATEIMAGE:
                case SupportedCommands.PASTEIMAGE:
                case SupportedCommands.PASTEIMAGETOHISTORYCOMMAND:
                case SupportedCommands.GETSTEPRESULT:
                    return AnswerStep(request.Command, request.StepRunningOptions?.VstepName);
                default:
                    return Refused($"Unknown command '{request.Command}'.");
            }
        }

        private static CommandResponse AnswerStep(SupportedCommands command, string stepName)
        {
            if (string.IsNullOrWhiteSpace(stepName))
            {
                return Refused("No step name given.");
            }

            if (command == SupportedCommands.GETSTEPRESULT)
            {
                return _keptResults.TryGetValue(stepName, out var kept)
                    ? new() { Accepted = true, StepResult = kept }
                    : Refused($"No result kept for step '{stepName}'.");
            }

            if ((command == SupportedCommands.RUN || command == SupportedCommands.GENERATEIMAGE) && !_camerasOpen)
            {
                return Refused("Cameras are closed.");
            }

            var result = new VisionStepResult { VstepName = stepName };
            if (command == SupportedCommands.RUN)
            {
                _keptResults[stepName] = result;
            }

            return new() { Accepted = true, StepResult = result };
        }

        private static CommandResponse Refused(string details)
        {
            return new() { Accepted = false, Details = details };
        }
    }
}
