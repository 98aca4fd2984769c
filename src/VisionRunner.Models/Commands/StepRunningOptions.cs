namespace VisionRunner.Models.Commands
{
    /// <summary>
    /// Names the vision step a command is for.
    /// </summary>
    public class StepRunningOptions
    {
        /// <summary>
        /// May be null when no step name was given.
        /// </summary>
        public string VstepName { get; set; }
    }
}
