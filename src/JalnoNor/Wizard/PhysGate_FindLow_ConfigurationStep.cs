/*
 * Measures the channel while the gate is clear, storing LowLevel for the FindHigh step that
 * follows. While the step is visible, a background thread keeps the clear/closed image blend in
 * step with live readings, as the FindHigh step does.
 */
using System;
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
    public class PhysGate_FindLow_ConfigurationStep : PhysGateConfigurationStep
    {
        DXMixedImage MixedImage;
        Thread valueUpdater;
        public override string NextText => "Calibrate";
        public override float LowLevel { get; set; }

        public PhysGate_FindLow_ConfigurationStep(SharedResources themedResources, PhysLoggerHW HW, WizardStep sender, WizardStep measureMenu) : base(themedResources, "Clear the gate", HW, sender, measureMenu)
        {
            // Passes this step as the sender, so the FindHigh step's previous step is this one,
            // which its "Calibrate again" button returns to.
            DefaultNextStep = new PhysGate_FindHigh_ConfigurationStep(themedResources, HW, this, measureMenu);
        }

        protected override void StepLoaded()
        {
            MixedImage = new DXMixedImage(
                SharedResources.GetDXImage("PhotoGate_Clear"),
                SharedResources.GetDXImage("PhotoGate_Closed"), 0
                );

            var explain = new RectangularPatch("explain clear", SharedResources, new VisualState
            {
                Width = 750,

                Text = new DXString(SharedResources, "", 10)
                {
                    DXFont = SharedResources.GetSharedFont(26, "ARIAL"),
                    Color = ThemedColor.Black,

                    Text =
@"Put the PhysGate in your desired environment and clear the light path. "+
@"Make sure that the object that you want to detect is not obstructing the photogate "+
@"Clear the photo gate"
                },
                Image = MixedImage,
            });
            explain.ImageAllignment = RectangularPatch.ContentAllignment.Center_ImageOnTop;
            // Wraps the explanation to the 750-pixel patch width before adding it.
            explain.VisualStates.SetText(DXMessageBox.WordWrap(explain.CurrentVisualState.Text, explain.Width));

            AddDXControl(explain);

            DistributeVertically(explain);
            DistributeHorizontally(explain);
        }

        public override void StepReloaded()
        {
            // Stops once StepUnloaded clears valueUpdater; a new thread is started on every
            // StepReloaded.
            valueUpdater = new Thread(()=>
            {
                while(valueUpdater != null)
                {
                    Thread.Sleep(30);
                    float readV = SelectedChannel.makeValueNTimes(10, 1);
                    float limtV = Math.Max(0, Math.Min(5, readV));

                    // A reading of 5 or more shows only the "closed" image and 0 or less shows
                    // only the "clear" one.
                    MixedImage.MixRatio = limtV / 5f;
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
            // The channel step has already checked the channel's usages, so the low level is
            // always measured here.
            // The 1000 averaged reads run off the UI thread behind a busy box. Navigation
            // happens from this thread once they finish, which is why the method returns null.
            new Thread(()=>
            {
                var waitingBox = DXMessageBox.Build(SharedResources, DXMessageBox.Preset.Busy, "PhysLogger is analyzing the environment...")
                    .ShowDialog();

                SelectedChannel.setPropertyValue("sr", "0");
                // LowLevel is an average-style read of 1000 samples taken with property "sr" at
                // "0"; the FindHigh step divides by this value in its quality check.
                LowLevel = SelectedChannel.makeValueNTimes(1000, 1);

                waitingBox.CloseDialog();

                WizardHost.GoToStep(DefaultNextStep);
            }).Start();
            return null;
        }
    }
}
