using System.Linq;
using JalnoNor;
using JalnoNor.Controls;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Widgets.ManualQuantityValue;
using JalnoNor.Wizard;
using Xunit;

namespace Program.Tests
{
    [Collection("virtual logger")]
    public class GeneratorAndTableTests
    {
        /// <summary>
        /// The Pulse editor and Function value's slider set the duty cycle, in percent, as
        /// dependency 3; the virtual logger's generator takes it from there.
        /// </summary>
        [Fact]
        public void TheVirtualPulseTakesItsDutyCycleFromDependency3()
        {
            var hw = ProgramResources.StartVirtualLogger();
            var pulse = hw.MakeNewQuantity(ClassIDs.Defined.SquarePulseGenerator);
            pulse.setDependency(0, 0f); // the longest period, 1000 s, so now is early in the first one
            pulse.setDependency(1, 5f);
            pulse.setDependency(2, 0f);
            pulse.setDependency(3, 0f);
            Assert.Equal(0f, hw.makeValueNTimes(pulse, 1, 0));
            pulse.setDependency(3, 100f);
            Assert.Equal(5f, hw.makeValueNTimes(pulse, 1, 0));
        }

        /// <summary>
        /// After a plot's Clear resets the time, the Pulse starts its cycle again at t = 0.
        /// </summary>
        [Fact]
        public void TheVirtualPulseStartsItsCycleAgainAfterTheTimeIsReset()
        {
            var hw = ProgramResources.StartVirtualLogger();
            var pulse = hw.MakeNewQuantity(ClassIDs.Defined.SquarePulseGenerator);
            pulse.setDependency(0, 100f);
            pulse.setDependency(1, 5f);
            pulse.setDependency(2, 0f);
            pulse.setDependency(3, 0f); // duty 0: low from the cycle's start
            System.Threading.Thread.Sleep(1000);
            hw.makeValueNTimes(pulse, 1000, 0); // the cycle follows the clock to about 1 s
            hw.ActivateQuantityFire(pulse);
            hw.beginFire();
            hw.ResetTime();
            var waited = System.Diagnostics.Stopwatch.StartNew(); // a clock read late past 0.5 s ends the wait
            while (hw.makeValueNTimes(hw.quantities.Qs[0], 1, 0) > 0.5f && waited.ElapsedMilliseconds < 10000) System.Threading.Thread.Sleep(50);
            Assert.Equal(0f, hw.makeValueNTimes(pulse, 1, 0));
        }

        /// <summary>
        /// A data table column shows its quantity's title with the unit; a click into it and out
        /// leaves the title as it was.
        /// </summary>
        [Fact]
        public void AClickIntoADataTableColumnTitleAndOutLeavesTheTitle()
        {
            var sr = ProgramResources.WithForm;
            var hw = ProgramResources.StartVirtualLogger();
            var q = hw.quantities.Qs[2];
            string title = q.TitleForUI;
            var table = new ManualDataTable("table", sr, hw, 0, 0, 500, 600);
            // As a workspace brings back a column that a quantity was dropped on.
            var saved = new DataSaver("table");
            saved.Nodes.Add(new DataSaver("column") { Args = { ["is manual column"] = "False", ["q index"] = "2" } });
            table.ResumeSession(saved);
            var text = table.DXControls.OfType<QuantityColumn>().Single().DXControls.OfType<DXTextBoxWrapper>().Single(t => t.Name == "title");
            Assert.Equal(title + " (V)", text.Text);

            sr.ParentForm.CaretFocus = text;
            sr.ParentForm.CaretFocus = null;

            Assert.Equal(title, q.TitleForUI);
        }
    }
}
