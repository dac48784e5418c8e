/*
 * Measures the gate while it is blocked and builds the PhysGate quantity from that level and the
 * clear level. While the step is visible, a background thread keeps reading the channel and blends
 * two images to match the reading. Pressing Next takes 50 samples on a worker thread and compares
 * them with LowLevel. It then either goes to the measure menu or offers to calibrate again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using JalnoNor.Controls.Quantity;
using JalnoNor.Forms;
using JalnoNor.Graphics;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Widgets;

namespace JalnoNor.Wizard
{
    public class PhysGate_FindHigh_ConfigurationStep : PhysGateConfigurationStep
    {
        DXMixedImage MixedImage;
        Thread valueUpdater;
        public override string NextText => "Calibrate and return";
        public override float HighLevel { get; set; }
        /// <summary>
        /// Stays false until calibration finishes or the user accepts a weak calibration; both
        /// paths set it just before navigating.
        /// </summary>
        public override bool UserSetupComplete { get; set; } = false;

        public PhysGate_FindHigh_ConfigurationStep(SharedResources themedResources, PhysLoggerHW HW, WizardStep sender, WizardStep measureMenu) : base(themedResources, "Close the gate", HW, sender, measureMenu)
        {
            // The last step of the chain returns to the menu that started it.
            DefaultNextStep = measureMenu;
        }

        protected override void StepLoaded()
        {
            // The mix ratio starts at 0 and the updater thread moves it between the "clear" and
            // "closed" images as readings change.
            MixedImage = new DXMixedImage(
                SharedResources.GetDXImage("PhotoGate_Clear"),
                SharedResources.GetDXImage("PhotoGate_Closed"), 0
                );

            var explain = new RectangularPatch("explain closed", SharedResources, new VisualState
            {
                Width = 900,

                Text = new DXString(SharedResources, "", 10)
                {
                    DXFont = SharedResources.GetSharedFont(26, "ARIAL"),
                    Color = ThemedColor.Black,

                    Text = "Now, obstruct the gate by placing the target object. " +
                            "If you are using a moving target like air bubbles in a water stream, " +
                            "make sure the bubbles block the gate for as long a time as possible."
                },
                Image = MixedImage
            });
            explain.ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnTop;
            // Re-wraps the text to the patch width so the 900-pixel-wide explanation fits above
            // the image.
            explain.VisualStates.SetText(DXMessageBox.WordWrap(explain.CurrentVisualState.Text, explain.Width));

            AddDXControl(explain);

            DistributeVertically(explain);
            DistributeHorizontally(explain);
        }

        public override void StepReloaded()
        {
            // The loop runs while the valueUpdater field is non-null, so StepUnloaded stops it by
            // clearing the field; the thread exits after its current 30 ms iteration.
            valueUpdater = new Thread(() =>
            {
                while (valueUpdater != null)
                {
                    Thread.Sleep(30);
                    float readV = SelectedChannel.makeValueNTimes(10, 1);
                    // The reading is clamped to 0..5 and divided by 5, so a reading of 2.5 gives a
                    // mix ratio of 0.5, and 7 or -1 give 1 or 0.
                    float limtV = Math.Max(0, Math.Min(5, readV));

                    MixedImage.MixRatio = limtV / 5;
                    NeedsToRedraw = true;
                }
            });
            valueUpdater.Start();
        }

        public override void StepUnloaded()
        {
            valueUpdater = null;
        }

        public override WizardStep GetNextStep()
        {
            new Thread(() =>
            {
                var waitingBox = DXMessageBox.Build(SharedResources, DXMessageBox.Preset.Busy, "PhysLogger is analyzing the environment...")
                    .ShowDialog();

                // HighLevel is the largest of 50 samples, each from makeValueNTimes(10, 1), with
                // property "sr" at "0".
                var values = new List<float>();
                SelectedChannel.setPropertyValue("sr", "0");
                for (int i = 0; i < 50; i++)
                    values.Add(SelectedChannel.makeValueNTimes(10, 1));
                HighLevel = values.Max();

                // If that maximum is below 0.8, the 50 samples are retaken with "sr" at "1" and
                // the new maximum replaces HighLevel. "sr" is then put back to "0" either way.
                if(HighLevel < 0.8f)
                {
                    SelectedChannel.setPropertyValue("sr", "1");
                    values = new List<float>();
                    for (int i = 0; i < 50; i++)
                        values.Add(SelectedChannel.makeValueNTimes(10, 1));
                    HighLevel = values.Max();
                }
                SelectedChannel.setPropertyValue("sr", "0");

                // The relative difference is measured against LowLevel: with LowLevel 2.0 and
                // HighLevel 2.3 it is 0.15, below 0.2, so the user is warned that open and shut
                // could not be told apart.
                if(Math.Abs((HighLevel-LowLevel)/LowLevel) < 0.2)
                {
                    DXMessageBox.Build(SharedResources, DXMessageBox.Style.Error)
                        .SetTitle("There was a problem")
                        .SetMessage("PhysLogger could not tell when the gate was open or shut. The object you are trying to detect is either very small or optically clear. You can still choose to continue or go back and calibrate again.")
                        .AddButton("Continue as it is", DXMessageBox.ButtonStyle.OK, () =>
                        {
                            UserSetupComplete = true;
                            WizardHost.GoToStep(DefaultNextStep);
                        })
                        .AddButton("Calibrate again", DXMessageBox.ButtonStyle.Extra, () =>
                        {
                            // Goes back to the previous step so both levels can be measured again.
                            WizardHost.GoToStep(DefaultPreviousStep);
                        })
                        .ShowDialog();
                }
                else
                {
                    UserSetupComplete = true;
                    WizardHost.GoToStep(DefaultNextStep);
                }

                // Runs only after the navigation above has been requested.
                waitingBox.CloseDialog();
            }).Start();
            return null;
        }

        public override LoggerTerminalQuantity ConfigureHardware_Core()
        {
            var gateQuantity = HW.MakeNewQuantity(ClassIDs.Defined.PhysGate, false);
            // The channel goes into dependency 0 or 1 depending on which level is higher, and the
            // midpoint threshold goes into the other slot. With LowLevel 1 and HighLevel 3,
            // dependency 0 is the channel and dependency 1 is 2.
            if(HighLevel > LowLevel)
            {
                gateQuantity.setDependency(0, SelectedChannel);
                gateQuantity.setDependency(1, ((HighLevel - LowLevel) / 2f) + LowLevel);
            }
            else
            {
                // With LowLevel 4 and HighLevel 1 the threshold is (4 - 1) / 2 + 1 = 2.5 in slot
                // 0, and the channel goes in slot 1.
                gateQuantity.setDependency(0, (LowLevel - HighLevel) / 2f + HighLevel);
                gateQuantity.setDependency(1, SelectedChannel);
            }
            // Applies the same 0.8 rule as the calibration, setting "sr" back to "1" when the
            // final HighLevel is below 0.8.
            if (HighLevel < 0.8f)
                SelectedChannel.setPropertyValue("sr", "1");

            gateQuantity.setDependency(2, 1f);
            gateQuantity.setDependency(3, 0f);

            // Records this configuration on the channel; NotifyStepRemoved removes the same name
            // string.
            SelectedChannel.Usages.Add(GetCompleteConfiguredName());

            gateQuantity.Visual = new PhysGateQuantityVisualGenerator(SharedResources, SelectedChannel, gateQuantity);
            gateQuantity.Title = MultilingualText.Parse(SharedResources, "PhysGate");
            gateQuantity.Symbol = "pg";
            gateQuantity.Unit = PhysLoggerMath.Quantity.UnitCollection.Create(UnitCollection.UnitTypesEnum.UniversalNull);

            return gateQuantity;
        }

        public override void NotifyStepRemoved()
        {
            SelectedChannel.Usages.Remove(GetCompleteConfiguredName());
        }
    }
}
