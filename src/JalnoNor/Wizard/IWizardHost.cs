using JalnoNor.Hardware;

namespace JalnoNor.Wizard
{
    /// <summary>
    /// Whatever shows wizard steps: the stand-alone WizardForm or the embedded WizardHostControl.
    /// </summary>
    public interface IWizardHost
    {
        string Title { get; set; }
        void GoToStep(WizardStep step);
        void BeginPhysLogger(PhysLoggerHW HW, PhysLoggerHW.HWSession session);
        /// <summary>
        /// Ends the wizard; a null layout (the one-argument call) starts the logger with no layout
        /// to apply.
        /// </summary>
        void BeginPhysLogger(PhysLoggerHW HW, LayoutSetup selectedLayout = null);
    }
}
