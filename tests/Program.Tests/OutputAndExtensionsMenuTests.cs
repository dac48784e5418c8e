using JalnoNor.Controls.Quantity;
using JalnoNor.PhysLoggerMath.Quantity;
using Xunit;

namespace Program.Tests
{
    public class OutputAndExtensionsMenuTests
    {
        /// <summary>
        /// Control → Voltage → constant ends in the slider-layout step, which asks the logger for a
        /// SliderControl quantity (the manual data table asks for a TerminalQuantity per column, the
        /// same kind); the virtual logger's firmware must make it, and the DAC follows its value.
        /// </summary>
        [Fact]
        public void TheVirtualLoggerMakesTheSliderQuantityOfTheOutputWizard()
        {
            var host = new QuantitiesCollection(null);
            host.Add(new HWTimeQuantity(() => 0));

            var q = host.makeQuantity(new ClassIDs(ClassIDs.Defined.SliderControl));
            q.setValue(2.5f);

            Assert.IsType<UserControlledLoggerQuantity>(q);
            Assert.Equal(2.5f, q.getValue());
        }

        /// <summary>The extensions menu (MainForm.ShowChoosePlotsMenu) builds a tile for each of these.</summary>
        [Fact]
        public void EveryQuantityOfTheExtensionsMenuHasATile()
        {
            var sr = ProgramResources.Shared;
            foreach (var id in new[] { ClassIDs.Defined.BAND, ClassIDs.Defined.BOR, ClassIDs.Defined.BXOR, ClassIDs.Defined.BNOT,
                ClassIDs.Defined.add, ClassIDs.Defined.SUB, ClassIDs.Defined.PROD, ClassIDs.Defined.QUOTIENT, ClassIDs.Defined.POWER,
                ClassIDs.Defined.genSin, ClassIDs.Defined.genTri, ClassIDs.Defined.genSquare, ClassIDs.Defined.genSawtooth,
                ClassIDs.Defined.ALTERNATOR, ClassIDs.Defined.SAMPLE_AND_HOLD, ClassIDs.Defined.EQUALS, ClassIDs.Defined.CLOG,
                ClassIDs.Defined.BOOLSWITCH })
                Assert.NotNull(QuantityVisualGenerator.CreateMenuPreview(sr, id));
        }
    }
}
