/*
 * Makes each extension block on the virtual logger and feeds it the same six A, B pairs in order,
 * rounding each result to three decimals. Every Run makes a new quantity, so a block that keeps
 * state starts fresh.
 */
using System;
using System.Linq;
using JalnoNor.PhysLoggerMath.Quantity;
using Xunit;

namespace Program.Tests
{
    [Collection("virtual logger")]
    public class ExtensionBlocksTests
    {
        /// <summary>
        /// The extensions menu's blocks (MainForm.ExtensionsMenu.cs), made on the virtual logger and fed the same
        /// A, B pairs in turn, as their editor's Quantity A and Quantity B.
        /// </summary>
        [Fact]
        public void TheVirtualLoggerComputesTheExtensionBlocks()
        {
            var hw = ProgramResources.StartVirtualLogger();
            var inputs = new (float a, float b)[] { (3, 1), (0, 1), (2, 0), (0, 0), (2, 2), (100, 0) };
            double[] Run(ClassIDs.Defined id)
            {
                var q = hw.MakeNewQuantity(id);
                // The test expects the program's quantity list and the instrument host's list to
                // grow together.
                Assert.Equal(hw.quantities.Qs.Count, hw.Machine.physInstrumentHost.Qs.Count);
                return inputs.Select(p => { q.setDependency(0, p.a); q.setDependency(1, p.b); return Math.Round(hw.makeValueNTimes(q, 1, 0), 3); }).ToArray();
            }
            double inf = double.NegativeInfinity;
            Assert.Equal(0, hw.Machine.physInstrumentHost.Qs[hw.MakeNewQuantity(ClassIDs.Defined.BinaryAdder).RemoteIndex].getValue());
            Assert.Equal(new double[] { 2, -1, 2, 0, 0, 100 }, Run(ClassIDs.Defined.SUB));
            Assert.Equal(new double[] { 1, 0, 0, 0, 1, 0 }, Run(ClassIDs.Defined.BAND));
            Assert.Equal(new double[] { 1, 1, 1, 0, 1, 1 }, Run(ClassIDs.Defined.BOR));
            Assert.Equal(new double[] { 0, 1, 1, 0, 0, 1 }, Run(ClassIDs.Defined.BXOR));
            Assert.Equal(new double[] { 0, 1, 0, 1, 0, 0 }, Run(ClassIDs.Defined.BNOT));
            Assert.Equal(new double[] { 0, 0, 0, 1, 1, 0 }, Run(ClassIDs.Defined.EQUALS));
            // CLOG gives log10 of A: log10 of 3 is 0.477 and log10 of 100 is 2, while an A of 0
            // gives negative infinity.
            Assert.Equal(new double[] { 0.477, inf, 0.301, inf, 0.301, 2 }, Run(ClassIDs.Defined.CLOG));
            Assert.Equal(new double[] { 3, 0, 0, 0, 2, 0 }, Run(ClassIDs.Defined.BOOLSWITCH));
            Assert.Equal(new double[] { 1, 1, 0, 0, 1, 1 }, Run(ClassIDs.Defined.ALTERNATOR));
            // Takes A while B is nonzero and otherwise holds the last value: 3, then 0, then 0
            // held twice, then 2, then 2 held.
            Assert.Equal(new double[] { 3, 0, 0, 0, 2, 2 }, Run(ClassIDs.Defined.SAMPLE_AND_HOLD));
        }
    }
}
