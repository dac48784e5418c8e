/*
 * A wizard step that sets its back and next texts to "Cancel" and "Create". The constructor only
 * passes its arguments on to WizardStep, and StepLoaded does nothing when the step loads.
 */
using JalnoNor;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.Wizard;
using ZennoZo.Widgets;
using System.Numerics;
using System.Windows.Forms;

namespace ZennoZo.Wizard
{
    class CreateTransferFunctionStep : WizardStep
    {
        public override string BackText { get { return "Cancel"; } }
        public override string NextText { get { return "Create"; } }

        public CreateTransferFunctionStep(SharedResources sharedResources, string name, PhysLoggerHW hw) : base(name, sharedResources, hw)
        {

        }

        protected override void StepLoaded()
        {
            
        }
    }
}
