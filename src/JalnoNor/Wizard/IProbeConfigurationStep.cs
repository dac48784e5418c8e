/*
 * Wizard step that sets up a current probe on an analog input. Loading the step starts the
 * hardware on a worker thread and then builds the channel selector, a label that mirrors the
 * selected channel, and a list of probe ranges. GetNextStep checks that a channel and a range are
 * chosen and warns if the channel is already in use. ConfigureHardware_Core then sets the input's
 * range and makes a converted current quantity that depends on the input. It also records this
 * step in the input's Usages, and NotifyStepRemoved takes that record out again. The shared state
 * is selectedRange, an index into rangeOptions, and the label text used in the configured name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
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
    public class IProbeConfigurationStep : WizardQuantityConfigurationStep
    {
        DXControl rangeL = null;
        DXControl SelectedLabel = null;
        DXSelectionListBox rangeSelector = null;
        AnalogInputChannelSelector analogChannelSelector = null;
        public override string BackText => "Cancel";
        public override string NextText => "Setup";
        /// <summary>
        /// -1 means no range has been picked yet. The list items' handlers set it to an index into
        /// rangeOptions.
        /// </summary>
        int selectedRange = -1;
        String[] rangeOptions = new String[] {
            "10 A (10mA resolution)",
            "1 A (1mA resolution)"
        };
        float[] rProbeRanges = new float[] { 
            10e3f
        };
        public IProbeConfigurationStep(SharedResources themedResources, string name, PhysLoggerHW HW) : base(themedResources, name, HW, QuantityOptions.Current)
        {
        }

        protected override void StepLoaded()
        {
            // The busy box stays open until HW.begin returns on the worker thread. BeginControls
            // then runs on that same thread.
            DXMessageBox waitBox = DXMessageBox.Build(SharedResources, DXMessageBox.Preset.Busy, "Please wait while PhysLogger sets up a couple of things", false).ShowDialog(true);
            new Thread(new ThreadStart(() => {
                HW.begin(); //<--configures the dc adc2
                waitBox.CloseDialog(); //<--stop and close the message box that has been waiting until HW.begin() has finished
                BeginControls();
            })).Start();
        }
        void BeginControls()
        {
            Name = "Select a channel for the I Probe";
            analogChannelSelector = new AnalogInputChannelSelector(SharedResources, Width - 300, 0, HW);
            SelectedLabel = new RectangularPatch("selected", SharedResources, new VisualState() { Height = 40, Width = 400, Text = new DXString(SharedResources, "", 10, false) { Text = "Select a channel", DXFont = SharedResources.GetSharedFont(26, "ARIAL") } });
            rangeL = new RectangularPatch("range label", SharedResources, new VisualState() { Top = SelectedLabel.Bottom + 50, Width = SelectedLabel.Width, Height = 30, Text = new DXString(SharedResources, "", 10, false) { Text = "I Probe Range", DXFont = SharedResources.GetSharedFont(18, "ARIAL") } });
            rangeSelector = new DXSelectionListBox("range selector", SharedResources, 0, rangeL.Bottom + 5, rangeL.Width, 100, 24, true);

            for (int i = 0; i < rangeOptions.Length; i++)
            {
#pragma warning disable CS8604 // Possible null reference argument.
                var lb = rangeSelector.AddItem(rangeOptions[i], null, false, null, RectangularPatch.ContentAllignment.Center_ImageOnLeft, 15);
#pragma warning restore CS8604 // Possible null reference argument.

                // Each handler needs its own copy of i. The loop variable is shared by all
                // iterations, so without the copy every handler would read its final value, 2.
                int finalI = i;
                lb.OnSelectedChanged += (s, e) => {
                    // Only a selection sets the value; deselecting an item leaves the last choice
                    // in place.
                    if (lb.Selected) selectedRange = finalI;
                };
            }

            // The label text is later read by GetConfiguredNamePart, so it must track the
            // selection.
            analogChannelSelector.OnSelectionChanged += (s,e)=> {
                SelectedLabel.VisualStates.SetText(analogChannelSelector.Selection);
            };
            AddDXControl(SelectedLabel);
            AddDXControl(rangeL);
            AddDXControl(rangeSelector);
            AddDXControl(analogChannelSelector);

            // The order matters: the range label is placed last, 10 units above the selector,
            // after DistributeVertically has moved the selector.
            LeftAllignCentersVertically(-200, SelectedLabel, rangeSelector, rangeL);
            DistributeVertically(SelectedLabel, rangeSelector);
            rangeL.VisualStates.SetTop(rangeSelector.Top - rangeL.Height - 10);

        }

        public override WizardStep GetNextStep()
        {
            // The checks run in order, channel then range then usage conflicts, and each failure
            // shows an error and stays on this step by returning null.
            if (analogChannelSelector.SelectedQuantity == null)
            {
                DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error, false).SetTitle("Can't continue", false).SetMessage("Kindly select an input channel first.", false).AddButton("OK", DXMessageBox.ButtonStyle.OK).ShowDialog(800);
                return null;
            }
            if (selectedRange < 0)
            {
                DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error, false).SetTitle("Can't continue", false).SetMessage("Kindly select an I Probe range as well. You can change it later if it does not suite the current you want to measure", false).AddButton("OK", DXMessageBox.ButtonStyle.OK).ShowDialog(800);
                return null;
            }
            // For a channel already in use, this returns null either way. The "Use at both places"
            // callback marks the step complete and moves the host straight to DefaultNextStep.
            if(analogChannelSelector.SelectedQuantity.Usages.Count > 0)
            {
                DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error, false).SetTitle("Can't continue", false).SetMessage("This input channel is being used some where else. It might conflict with the previous settings:\n" + String.Join("\n",analogChannelSelector.SelectedQuantity.Usages.Select(u=>" > "+ u.Replace("\n"," "))), false).AddButton("Select another channel", DXMessageBox.ButtonStyle.OK).AddButton("Use at both places", DXMessageBox.ButtonStyle.Cancel, ()=> {
                    UserSetupComplete = true;
                    WizardHost.GoToStep(DefaultNextStep);
                }).ShowDialog(800);
                return null;
            }
            UserSetupComplete = true;
            return DefaultNextStep; //<-which is the measure step
        }

        public override LoggerTerminalQuantity ConfigureHardware_Core()
        {
            var inputQuantity = analogChannelSelector.SelectedQuantity;

            // Range index 0 (10 A) maps to "1" and index 1 (1 A) maps to "2".
            inputQuantity.setPropertyValue("sr", selectedRange == 0?"1":"2");//Voltage range adjusted to enable correct reading of the current by the output stage of Probe
            var newResultQuantity = HW.MakeNewQuantity(ClassIDs.Defined.IProbeConvertedQuantity); //creates a new vector that will contain the converted readings
            newResultQuantity.setDependency(0, inputQuantity);
            newResultQuantity.setDependency(1, 10f);                   //current = voltage/resistance,     here resistance = 10

            // This runs after the range line above and sets "sr" to the same range-dependent
            // value, so the earlier value stays.
            analogChannelSelector.SelectedQuantity.setPropertyValue("sr", selectedRange == 0?"1":"2");//sets the gain of the ADC channel (as connncted to the Ammeter) for the selected range
            // NotifyStepRemoved removes the entry by the configured name, so it is removed only if
            // the name is still the same string then.
            analogChannelSelector.SelectedQuantity.Usages.Add(this.GetCompleteConfiguredName()); //so that people know that this has been  'used'/'reserved'
            newResultQuantity.Title = MultilingualText.Parse(SharedResources, "Current");
            // Index 0 gives amperes and index 1 gives milliamperes.
            newResultQuantity.Unit = UnitCollection.Create(UnitCollection.UnitTypesEnum.current, selectedRange == 0 ? "A" : "mA");
            newResultQuantity.Symbol = "I";
            // The visual gets the raw input, the chosen range text and all options.
            newResultQuantity.Visual = new IProbeVisualGenerator(SharedResources, newResultQuantity, inputQuantity,rangeOptions[selectedRange], rangeOptions);

            HW.NotifyUIStateChanged();
            return newResultQuantity;
        }

        public override void NotifyStepRemoved()
        {
            analogChannelSelector.SelectedQuantity.Usages.Remove(this.GetCompleteConfiguredName());
        }
        public override string GetConfiguredNamePart()
        {
            // Gives the channel label text and the range text joined by CRLF, and an empty string
            // until setup is complete.
            if (UserSetupComplete)
                return SelectedLabel.VisualStates.CurrentVisualState.Text.Text + "\r\n" + rangeOptions[selectedRange];
            else
                return "";
        }
    }
}
