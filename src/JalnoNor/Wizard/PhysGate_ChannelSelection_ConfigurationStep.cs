/*
 * Three chained wizard steps calibrate a light gate on one analog input. This step picks the
 * channel and checks who else uses it, the FindLow step records the reading with the gate clear,
 * and the FindHigh step records the reading with the gate blocked. The FindHigh step then builds
 * the PhysGate quantity with a threshold halfway between the two readings. Each step constructs
 * the step after it, so the whole chain exists once this step is created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using JalnoNor.Controls.Quantity;
using JalnoNor.Forms;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Widgets;

namespace JalnoNor.Wizard
{
    /// <summary>
    /// First step of the chain: lets the user pick the analog channel and shows the picked name in
    /// a label beside the selector.
    /// </summary>
    public class PhysGate_ChannelSelection_ConfigurationStep : PhysGateConfigurationStep
    {
        AnalogInputChannelSelector analogChannelSelector;
        DXControl SelectedLabel;
        public override string BackText { get => "Cancel"; }
        public override string NextText { get => "Next"; }
        /// <summary>
        /// The selector's current quantity, or null until the user picks a channel; GetNextStep
        /// refuses to continue while it is null.
        /// </summary>
        public override LoggerTerminalQuantity SelectedChannel => analogChannelSelector.SelectedQuantity;
        public PhysGate_ChannelSelection_ConfigurationStep(SharedResources themedResources, PhysLoggerHW HW, WizardStep sender, WizardStep measureMenu) : base(themedResources, "PhysGate channel", HW, sender, measureMenu)
        {
            // Builds the FindLow step now, and that constructor in turn builds the FindHigh step,
            // with measureMenu as the final destination.
            DefaultNextStep = new PhysGate_FindLow_ConfigurationStep(SharedResources, HW, this, measureMenu);
        }

        /// <summary>
        /// Forwards to the next step's override; the shown PhysGate quantity itself is built in the
        /// FindHigh step's ConfigureHardware_Core.
        /// </summary>
        public override LoggerTerminalQuantity ConfigureHardware_Core()
        {
            return ((PhysGateConfigurationStep)DefaultNextStep).ConfigureHardware_Core();
        }

        protected override void StepLoaded()
        {
            // The label starts as "Select a channel" and is overwritten with the selector's
            // Selection text on each change, so GetConfiguredNamePart reads its name from here.
            SelectedLabel = new RectangularPatch("selected", SharedResources, new VisualState()
            {
                Height = 40,
                Width = Width - 350,
                Text = new DXString(SharedResources, "", 10)
                {
                    Text = "Select a channel",
                    DXFont = SharedResources.GetSharedFont(26, "ARIAL")
                }
            });

            analogChannelSelector = new AnalogInputChannelSelector(SharedResources, 0, 0, HW);
            analogChannelSelector.OnSelectionChanged += delegate
            {
                SelectedLabel.VisualStates.SetText(analogChannelSelector.Selection);
            };
            analogChannelSelector.OnSelectionChanged += delegate
            {
                SelectedLabel.VisualStates.SetText(analogChannelSelector.Selection);
            };

            AddDXControl(SelectedLabel);
            AddDXControl(analogChannelSelector);

            DistributeHorizontally(SelectedLabel, analogChannelSelector);
            CenterAllignCentersVertically(SelectedLabel, analogChannelSelector);
        }

        public override WizardStep GetNextStep()
        {
            // Blocks navigation with an error box and returns null so the wizard stays on this
            // step.
            if (analogChannelSelector.SelectedQuantity == null)
            {
                DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error)
                    .SetTitle("Can't continue")
                    .SetMessage("Kindly select the channel where you have connected the PhysGate.")
                    .AddButton("OK", DXMessageBox.ButtonStyle.OK)
                    .ShowDialog();
                return null;
            }
            else if (analogChannelSelector.SelectedQuantity.Usages.Count > 0)
            {
                // A channel with existing Usages entries needs explicit consent: "Select another
                // channel" only closes the box, while "Use at both places" navigates straight to
                // the next step from the callback, which is why null is still returned.
                DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error)
                    .SetTitle("Can't continue")
                    .SetMessage("This input channel is being used some where else. It might conflict with the previous settings:\n" + String.Join("\n", analogChannelSelector.SelectedQuantity.Usages.Select(u => " > " + u.Replace("\n", " "))))
                    .AddButton("Select another channel", DXMessageBox.ButtonStyle.OK)
                    .AddButton("Use at both places", DXMessageBox.ButtonStyle.Cancel, () =>
                    {
                        WizardHost.GoToStep(DefaultNextStep);
                    })
                    .ShowDialog();
                return null;
            }
            return DefaultNextStep;
        }

        public override void NotifyStepRemoved()
        {
            analogChannelSelector.SelectedQuantity.Usages.Remove(GetCompleteConfiguredName());
        }

        /// <summary>
        /// Joins "PhysGate" and the label text with a line break, e.g. "PhysGate\r\n" plus the
        /// selected channel name; this text is what is added to or removed from the channel's
        /// Usages list.
        /// </summary>
        public override string GetConfiguredNamePart()
        {
            return "PhysGate\r\n" + SelectedLabel.VisualStates.CurrentVisualState.Text.Text;
        }
    }
}
