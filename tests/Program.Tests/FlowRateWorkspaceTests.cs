using System.Linq;
using JalnoNor;
using JalnoNor.Controls.Quantity;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Widgets;
using JalnoNor.Wizard;
using Xunit;

namespace Program.Tests
{
    [Collection("virtual logger")]
    public class FlowRateWorkspaceTests
    {
        /// <summary>
        /// A workspace holding a Control → Flow rate setup (Phys_SyringePump.cs), opened on top of
        /// a session with more quantities (MainForm.Panes.cs "Apply on top of my session"): the pump
        /// editor works the pump quantity it was saved with.
        /// </summary>
        [Fact]
        public void AnOpenedFlowRateSetupKeepsItsOwnPump()
        {
            var sr = ProgramResources.WithForm;
            var hw = ProgramResources.StartVirtualLogger();
            var slider = new HorizontalSlider("phys pump controller", sr, hw, 0, 0, 400, 100);
            slider.begin(null);
            var pump = hw.MakeNewQuantity(ClassIDs.Defined.add);
            var ms = hw.MakeNewQuantity(ClassIDs.Defined.BinaryDivider);
            var v = hw.MakeNewQuantity(ClassIDs.Defined.BinaryMultiplier);
            slider.TargetQuantity.Visual = new PhysPumpVisualGenerator(sr, pump, v, ms, 0, 1, slider);
            var saved = new DataSaver("session");
            hw.SaveStateData(saved);

            var next = ProgramResources.StartVirtualLogger();
            next.MakeNewQuantity(ClassIDs.Defined.PROD);
            Assert.True(next.ApplyUserTemplate(saved));
            var visual = next.quantities.Qs.Select(q => q.Visual).OfType<PhysPumpVisualGenerator>().Single();
            Assert.Equal(ClassIDs.Defined.add, visual.MakeMainIcon().AlternateOutputQuantity.ClassID.ID);
        }
    }
}
