using JalnoNor.PhysLoggerMath.Quantity;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The Measure wizard's steps ask the logger for their sensor quantities (IProbeConfigurationStep,
    /// Wizard_PhysHallConfigurationStep, PhysGate_FindHigh_ConfigurationStep,
    /// TemperatureInputConfigurationStep, the rotary encoder in AnalogWizardSensors); the virtual
    /// logger's firmware (PhysLoggerMachine, on the "new quantity" command) makes them from its
    /// QuantitiesCollection and computes them from their inputs.
    /// </summary>
    public class MeasureWizardQuantitiesTests
    {
        [Theory]
        [InlineData(ClassIDs.Defined.IProbeConvertedQuantity, new float[] { 5f, 10f }, 0.5f, null)]
        [InlineData(ClassIDs.Defined.PhysHall, new float[] { 2.2f, 1 / 1.1f }, 2f, null)]
        [InlineData(ClassIDs.Defined.PhysGate, new float[] { 3f, 2f, 1f, 0f }, 1f, null)]
        [InlineData(ClassIDs.Defined.PhysGate, new float[] { 1f, 2f, 1f, 0f }, 0f, null)]
        [InlineData(ClassIDs.Defined.CombineLinear, new float[] { 4f, 0.5f }, 2f, null)]
        [InlineData(ClassIDs.Defined.TThermocoupleThermistor, new float[] { 0.003f }, 273.16f, "AD8495-K")]
        public void TheVirtualLoggerComputesTheSensorQuantitiesOfTheMeasureWizard(ClassIDs.Defined id, float[] inputs, float expected, string type)
        {
            // Slot 0 holds the logger's time, as PhysLoggerMachine sets it up.
            var host = new QuantitiesCollection(null);
            host.Add(new HWTimeQuantity(() => 0));

            var q = host.makeQuantity(new ClassIDs(id));
            if (type != null) q.setPropertyValue("type", type);
            for (int i = 0; i < inputs.Length; i++) q.setDependency(i, inputs[i]);

            Assert.Equal(id, (ClassIDs.Defined)q.ClassID);
            Assert.Equal(expected, q.getValue(), 3);
        }

        /// <summary>
        /// The rotary encoder's chain (AnalogWizardSensors): a Butterworth low-pass at the wizard's
        /// 50 Hz cutoff, then the differentiator, computed once per 10 ms as the virtual logger
        /// fires. Fed a ramp of slope 1, the filter follows it and the velocity reads 1.
        /// </summary>
        [Fact]
        public void TheRotaryEncodersFilterFollowsARampAndItsVelocityReadsTheSlope()
        {
            uint us = 0;
            var host = new QuantitiesCollection(null);
            var time = new HWTimeQuantity(() => us);
            host.Add(time);
            var filter = host.makeQuantity(new ClassIDs(ClassIDs.Defined.ButterworthLowpass));
            filter.setDependency(0, time);
            filter.setDependency(1, 50f);
            var velocity = host.makeQuantity(new ClassIDs(ClassIDs.Defined.DifferentiatorButterworth));
            velocity.setDependency(0, time);

            for (int i = 1; i <= 6000; i++)
            {
                us += 10000;
                time.invalidate(); filter.invalidate(); velocity.invalidate();
                Assert.InRange(filter.getValue() - time.getValue(), -1f, 1f);
                float v = velocity.getValue();
                if (i > 4) Assert.Equal(1f, v, 2);
            }
        }
    }
}
