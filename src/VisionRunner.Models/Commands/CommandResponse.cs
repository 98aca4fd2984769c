/*
 * Holds the server's reply: whether it was accepted, optional details, readiness and load flags,
 * and a step result. FromJson fills these from JSON using default case-sensitive property
 * matching.
 */
using System.Text.Json;
using VisionRunner.Models.Results;

namespace VisionRunner.Models.Commands
{
    /// <summary>
    /// The vision server's answer to a command, as JSON.
    /// </summary>
    public class CommandResponse
    {
        public bool Accepted { get; set; }

        public string Details { get; set; }

        public bool IsReady { get; set; }

        public bool HasLoadedSuccessfully { get; set; }

        public VisionStepResult StepResult { get; set; }

        public static CommandResponse FromJson(string json)
        {
            return JsonSerializer.Deserialize<CommandResponse>(json);
        }
    }
}
