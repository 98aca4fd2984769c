/*
 * Wraps one SupportedCommands value and optional step options, which stay null when omitted.
 * ToJson writes both public properties through System.Text.Json, indented on request.
 */
using System.Text.Json;

namespace VisionRunner.Models.Commands
{
    /// <summary>
    /// A command sent to the vision server, as JSON.
    /// </summary>
    public class CommandRequest
    {
        public CommandRequest(SupportedCommands command, StepRunningOptions stepRunningOptions = null)
        {
            Command = command;
            StepRunningOptions = stepRunningOptions;
        }

        public SupportedCommands Command { get; }

        public StepRunningOptions StepRunningOptions { get; }

        public string ToJson(bool indented)
        {
            // Command is written as its enum number, since no string enum converter is configured.
            return JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = indented });
        }
    }
}
