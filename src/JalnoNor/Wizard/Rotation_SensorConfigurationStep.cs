/*
 * Serves as a rotation sensor step that keeps the step which opened it as its previous step and
 * uses that step's name as the back button text.
 */
using JalnoNor.Forms;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath;
using JalnoNor.PhysLoggerMath.Quantity;
using SkiaSharp;

namespace JalnoNor.Wizard
{
    public class Rotation_SensorConfigurationStep : WizardQuantityConfigurationStep
    {
        public override string BackText => DefaultPreviousStep.Name;

        public Rotation_SensorConfigurationStep(SharedResources themedResources, string name, PhysLoggerHW HW, QuantityOptions option, WizardStep sender, WizardStep measureMenu) : base(themedResources, name, HW, option)
        {
            DefaultPreviousStep = sender;
        }
    }
}
