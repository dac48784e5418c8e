/*
 * Lets the user pick a rotation sensor type from menu icons, then hands the actual setup to the
 * sub-step that was picked. When the step loads, a worker thread calls HW.begin, closes the busy
 * box and lays out two icons side by side. Only the encoder icon has a click handler, and it
 * navigates straight to the encoder step. Completion, hardware setup, the configured name and the
 * steps group type are all taken from the chosen sub-step.
 */
using JalnoNor.Forms;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath;
using JalnoNor.PhysLoggerMath.Quantity;
using SkiaSharp;
using System;
using System.Threading;

namespace JalnoNor.Wizard
{
    public class Rotatation_SensorTypeSelectionStep : WizardQuantityConfigurationStep
    {
        public override string BackText => "Cancel";
        public override string NextText => "";

        /// <summary>
        /// This stays null until an icon is clicked; UserSetupComplete, ConfigureHardware_Core and
        /// GetCompleteConfiguredName treat null as nothing configured.
        /// </summary>
        Rotation_SensorConfigurationStep selectedSensorConfigurationStep = null;
        RotaryEncoder_ChannelSelection_ConfigurationStep encoderConfigStep = null;

        public Rotatation_SensorTypeSelectionStep(SharedResources themedResources, string name, PhysLoggerHW HW) : base(themedResources, name, HW, QuantityOptions.Rotation)
        {
            Name = "Select a sensor type";

        }
        protected override void StepLoaded()
        {
            //connect to the board
            var waitBox = DXMessageBox.Build(SharedResources, DXMessageBox.Preset.Busy, "Please wait while PhysLogger sets up a couple of things", false).ShowDialog(true);
            (new Thread(() =>
            {
                HW.begin(false);
                waitBox.CloseDialog();
                BeginControls();
            })).Start();
        }
        void BeginControls()
        {
            var emulatorIcon = CreateMenuIcon(SharedResources, WizardQuantityConfigurationStep.QuantityOptions.RotaryEncoder);
            var compassIcon = CreateMenuIcon(SharedResources, WizardQuantityConfigurationStep.QuantityOptions.PhysCompass);

            AddDXControl(emulatorIcon);
            AddDXControl(compassIcon);
            DistributeHorizontally(emulatorIcon, compassIcon);
            CenterAllignCentersHorizontally(emulatorIcon, compassIcon);

            emulatorIcon.OnClick += (s, e) =>
            {
                // The encoder step is created only once, so later clicks return to the same
                // instance with its earlier choices. Setting its DefaultPreviousStep to this makes
                // its back button return here.
                if (encoderConfigStep == null)
                {
                    encoderConfigStep = new RotaryEncoder_ChannelSelection_ConfigurationStep(SharedResources, HW, this, DefaultPreviousStep);
                    encoderConfigStep.DefaultPreviousStep = this;
                }
                selectedSensorConfigurationStep = encoderConfigStep;
                WizardHost.GoToStep(encoderConfigStep);
            };
        }

        public override WizardStep GetNextStep()
        {
            // Moving forward happens only through the icon click handler, which calls
            // WizardHost.GoToStep.
            return null;
        }

        public override void NotifyStepRemoved()
        {
            selectedSensorConfigurationStep.NotifyStepRemoved();
        }
        public override LoggerTerminalQuantity ConfigureHardware_Core()
        {
            return selectedSensorConfigurationStep?.ConfigureHardware_Core();
        }

        /// <summary>
        /// This is false until a sub-step is chosen, and after that it is whatever the sub-step
        /// reports.
        /// </summary>
        public override bool UserSetupComplete
        {
            get
            {
                if (selectedSensorConfigurationStep == null) return false;
                return selectedSensorConfigurationStep.UserSetupComplete;
            }
        }

        public override Type CommonStepsGroupType => selectedSensorConfigurationStep.CommonStepsGroupType;

        public override string GetCompleteConfiguredName()
        {
            if (selectedSensorConfigurationStep != null)
                return selectedSensorConfigurationStep.GetCompleteConfiguredName();
            else return "";
        }
    }
}
