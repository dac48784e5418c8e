/*
 * Lets the user pick which output channel a constant output will drive, and checks that it is free
 * before moving on to range selection. PhysWattChannelSelector draws two PhysWatt tiles, marks a
 * channel occupied when a Usages entry starts with its name, and on a click records managed
 * quantity 0 or 3 as SelectedQuantity. The channel-selection step shows that selector, or a DAC
 * selector when no manager is given. It checks the choice against Usages again in GetNextStep and
 * forwards slider, range and hardware members to the range step built in its constructor.
 */
using JalnoNor.Forms;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Widgets;
using System;
using System.Linq;
using System.Windows.Forms;
using static JalnoNor.Wizard.WizardQuantityConfigurationStep;

namespace JalnoNor.Wizard
{
    public class PhysWattChannelSelector : OutputChannelSelector
    {
        public event EventHandler OnSelectionChanged;

        public LoggerTerminalQuantity PhysWattManager { get; private set; }
        public PhysWattChannelSelector(SharedResources themedResources, PhysLoggerHW HW, LoggerTerminalQuantity physWattManager) : base("physwatt channel selector", themedResources, new VisualState())
        {
            PhysWattManager = physWattManager;
            // Usages is read once here, so the Occupied labels and click checks reflect the state
            // when the selector was built. An entry matches when its first line is exactly
            // "PhysWatt A" or "PhysWatt B"; this is how ConfigurePhysWatt's "PhysWatt B\nDisabled
            // for Channel A" entry marks B as taken.
            string item0 = physWattManager.Usages.Find(u => u.Split('\n')[0] == "PhysWatt A");
            string item1 = physWattManager.Usages.Find(u => u.Split('\n')[0] == "PhysWatt B");

            // Declared before channel A so that A's click handler can reset B's look; it is
            // assigned below, before any click can fire.
            RectangularPatch channelB = null;

            var channelA = themedResources.MakeMenuIcon("PhysWatt_Channel_Unselected");
            channelA.VisualStates.SetText("PhysWatt A" + (item0 != null ? "\nOccupied" : ""));
            channelA.VisualStates.MouseHoverState.Image = themedResources.GetDXImage("PhysWatt_Channel_Hover");
            channelA.VisualStates.CurrentVisualState.BorderThickness = 0f;
            channelA.VisualStates.NormalVisualState.BorderThickness = 0f;
            channelA.VisualStates.MouseDownState.BorderThickness = 0f;
            channelA.VisualStates.MouseHoverState.BorderThickness = 1f;
            channelA.VisualStates.SetRadius(CurrentVisualState.Radius);
            channelA.OnClick += delegate (object s, MouseEventArgs e)
            {
                // An occupied channel shows the entry that holds it and leaves the current
                // selection unchanged.
                if (item0 != null)
                {
                    Forms.DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error).SetTitle("Cannot use channel A").SetMessage("This channel is already being used as:\n" + item0).AddButton("OK", DXMessageBox.ButtonStyle.OK, true).ShowDialog();
                    return;
                }

                // Selecting A gives it a thick border and the selected image and returns B to its
                // unselected look, so at most one tile appears selected.
                channelA.VisualStates.SetBorderThickness(2f);

                channelA.VisualStates.SetImage(themedResources.GetDXImage("PhysWatt_Channel_Selected"));
                channelB.VisualStates.SetImage(themedResources.GetDXImage("PhysWatt_Channel_Unselected"));
                channelB.VisualStates.NormalVisualState.BorderThickness = 0f;
                channelB.VisualStates.MouseHoverState.BorderThickness = 1f;
                channelB.VisualStates.NormalVisualState.BorderThickness = 0f;
                channelB.VisualStates.MouseDownState.BorderThickness = 0f;
                channelB.VisualStates.CurrentVisualState.BorderThickness = 0f;

                // Channel A maps to managed quantity 0, which ConfigurePhysWatt and GetNextStep
                // test to tell A from B.
                SelectedQuantity = PhysWattManager.GetManagedQuantities()[0];
                Selection = "PhysWatt A";
            };


            channelB = themedResources.MakeMenuIcon("PhysWatt_Channel_Unselected");
            channelB.VisualStates.SetText("PhysWatt B" + (item1 != null ? "\nOccupied" : ""));
            channelB.VisualStates.MouseHoverState.Image = themedResources.GetDXImage("PhysWatt_Channel_Hover");
            channelB.VisualStates.CurrentVisualState.BorderThickness = 0f;
            channelB.VisualStates.NormalVisualState.BorderThickness = 0f;
            channelB.VisualStates.MouseDownState.BorderThickness = 0f;
            channelB.VisualStates.MouseHoverState.BorderThickness = 1f;
            channelB.VisualStates.SetRadius(CurrentVisualState.Radius);
            channelB.OnClick += delegate (object s, MouseEventArgs e)
            {
                if (item1 != null)
                {
                    Forms.DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error).SetTitle("Cannot use channel B").SetMessage("This channel is already being used as:\n" + item1).AddButton("OK", DXMessageBox.ButtonStyle.OK, true).ShowDialog();
                    return;
                }

                channelB.VisualStates.SetBorderThickness(2f);

                channelB.VisualStates.SetImage(themedResources.GetDXImage("PhysWatt_Channel_Selected"));
                channelA.VisualStates.SetImage(themedResources.GetDXImage("PhysWatt_Channel_Unselected"));
                channelA.VisualStates.NormalVisualState.BorderThickness = 0f;
                channelA.VisualStates.MouseHoverState.BorderThickness = 1f;
                channelA.VisualStates.NormalVisualState.BorderThickness = 0f;
                channelA.VisualStates.MouseDownState.BorderThickness = 0f;
                channelA.VisualStates.CurrentVisualState.BorderThickness = 0f;

                // Channel B maps to managed quantity 3, the quantity GetNextStep compares against
                // to pick the "B" label.
                SelectedQuantity = PhysWattManager.GetManagedQuantities()[3];
                Selection = "PhysWatt B";
            };

            // The selector is sized to hold both tiles side by side before they are added.
            VisualStates.SetSize(channelA.Width + channelB.Width + 60, Math.Max(channelA.Height, channelB.Height));
            this.AddDXControl(channelA);
            this.AddDXControl(channelB);
            DistributeHorizontally(channelA, channelB);
        }
    }

    /// <summary>
    /// The range, slider and default-output properties are pass-throughs: their values live on the
    /// range step held in DefaultNextStep, so both steps read the same numbers.
    /// </summary>
    public class PhysWatt_ConstantOutput_ChannelSelection_ConfigStep : OutputVCP_Constant_ConfigStep
    {
        OutputChannelSelector selector;
        /// <summary>
        /// Each pass-through casts DefaultNextStep to OutputVCP_Constant_ConfigStep, so these
        /// members rely on DefaultNextStep still holding the range step built in the constructor.
        /// </summary>
        public override UserControlledQuantityDXControl Slider { get => ((OutputVCP_Constant_ConfigStep)DefaultNextStep).Slider; set => ((OutputVCP_Constant_ConfigStep)DefaultNextStep).Slider = value; }
        public override LoggerTerminalQuantity SelectedOutputChannel
        {
            // Requires StepLoaded to have run first, since that is where the selector is created.
            get => selector.SelectedQuantity;
        }
        public override float SelectedRangeMax { get => ((OutputVCP_Constant_ConfigStep)DefaultNextStep).SelectedRangeMax; set => ((OutputVCP_Constant_ConfigStep)DefaultNextStep).SelectedRangeMax = value; }
        public override float SelectedRangeMin { get => ((OutputVCP_Constant_ConfigStep)DefaultNextStep).SelectedRangeMin; set => ((OutputVCP_Constant_ConfigStep)DefaultNextStep).SelectedRangeMin = value; }
        public override float SelectedDefaultOutput { get => ((OutputVCP_Constant_ConfigStep)DefaultNextStep).SelectedDefaultOutput; set => ((OutputVCP_Constant_ConfigStep)DefaultNextStep).SelectedDefaultOutput = value; }

        public PhysWatt_ConstantOutput_ChannelSelection_ConfigStep(SharedResources themedResources, PhysLoggerHW HW, WizardStep sender, WizardStep measureMenu, LoggerTerminalQuantity PhysWattManager, QuantityOptions PhysWattOutputType) : base(themedResources, "Select a channel", HW, sender, measureMenu, PhysWattManager, PhysWattOutputType)
        {
            // The range step receives the same manager and output type, with this step as its
            // sender.
            DefaultNextStep = new PhysWatt_ConstantOutput_RangeSelection_ConfigStep(SharedResources, HW, this, measureMenu, PhysWattManager, PhysWattOutputType);
        }


        public override LoggerTerminalQuantity ConfigureHardware_Core() => ((OutputVCP_Constant_ConfigStep)DefaultNextStep).ConfigureHardware_Core();
        public override bool UserSetupComplete { get => ((WizardQuantityConfigurationStep)DefaultNextStep).UserSetupComplete; }

        protected override void StepLoaded()
        {
            // With no PhysWatt manager the DAC channels are offered instead, and
            // GetConfiguredNamePart then adds no mode suffix.
            if (PhysWattManager == null)
                selector = new DACChannelSelector(SharedResources, HW);
            else
                selector = new PhysWattChannelSelector(SharedResources, HW, PhysWattManager);

            // The cast requires whichever selector was built above to also be a DXControl.
            AddDXControl((DXControl)selector);

            CenterAllignCentersHorizontally(new DXControl[] { selector });
            DistributeHorizontally(new DXControl[] { selector });
        }

        public override WizardStep GetNextStep()
        {
            // With nothing chosen yet, an error is shown and null is returned instead of the range
            // step.
            if (selector.SelectedQuantity == null)
            {
                Forms.DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error).SetTitle("Can't continue").SetMessage("Kindly select an output channel first").AddButton("OK", DXMessageBox.ButtonStyle.OK, true).ShowDialog();
                return null;
            }

            if (PhysWattManager != null)
            {
                // Two or more entries means both channels are taken, for example after a channel-A
                // dual or high-range configuration, which adds the name plus the "PhysWatt B"
                // entry.
                if (PhysWattManager.Usages.Count >= 2)
                {
                    DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error).SetTitle("Can't continue").SetMessage("Both channels of PhysWatt are being used somewhere else:\n" + string.Join("\n", PhysWattManager.Usages.Select(u => " > " + u.Replace("\n", " ")))).AddButton("Select another channel", DXMessageBox.ButtonStyle.OK, true).ShowDialog();
                    return null;
                }
                else if (PhysWattManager.Usages.Count == 1)
                {
                    // With one entry, only the selected channel is checked, so an entry starting
                    // with "PhysWatt A" still lets B through. This repeats the selector's click
                    // check against the current Usages, which may have changed since the tiles
                    // were built.
                    string thisChannel = "A";
                    if (SelectedOutputChannel == PhysWattManager.GetManagedQuantities()[3])
                        thisChannel = "B";

                    string item = PhysWattManager.Usages.Find(u => u.Split('\n')[0] == "PhysWatt " + thisChannel);

                    if (item != null)
                    {
                        DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error).SetTitle("Can't continue").SetMessage("This channel is being used somewhere else:\n" + item).AddButton("Select another channel", DXMessageBox.ButtonStyle.OK, true).ShowDialog();
                        return null;
                    }
                }
            }

            // Zero entries, or no manager at all, skips the checks.
            return DefaultNextStep;
        }

        public override void NotifyStepRemoved()
        {
            // Removal is passed on to the range step.
            DefaultNextStep.NotifyOnRemoved();
        }

        public override string GetConfiguredNamePart()
        {
            if (PhysWattManager == null)
                return selector.Selection;

            // Voltage gives CV and current gives CC; any other output type falls through to CP.
            if (PhysWattOutputType == QuantityOptions.Voltage)
                return selector.Selection + "\nMode: CV";
            else if (PhysWattOutputType == QuantityOptions.Current)
                return selector.Selection + "\nMode: CC";
            else
                return selector.Selection + "\nMode: CP";
        }
    }
}
