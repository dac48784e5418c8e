/*
 * Shows the first output-wizard screen, which offers a constant output or a function-generator
 * output, and hands later questions to whichever step the user clicks. On load it starts the
 * hardware on a background thread behind a busy dialog, then builds the two tiles. Each tile
 * creates its step once, caches it, points its back target here and navigates to it. Widgets,
 * hardware configuration, completion state, group type and names all forward to the step chosen by
 * the last click.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using JalnoNor;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.Forms;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Widgets;
using JalnoNor.Wizard;

namespace JalnoNor.Wizard
{
    public class OutputVCPTypeSelectionStep : WizardQuantityConfigurationStep, IOutputConfigurationInfo
    {
        public LoggerTerminalQuantity PhysWattManager { get; protected set; }
        public QuantityOptions PhysWattOutputType { get; protected set; } = QuantityOptions.Voltage;

        OutputVCPConfigurationStep selectedOutputConfigStep;
        OutputVCP_Constant_ConfigStep constantVoltageConfigStep;
        OutputVCP_FunctionGenerator_ChannelSelection_ConfigStep functionConfigStep;

        /// <summary>
        /// The base receives physWattOutputType as its quantity option, which BeginControls reads
        /// to label the constant tile. The manager may be null, in which case the constant-output
        /// channel step offers DAC channels instead.
        /// </summary>
        public OutputVCPTypeSelectionStep(SharedResources themedResources, string name, LoggerTerminalQuantity physWattManager, QuantityOptions physWattOutputType, PhysLoggerHW HW) : base(themedResources, name, HW, physWattOutputType)
        {
            Name = "I would like to ouput";
            PhysWattManager = physWattManager;
            PhysWattOutputType = physWattOutputType;
        }

        public override string BackText
        {
            get => "Cancel";
        }

        public override string NextText
        {
            get => "";
        }

        protected override void StepLoaded()
        {
            // The dialog returned here is closed by the worker thread once HW.begin returns.
            DXMessageBox waitBox = DXMessageBox.Build(SharedResources, DXMessageBox.Preset.Busy, "Please wait while PhysLogger sets up a couple of things").ShowDialog(true);

            // BeginControls runs on this worker thread, after the hardware has started rather than
            // on the thread that loaded the step, so the tiles are only added once HW.begin
            // completes.
            new System.Threading.Thread(() =>
            {
                HW.begin(false);
                waitBox.CloseDialog();
                BeginControls();
            }).Start();
        }

        void BeginControls()
        {
            QuantityOptionControl constantVoltageControl = WizardQuantityConfigurationStep.CreateMenuIcon(SharedResources, QuantityOptions.ConstantValue);
            if (QuantityOption == QuantityOptions.Voltage) constantVoltageControl.VisualStates.SetText("Constant Voltage");
            else if (QuantityOption == QuantityOptions.Current) constantVoltageControl.VisualStates.SetText("Constant Current");
            else if (QuantityOption == QuantityOptions.Power) constantVoltageControl.VisualStates.SetText("Constant Power");

            QuantityOptionControl functionControl = WizardQuantityConfigurationStep.CreateMenuIcon(SharedResources, QuantityOptions.FunctionValue);

            constantVoltageControl.VisualStates.SetRadius(10);
            functionControl.VisualStates.SetRadius(10);

            AddDXControl(constantVoltageControl);
            AddDXControl(functionControl);

            DistributeHorizontally(new DXControl[] { constantVoltageControl, functionControl });
            CenterAllignCentersHorizontally(new DXControl[] { constantVoltageControl, functionControl });

            constantVoltageControl.OnClick += (s, e) =>
            {
                // Created on the first click and reused afterwards, so a second click returns to
                // the same step object and the range step it created.
                if (constantVoltageConfigStep == null)
                    constantVoltageConfigStep = new PhysWatt_ConstantOutput_ChannelSelection_ConfigStep(SharedResources, HW, this, DefaultPreviousStep, PhysWattManager, PhysWattOutputType);

                selectedOutputConfigStep = constantVoltageConfigStep;

                // The back target is reset to this screen on every click, whichever tile was used.
                selectedOutputConfigStep.DefaultPreviousStep = this;
                WizardHost.GoToStep(selectedOutputConfigStep);
            };

            functionControl.OnClick += (s, e) =>
            {
                if (functionConfigStep == null)
                    functionConfigStep = new OutputVCP_FunctionGenerator_ChannelSelection_ConfigStep(SharedResources, HW, this, DefaultPreviousStep, PhysWattManager, PhysWattOutputType);


                selectedOutputConfigStep = functionConfigStep;

                selectedOutputConfigStep.DefaultPreviousStep = this;
                WizardHost.GoToStep(selectedOutputConfigStep);
            };

        }

        /// <summary>
        /// Next has no target here; navigation happens only in the tile click handlers.
        /// </summary>
        public override WizardStep GetNextStep()
        {
            return null;
        }

        public override void NotifyStepRemoved()
        {
            selectedOutputConfigStep.NotifyStepRemoved();
        }

        public List<IPhysLoggerWidget> GetWidgets()
        {
            return selectedOutputConfigStep.GetWidgets();
        }

        /// <summary>
        /// Yields null until a tile has been clicked.
        /// </summary>
        public override LoggerTerminalQuantity ConfigureHardware_Core() => selectedOutputConfigStep?.ConfigureHardware_Core();

        /// <summary>
        /// Reports incomplete until a tile has been clicked, then mirrors the chosen step.
        /// </summary>
        public override bool UserSetupComplete { get => selectedOutputConfigStep == null ? false : selectedOutputConfigStep.UserSetupComplete; }
        public override Type CommonStepsGroupType => selectedOutputConfigStep.CommonStepsGroupType;

        public override string GetCompleteConfiguredName() => selectedOutputConfigStep == null ? "" : selectedOutputConfigStep.GetCompleteConfiguredName();

    }
}
