/*
 * Configures a gate sensor step that holds no settings of its own. The channel and the low and
 * high levels are read from and written to the previous step, while hardware configuration and the
 * completion flag are handed to the next step. Each hop casts to PhysGateConfigurationStep, so
 * both neighbouring steps must be of this type or derive from it, or the cast throws.
 */
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath.Quantity;
using System;

namespace JalnoNor.Wizard;
public class PhysGateConfigurationStep : Rotation_SensorConfigurationStep
{
    public PhysGateConfigurationStep(SharedResources themedResources, string name, PhysLoggerHW HW, WizardStep sender, WizardStep measureMenu) : base(themedResources, name, HW, WizardQuantityConfigurationStep.QuantityOptions.Presence, sender, measureMenu)
    {
        DefaultPreviousStep = sender;
    }

    public virtual LoggerTerminalQuantity SelectedChannel { get { return ((PhysGateConfigurationStep)DefaultPreviousStep).SelectedChannel; } }
    public virtual float LowLevel { get { return ((PhysGateConfigurationStep)DefaultPreviousStep).LowLevel; } set { ((PhysGateConfigurationStep)DefaultPreviousStep).LowLevel = value; } }
    public virtual float HighLevel { get { return ((PhysGateConfigurationStep)DefaultPreviousStep).HighLevel; } set { ((PhysGateConfigurationStep)DefaultPreviousStep).HighLevel = value; } }

    public override LoggerTerminalQuantity ConfigureHardware_Core()
    {
        return ((PhysGateConfigurationStep)DefaultNextStep).ConfigureHardware_Core();
    }

    public override bool UserSetupComplete { get { return ((PhysGateConfigurationStep)DefaultNextStep).UserSetupComplete; } set { ((PhysGateConfigurationStep)DefaultNextStep).UserSetupComplete = value; } }
    public override Type CommonStepsGroupType => typeof(PhysGateConfigurationStep);
}
