using System.Collections.Generic;
using JalnoNor.Controls;
using JalnoNor.Controls.Quantity;
using JalnoNor.Forms;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath;
using JalnoNor.PhysLoggerMath.Quantity;
using static JalnoNor.Wizard.WizardQuantityConfigurationStep;

namespace JalnoNor.Wizard
{
    /// <summary>
    /// Wizard step for a controller output; as shown it only implements IOutputConfigurationInfo
    /// with an empty widget list, so layout setups add nothing for it unless a subclass overrides
    /// GetWidgets.
    /// </summary>
    public class CreatePIDControllerConfigStep : WizardQuantityConfigurationStep, IOutputConfigurationInfo
    {
        /// <summary>
        /// The back button is labelled with the step passed in as sender, which becomes
        /// DefaultPreviousStep.
        /// </summary>
        public override string BackText => DefaultPreviousStep.Name;
        public CreatePIDControllerConfigStep(SharedResources themedResources, string name, PhysLoggerHW HW, QuantityOptions option, WizardStep sender, WizardStep measureMenu) : base(themedResources, name, HW, option)
        {
            DefaultPreviousStep = sender;
        }

        public virtual List<JalnoNor.Widgets.IPhysLoggerWidget> GetWidgets()
        {
            return new List<JalnoNor.Widgets.IPhysLoggerWidget>();
        }
    }
}
