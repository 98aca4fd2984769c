namespace VisionRunner.Models.Results
{
    /// <summary>
    /// The result of a vision step.
    /// </summary>
    public class VisionStepResult
    {
        /// <summary>
        /// The step name is the only data this result carries.
        /// </summary>
        public string VstepName { get; set; }
    }
}
