using System.Linq;
using System.Reflection;
using JalnoNor;
using JalnoNor.Hardware;
using Xunit;

namespace Program.Tests
{
    public class VirtualLoggerTests
    {
        [Fact]
        public void TheVirtualLoggerAnswersWhatTheProgramAsksAConnectedLogger()
        {
            var sr = ProgramResources.Shared;
            // As MainForm.4.cs does when V is held at start.
            var device = new SerialInstrumentFinder.VirtualDevice { InstrumentName = sr.GetDXText("virtual physllogger") };
            var hw = VirtualPhysLoggerHW.Create(sr, device);

            // GetSession is internal; the program calls it right after creating the logger.
            var session = (PhysLoggerHW.HWSession)typeof(PhysLoggerHW)
                .GetMethod("GetSession", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(hw, null);
            Assert.True(session.IsFresh);
            Assert.Equal(0u, session.ID);
            Assert.True(session.IsInstrumentHost);
            Assert.False(session.IsSelfInstrument);
            Assert.Null(session.Data);

            Assert.Empty(hw.GetHWDevices());

            var quantities = hw.GetHWQuantities();
            Assert.NotNull(quantities);
            Assert.Equal(hw.Machine.physInstrumentHost.Qs.Select(q => (byte)q.ClassID), quantities.Select(q => (byte)q.ClassID));
            Assert.Equal(Enumerable.Range(0, quantities.Count), quantities.Select(q => q.RemoteIndex));
            Assert.Equal(new[] { "Time:s", "Potential:V", "Potential:V", "Potential:V", "Potential:V", "Potential:V", "Potential:V" },
                quantities.Select(q => q.Unit.ToString()));
        }
    }
}
