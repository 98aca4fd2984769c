/*
 * Contract for driving an external vision server: opening and closing it, switching cameras and
 * lighting, checking readiness and load state, and running vision steps that return a
 * VisionStepResult.
 */
using VisionRunner.Models.Commands;
using VisionRunner.Models.Results;

namespace VisionRunner.Services
{
    public interface IVisionRunnerService
    {
        public bool IsOpen { get; }

        public void Cleanup();

        public void Close();

        public void CloseCameras();

        public void CloseLightingDevices();

        public bool IsServerReady();

        public bool HasLoadedSuccessfully();

        public void Open();

        public void OpenCameras();

        public void OpenLightingDevices();

        public void Reinitialize();

        /// <summary>
        /// maxAttempts bounds the resends made when the server does not accept the step.
        /// </summary>
        public VisionStepResult RunStep(StepRunningOptions stepRunningOptions, int maxAttempts = 3);

        public VisionStepResult GetStepResult(StepRunningOptions stepRunningOptions);

        public VisionStepResult GenerateImage(StepRunningOptions stepRunningOptions);

        public VisionStepResult PasteImage(StepRunningOptions stepRunningOptions);

        public void UpdateContext();
    }
}
