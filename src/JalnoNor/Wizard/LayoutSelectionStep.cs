/*
 * Wizard step that holds the configured quantity steps while the user picks a display layout;
 * Create builds an AllPlotsLayoutSelectionStep and links it back to the step that opened it.
 */
using JalnoNor.Hardware;
using JalnoNor.Widgets;
using System.Collections.Generic;

namespace JalnoNor.Wizard
{
    public class LayoutSelectionStep : WizardStep 
    {
        List<WizardQuantityConfigurationStep> addedSteps;
        public LayoutSelectionStep(string name, SharedResources themedResources, List<WizardQuantityConfigurationStep> addedSteps, PhysLoggerHW HW) : base(name, themedResources, HW)
        {
            this.addedSteps = addedSteps;
        }

        /// <summary>
        /// The returned object is an AllPlotsLayoutSelectionStep, and its back step is sendingMenu.
        /// </summary>
        internal static LayoutSelectionStep Create(SharedResources themedResources, PhysLoggerHW HW, List<WizardQuantityConfigurationStep> addedSteps, WizardStep sendingMenu)
        {
            var stp = new AllPlotsLayoutSelectionStep("Select a preferred display layout", themedResources, addedSteps, HW);
            stp.DefaultPreviousStep = sendingMenu;
            return stp;
        }
    }
}
