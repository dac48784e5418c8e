/*
 * Sets up a resistance measurement from an R probe, where the user picks an analog input channel
 * and a probe range. When the step loads, a worker thread calls HW.begin, closes the busy box and
 * then builds the controls. Picking a channel copies its name into a label, and picking a range
 * stores its index in selectedRange. GetNextStep checks both choices and any existing usages of
 * the channel before it sets UserSetupComplete. ConfigureHardware_Core then builds a chain of
 * quantities on the channel that ends in the resistance, and records this step's name in the
 * channel's Usages, which NotifyStepRemoved takes out again.
 */
using JalnoNor.Controls;
using JalnoNor.Forms;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath;
using JalnoNor.PhysLoggerMath.Quantity;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JalnoNor.Controls.Quantity;

namespace JalnoNor.Wizard
{
    public class RProbeConfigurationStep : WizardQuantityConfigurationStep
    {
        DXControl rangeL, SelectedLabel;      
        DXSelectionListBox rangeSelector;
        AnalogInputChannelSelector analogChannelSelector;

        public override string BackText => "Cancel";
        public override string NextText => "Setup";
        /// <summary>
        /// A value of -1 means no range is chosen yet. GetNextStep will not continue while it is
        /// negative, because ConfigureHardware_Core and GetConfiguredNamePart use it as an index
        /// into rangeOptions.
        /// </summary>
        int selectedRange = -1;
        /// <summary>
        /// Each entry becomes one item in the range list, and the item's position is the index
        /// stored in selectedRange.
        /// </summary>
        string[] rangeOptions = new string[] { "50 kΩ" };
        float[] rProbeRanges = new float[] { 10000 };
        public RProbeConfigurationStep(SharedResources themedResources, string name, PhysLoggerHW HW) : 
            base(themedResources, name, HW, QuantityOptions.Resistance)
        {

        }
        protected override void StepLoaded()
        {
            //connect to the board
            var waitBox = DXMessageBox.Build(SharedResources, DXMessageBox.Preset.Busy, "Please wait while PhysLogger sets up a couple of things", false).ShowDialog(true);
            (new Thread(() =>
            {
                // This runs on the worker thread and returns before the busy box closes and the
                // controls are built, so none of the selectors exist until begin has finished.
                HW.begin(false);
                waitBox.CloseDialog();
                BeginControls();
            })).Start();
        }
        void BeginControls()
        {
            Name = "Select a channel for the R Probe";

            //analog selector
            analogChannelSelector = new AnalogInputChannelSelector(SharedResources,
               Width - 300, 0, HW);

            //label for funciton selector
            SelectedLabel = new RectangularPatch("selected", SharedResources, new VisualState()
            {
                Height = 40,
                Width = 200,
                Text = new DXString(SharedResources, "", 10)
                {
                    Text = "Select a channel",
                    DXFont = SharedResources.GetSharedFont(26, "ARIAL"),

                }
            });

            //ragnge label
            rangeL = new RectangularPatch("range label", SharedResources, new VisualState
            {
                Top = SelectedLabel.Bottom + 50,
                Width = SelectedLabel.Width,
                Height = 30,
                Text = new DXString(SharedResources, "", 10)
                {
                    Text = "R Probe Range",
                    DXFont = SharedResources.GetSharedFont(18, "ARIAL"),
                }
            });
            rangeSelector = new DXSelectionListBox("range selector", SharedResources,
                0, rangeL.Bottom +5, rangeL.Width, 100, 24, true);
            for (int i = 0; i < rangeOptions.Length; i++)
            {
                var lb = rangeSelector.AddItem(rangeOptions[i], null, false, null, RectangularPatch.ContentAllignment.Center_ImageOnLeft, 15);
                // C# for-loop variables are shared by every closure, so without this copy each
                // handler would see rangeOptions.Length. With it, clicking the second item sets
                // selectedRange to 1.
                int finalI = i;
                lb.OnSelectedChanged += (s,e)=> 
                {
                    // Only a newly selected item writes the index; unselecting an item leaves
                    // selectedRange as it was.
                    if(lb.Selected) selectedRange = finalI;
                };
            }

            //event handling            
            analogChannelSelector.OnSelectionChanged += (s, e) =>
            {
                // GetConfiguredNamePart later reads this label text, so the label must keep
                // holding the chosen channel's name.
                SelectedLabel.VisualStates.SetText(analogChannelSelector.Selection);
            };
            //AddControl
            AddDXControl(SelectedLabel);
            AddDXControl(rangeL);
            AddDXControl(rangeSelector);
            AddDXControl(analogChannelSelector);

            //Allignment
            LeftAllignCentersVertically(100, SelectedLabel, rangeSelector, rangeL);
            // After distributing, rangeL is placed by hand 10 units above rangeSelector, because
            // it is not one of the distributed controls.
            DistributeVertically(SelectedLabel, rangeSelector);
            rangeL.VisualStates.SetTop(rangeSelector.Top - rangeL.Height - 10, true);
        }
        public override WizardStep GetNextStep()
        {
            // Three checks run in order: channel, range, then whether the channel is already in
            // use. Each failed check shows an error and returns null instead of a step.
            if (analogChannelSelector.SelectedQuantity == null)
            {
                DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error, false)
                    .SetTitle("Can't continue", false)
                    .SetMessage("Kindly select an input channel first.", false)
                    .AddButton("OK", DXMessageBox.ButtonStyle.OK)
                    .ShowDialog();
                return null;
            }
            else if (selectedRange < 0)
            {
                DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error, false)
                    .SetTitle("Can't continue", false)
                    .SetMessage("Kindly select an R Probe range as well. You can change it later if it does not suite the resistance you want to measure", false)
                    .AddButton("OK", DXMessageBox.ButtonStyle.OK)
                    .ShowDialog();
                return null;
            }
            else if(analogChannelSelector.SelectedQuantity.Usages.Count > 0)
            {
                DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error, false)
                    .SetTitle("Can't continue", false)
                    .SetMessage("This input channel is being used some where else. It might conflict with the previous settings:\n" +
                    string.Join("\n", analogChannelSelector.SelectedQuantity.Usages.Select(u => " > " + u.Replace('\n',' '))), false)
                    .AddButton("Select another channel", DXMessageBox.ButtonStyle.OK)
                    .AddButton("Use at both places", DXMessageBox.ButtonStyle.Cancel, () =>
                    {
                        // GetNextStep has already returned null by the time this button runs, so
                        // the step marks itself complete and moves on through WizardHost itself.
                        UserSetupComplete = true;
                        WizardHost.GoToStep(DefaultNextStep);

                    })
                    .ShowDialog();
                return null;
            }
            else
            {
                UserSetupComplete = true;
                return DefaultNextStep;
            }
        }

        /// <summary>
        /// Rx is r_ref divided by ref_seg, where r_ref is the channel reading scaled by 7500. If
        /// the Range quantities pass in-range readings through unchanged, a reading of 0.62 gives
        /// r_ref = 4650, ref_seg = 0.62 and Rx = 7500.
        /// </summary>
        public override LoggerTerminalQuantity ConfigureHardware_Core()
        {
            var ch = analogChannelSelector.SelectedQuantity;

            //segment 1: r to voltage
            var c1 = HW.MakeNewQuantity(ClassIDs.Defined.Range, true);
            c1.setDependency(0, ch);
            c1.setPropertyValue("low", "0");
            // The upper limit is just under 1.24. As long as c1 stays within it, ref_seg is at
            // least 0.00001, so the divider at Rx never gets zero.
            c1.setPropertyValue("up", "1.23999");
            c1.Visual = QuantityVisualGenerator.Null;


            var m_seg = HW.MakeNewQuantity(ClassIDs.Defined.BinaryMultiplier, true);
            m_seg.setDependency(0, c1);
            // m_seg is -c1, and ref_seg adds it to 1.24. For example, c1 = 0.62 gives m_seg =
            // -0.62 and ref_seg = 1.24 - 0.62 = 0.62.
            m_seg.setDependency(1, -1f);
            m_seg.Visual = QuantityVisualGenerator.Null;

            //segment 2: probe
            var ref_seg = HW.MakeNewQuantity(ClassIDs.Defined.BinaryAdder, true);
            ref_seg.setDependency(1, m_seg);
            ref_seg.setDependency(0, 1.24f);
            ref_seg.Visual = QuantityVisualGenerator.Null;

           
            //segment 3: r ref
            var r_ref_n = HW.MakeNewQuantity(ClassIDs.Defined.Range, true);
            r_ref_n.setDependency(0, ch);
            r_ref_n.setPropertyValue("low", "0");
            r_ref_n.setPropertyValue("up", "1.24");
            r_ref_n.Visual = QuantityVisualGenerator.Null;

            var r_ref = HW.MakeNewQuantity(ClassIDs.Defined.BinaryMultiplier, true);
            r_ref.setDependency(0, r_ref_n);
            r_ref.setDependency(1, 7500f);
            r_ref.Visual = QuantityVisualGenerator.Null;


            var Rx = HW.MakeNewQuantity(ClassIDs.Defined.BinaryDivider, true);
            Rx.setDependency(0, r_ref);
            Rx.setDependency(1, ref_seg);


            ch.setPropertyValue("sr", "1");
            // NotifyStepRemoved removes this same string, so the configured name must not change
            // between these two calls.
            ch.Usages.Add(GetCompleteConfiguredName());


            //a final touces
            Rx.Title = MultilingualText.Parse(SharedResources, "Resistance");
            Rx.Unit = UnitCollection.Create(UnitCollection.UnitTypesEnum.Resistance);
            Rx.Symbol = "R";

            // selectedRange is 0 or more at this point, because both paths that set
            // UserSetupComplete in GetNextStep come after the range check.
            Rx.Visual = new RProbeVisualGenerator(SharedResources, Rx, ch, rangeOptions[selectedRange],
                c1, m_seg, ref_seg, r_ref_n, r_ref);

            return Rx;
        }
        public override void NotifyStepRemoved()
        {
            analogChannelSelector.SelectedQuantity.Usages.Remove(GetCompleteConfiguredName());
        }


        public override string GetConfiguredNamePart()
        {
            // Returns an empty string until setup is complete. After that it returns the channel
            // label text, then "\r\n", then the range text, such as "50 kΩ".
            if(UserSetupComplete)
            return SelectedLabel.VisualStates.CurrentVisualState.Text.Text + "\r\n" + rangeOptions[selectedRange];
            else return "";
        }
    }
}
