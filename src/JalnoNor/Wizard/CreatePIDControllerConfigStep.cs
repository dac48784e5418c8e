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
    /// Wizard step for a controller output: it makes the PID controller on the input chosen in the
    /// step before and hands the layout the setpoint slider.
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

        JalnoNor.Widgets.HorizontalSlider Slider;

        /// <summary>
        /// Configures the input step and this one off the UI thread, as ControlMenu does, and ends
        /// the wizard with the setpoint slider on a page.
        /// </summary>
        public override WizardStep GetNextStep()
        {
            UserSetupComplete = true;
            var input = (WizardQuantityConfigurationStep)DefaultPreviousStep;
            DXMessageBox waitBox = DXMessageBox.Build(SharedResources, DXMessageBox.Preset.Busy, "Please wait while PhysLogger is configured according to your requirements").ShowDialog(800);
            new System.Threading.Thread(() =>
            {
                input.ConfigureHardware();
                ConfigureHardware();
                waitBox.CloseDialog();
                WizardHost.BeginPhysLogger(HW, new AllWidgetsLayoutSetup(new List<WizardQuantityConfigurationStep> { input, this }));
            }).Start();
            return null;
        }

        /// <summary>
        /// The PID's dependencies: 0 the input, 1 the setpoint slider, 2 to 4 Kp, Ki and Kd from the
        /// PID's own defaults (set in its editor).
        /// </summary>
        public override LoggerTerminalQuantity ConfigureHardware_Core()
        {
            Slider = new JalnoNor.Widgets.HorizontalSlider("PID setpoint controller", SharedResources, HW, 0, 0, 400, 100);
            Slider.begin(null);
            Slider.TargetQuantity.Title = MultilingualText.Parse(SharedResources, "Setpoint");
            var pid = HW.MakeNewQuantity(ClassIDs.Defined.PID);
            pid.Visual.SetDefaults();
            pid.setDependency(0, ((WizardQuantityConfigurationStep)DefaultPreviousStep).MainQuantity);
            pid.setDependency(1, Slider.TargetQuantity);
            return pid;
        }

        public virtual List<JalnoNor.Widgets.IPhysLoggerWidget> GetWidgets()
        {
            return new List<JalnoNor.Widgets.IPhysLoggerWidget> { Slider };
        }
    }
}
