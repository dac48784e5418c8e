/*
 * A clickable create-menu tile that records which CreateOptions value it offers and is named after
 * it; it can carry a configuration step and lets holders raise a remove-step request event.
 */
using JalnoNor.Graphics;

namespace JalnoNor.Wizard
{
    public class CreateOptionControl: RectangularPatch
    {
        public event System.EventHandler OnRequestToRemoveStep;

        public void NotifyRemoveStepRequest()
        {
            OnRequestToRemoveStep?.Invoke(this, new System.EventArgs());
        }

        public CreateOptions CreateWizardOptions { get; private set; }

        public WizardQuantityConfigurationStep ConfigurationStep { get; set; }

        public CreateOptionControl(CreateOptions option, SharedResources themedResources, VisualState vs) : base(option.ToString() + "_control", themedResources, vs)
        {
            CreateWizardOptions = option;
        }
    }
}
