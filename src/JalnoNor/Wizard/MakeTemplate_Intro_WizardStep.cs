/*
 * Opens the template-making flow with a centred, word-wrapped message. On first addition it builds
 * and links the two steps that follow, in the order this step, customizing, type selection, then
 * ToTheMainFormStep. ToTheMainFormStep is copied into the type step at that moment, so it must be
 * set before the step is first added.
 */
using System;
using System.Windows.Forms;

namespace JalnoNor.Wizard
{
    public class MakeTemplate_Intro_WizardStep : WizardStep,JalnoNor.Help.IAssistedActivity
    {
        public override string BackText => "Cancel";
        public override string NextText => (string)SharedResources.GetDXText("next step");
        public WizardStep ToTheMainFormStep { get; set; }
        public MakeTemplate_Intro_WizardStep(SharedResources themedResources, Hardware.PhysLoggerHW HW) : base("Create a template", themedResources,HW)
        {
            OnAdded += MakeTemplate_Intro_WizardStep_OnAdded;
        }

        private bool hasInit = false;

        private void MakeTemplate_Intro_WizardStep_OnAdded(object? sender, EventArgs e)
        {
            if (hasInit) return;
            hasInit = true;

            var DXMsg = new Graphics.DXString(SharedResources, "Lets make a template out of your current workspace.\n\nTemplates can be used to resume your work later or share your workspace with the community. \n\nSo, let's get started.", 26);
            // Lines are wrapped to a 600-pixel width before the message is centred.
            DXMsg.UniversalText = Forms.DXMessageBox.WordWrap(DXMsg, 600);
            var msg = new Graphics.RectangularPatch("msg", SharedResources, new Graphics.VisualState { Text = DXMsg });
            AddDXControl(msg);
            CenterAllignCentersHorizontally(msg);
            CenterAllignCentersVertically(msg);

            // The customize step needs its DefaultNextStep set before it is added, because its
            // OnAdded handler casts that step.
            var typeSelector = new MakeTemplate_Type_WizardStep(SharedResources,HW);
            var templateOptionsCustomizer = new MakeTemplate_Customize_WizardStep(SharedResources,HW);
            templateOptionsCustomizer.DefaultPreviousStep = this;
            templateOptionsCustomizer.DefaultNextStep = typeSelector;
            typeSelector.DefaultPreviousStep = templateOptionsCustomizer;
            typeSelector.DefaultNextStep = ToTheMainFormStep;

            DefaultNextStep = templateOptionsCustomizer;
        }

        /// <summary>
        /// Back, labelled Cancel, leaves the flow by going straight to ToTheMainFormStep rather
        /// than to an earlier step.
        /// </summary>
        public override WizardStep GetPreviousStep()
        {
            return ToTheMainFormStep;
        }
    }
}
