using System.Linq;
using System.Threading;
using JalnoNor;
using JalnoNor.Controls.Quantity;
using JalnoNor.Hardware;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Wizard;
using Xunit;

namespace Program.Tests
{
    [Collection("virtual logger")]
    public class VirtualLoggerResumeTests
    {
        /// <summary>
        /// The program resumes a session trusting the logger to hold its quantities (PhysLoggerHW.begin(DataSaver)
        /// sends it none); the virtual logger keeps them in its EEPROM file, as a logger does.
        /// </summary>
        [Fact]
        public void ANewVirtualLoggerOnTheSameEEPROMHoldsTheSessionsQuantities()
        {
            var sr = ProgramResources.WithForm;
            var hw = ProgramResources.StartVirtualLogger();
            // As Extensions → Binary Adder with A = a sine (amplitude 3) and B = Time.
            var adder = hw.MakeNewQuantity(ClassIDs.Defined.add);
            var sine = hw.MakeNewQuantity(ClassIDs.Defined.SineGenerator);
            sine.setDependency(1, 3f);
            adder.setDependency(0, sine);
            adder.setDependency(1, hw.quantities.Qs[0]);
            // As the Measure wizard sets Vin B's range to +-1V.
            hw.quantities.Qs[2].setPropertyValue("sr", "1");
            // As the console sets a Linear Interpolator's table to 3 points, then to 2 and its x1.
            var table = hw.MakeNewQuantity(ClassIDs.Defined.LinearInterpolator);
            foreach (var (name, value) in new[] { ("type", "3"), ("x0", "1"), ("x1", "2"), ("x2", "3"), ("type", "2"), ("x1", "5") })
                Assert.True(table.setPropertyValue(name, value));
            hw.SetNewSessionID();
            Thread.Sleep(200); // the virtual EEPROM is written to its file every 30 ms

            var next = VirtualPhysLoggerHW.Create(sr, new SerialInstrumentFinder.VirtualDevice { InstrumentName = "virtual" });
            next.GetSession();
            var qs = next.Machine.physInstrumentHost.Qs;
            Assert.Equal(10, qs.Count);
            Assert.Same(qs[8], qs[7].Dependencies[0]);
            Assert.Same(qs[0], qs[7].Dependencies[1]);
            Assert.Equal(3f, qs[8].Dependencies[1].getValue());
            Assert.Equal(1, ((ADCVoltage)qs[2]).selectedGain);
            Assert.Equal(new[] { "2", "0", "5" }, new[] { "type", "x0", "x1" }.Select(qs[9].getPropertyValue));

            // The logger is left without a session, as "clean session" leaves it.
            next.ClearSession();
            Thread.Sleep(200);
        }

        /// <summary>
        /// Emulated devices last one run: at Resume the logger keeps a device's quantities in their
        /// places, with no device behind them, so a quantity made after the device keeps its index,
        /// and the program's removal of the gone device's quantities (MainForm.SavingAndWidgets.cs
        /// UpdateDevicesAfterBusRescan) goes in step with the logger.
        /// </summary>
        [Fact]
        public void AQuantityMadeAfterABusDeviceIsResumedAtItsIndexAndStaysInStepWhenTheDeviceGoes()
        {
            // As the console's "emulate" PhysCloud and a bus scan, then a slider's quantity set to 2.5.
            PhysLoggerMachine.DevicesToEmulate.Add("PhysCloud");
            var hw = ProgramResources.StartVirtualLogger();
            var slider = hw.MakeNewQuantity(ClassIDs.Defined.UserControlledQuantity);
            slider.setValue(2.5f);
            hw.SetNewSessionID();
            var saved = new DataSaver("session");
            hw.SaveStateData(saved);
            Thread.Sleep(200);

            // "Resume where left" (MainForm.Startup.cs) on the next start.
            var next = ProgramResources.StartVirtualLogger(saved);
            var resumed = next.quantities.Qs[hw.quantities.Qs.IndexOf(slider)];
            Assert.Equal(2.5f, next.makeValueNTimes(resumed, 1, 0));

            var device = Assert.Single(next.Devices);
            next.RemoveDevice(device);
            Assert.Equal(next.quantities.Qs.Count, next.Machine.physInstrumentHost.Count);
            Assert.Equal(2.5f, next.makeValueNTimes(resumed, 1, 0));

            next.ClearSession();
            Thread.Sleep(200);
        }

        /// <summary>
        /// A bus scan (MainForm.SavingAndWidgets.cs UpdateDevicesAfterBusRescan) after Resume that finds a new device
        /// while the session's device, itself attached by a scan, is gone: the new device's quantities
        /// are read before the gone one's are removed, and still answer their properties once added.
        /// </summary>
        [Fact]
        public void ADeviceAttachedInTheScanThatRemovesAGoneOneAnswersItsProperties()
        {
            // As the console's "emulate" PhysWatt and a bus scan in a new session, then Close.
            var first = ProgramResources.StartVirtualLogger();
            first.SetNewSessionID();
            PhysLoggerMachine.DevicesToEmulate.Add("PhysWatt");
            ProgramResources.ScanTheBus(first);
            var saved = new DataSaver("session");
            first.SaveStateData(saved);
            Thread.Sleep(200);

            // Resume, then "emulate" PhysCloud and one scan on the Q page.
            var next = ProgramResources.StartVirtualLogger(saved);
            PhysLoggerMachine.DevicesToEmulate.Add("PhysCloud");
            ProgramResources.ScanTheBus(next);
            var cloud = Assert.Single(next.Devices);
            Assert.Equal("3000", cloud.Quantities[0].getPropertyValue("period"));

            next.ClearSession();
            Thread.Sleep(200);
        }

        /// <summary>
        /// The visuals that Measure → Rotation and Measure → Presence set (AnalogWizardSensors,
        /// PhysGate_FindHigh_ConfigurationStep) come back at Resume with the quantities they link,
        /// so their tiles stay on the Q page.
        /// </summary>
        [Fact]
        public void RotationAndPresenceVisualsComeBackWithTheirQuantitiesAtResume()
        {
            var sr = ProgramResources.WithForm;
            var hw = ProgramResources.StartVirtualLogger();
            var vinA = hw.quantities.Qs[1];
            LoggerTerminalQuantity[] Rotation()
            {
                var edgeCounter = hw.MakeNewQuantity(ClassIDs.Defined.FrequencyCounter, true);
                edgeCounter.setDependency(0, vinA);
                var countToRotation = hw.MakeNewQuantity(ClassIDs.Defined.CombineLinear, true);
                countToRotation.setDependency(0, edgeCounter);
                var filter = hw.MakeNewQuantity(ClassIDs.Defined.ButterworthLowpass, true);
                filter.setDependency(0, countToRotation);
                return new[] { edgeCounter, countToRotation, filter };
            }
            var angle = Rotation();
            angle[2].Visual = new JalnoNor.PhysLoggerMath.Quantity.Encoder_Angle_VisualGenerator(sr, angle[0], angle[1], angle[2]);
            var velocity = Rotation();
            var differentiator = hw.MakeNewQuantity(ClassIDs.Defined.DifferentiatorButterworth, true);
            differentiator.setDependency(0, velocity[2]);
            velocity[2].Visual = QuantityVisualGenerator.Null;
            differentiator.Visual = new JalnoNor.PhysLoggerMath.Quantity.Encoder_AngularVelocity_VisualGenerator(sr, velocity[0], velocity[1], velocity[2], differentiator);
            var gate = hw.MakeNewQuantity(ClassIDs.Defined.PhysGate, false);
            gate.setDependency(0, vinA);
            gate.Visual = new PhysGateQuantityVisualGenerator(sr, vinA, gate);
            hw.SetNewSessionID();
            var saved = new DataSaver("session");
            hw.SaveStateData(saved);
            Thread.Sleep(200);

            var next = ProgramResources.StartVirtualLogger(saved);
            foreach (var q in new[] { angle[2], differentiator, gate })
            {
                var visual = next.quantities.Qs[q.QIndex].Visual;
                Assert.IsType(q.Visual.GetType(), visual);
                Assert.Same(next.quantities.Qs[q.QIndex], visual.Quantity);
                // The links saved again are those the wizard handed in.
                DataSaver before = new DataSaver("quantity visual generator"), after = new DataSaver("quantity visual generator");
                ((ICompoundQuantityVisualGenerator)q.Visual).SaveState(before);
                ((ICompoundQuantityVisualGenerator)visual).SaveState(after);
                Assert.Equal(before.Args, after.Args);
            }

            next.ClearSession();
            Thread.Sleep(200);
        }
    }
}

