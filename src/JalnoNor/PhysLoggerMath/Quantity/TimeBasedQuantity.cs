/*
 * Produces test signals from the time that is read through TimeQ on each makeValue call.
 * GenericSignalQuantity adds amplitude, offset and an inverted flag, and each of the four
 * generators reads dependency 0 as its frequency. The sawtooth, triangle and square waves measure
 * time from a phase origin that steps forward one period per call and goes back to 0 when time
 * runs backward. The sine wave uses absolute time plus Phi.
 */
using JalnoNor.Hardware;
using System;
using Color = System.Drawing.Color;

namespace JalnoNor.PhysLoggerMath.Quantity
{
    public class TimeBasedQuantity : LoggerVMQuantity
    {
        public LoggerQuantity TimeQ;

        public float Time()
        {
            return TimeQ.getValue();
        }

        public TimeBasedQuantity(LoggerQuantity time, ClassIDs classID, int noOfDependencies) : base(classID, noOfDependencies)
        {
            TimeQ = time;
        }
    }

    /// <summary>
    /// The base gets 3 plus the extra count as its dependency count. Amplitude and Offset are
    /// dependencies 1 and 2.
    /// </summary>
    public class GenericSignalQuantity : TimeBasedQuantity
    {
        public LoggerQuantity Amplitude { get { return Dependencies[1]; } }
        public LoggerQuantity Offset { get { return Dependencies[2]; } }

        public bool inverted = false;

        public GenericSignalQuantity(HWTimeQuantity time, ClassIDs cid, int noOfAdditionalDependencies) : base(time, cid, 3 + noOfAdditionalDependencies) { }

        /// <summary>
        /// Only inverted is known here. It reads back as F("1") or F("0"), and any other name
        /// yields F("").
        /// </summary>
        public override string getPropertyValue(string property)
        {
            if (property == F("inverted"))
                return inverted ? F("1") : F("0");
            return F("");
        }

        public override bool setPropertyValue(string property, string value)
        {
            if (property == F("inverted"))
            {
                // Any value other than F("1") clears the flag. Names other than inverted go to the
                // base.
                inverted = value == F("1");
                return true;
            }
            return base.setPropertyValue(property, value);
        }
    }

    public class SawToothGeneratorQuantity : GenericSignalQuantity
    {        
        private float to = 0;

        public SawToothGeneratorQuantity(HWTimeQuantity time) : base(time, ClassIDs.Defined.SawToothGeneratorQuantity, 0)
        {

        }

        public override float makeValue()
        {
            float t = Time();

            float Period = 1;
            float F = SafeGetQuantityValue(Dependencies[0]);
            // A frequency of zero or below keeps the default period of 1. Otherwise a frequency of
            // 2 gives a period of 0.5.
            if (F > 0)
                Period = 1 / F;

            // Moves the phase origin by at most one period per call. Large jumps in time therefore
            // catch up over several samples, and the ramp can go above 1 until they do. A time
            // reset (the plot's Clear) starts the cycle again at t = 0.
            if (t < to)
                to = 0;
            if (t - to > Period)
                to += Period;

            // The ramp is (t - to) / Period. With Period 0.5, t 1.3 and to 1.0 it is 0.6, which
            // gives 0.6 * Amplitude + Offset, or 0.4 * Amplitude + Offset when inverted.
            if (inverted)
                return (1 - (t - to) / Period) * SafeGetQuantityValue(Amplitude) + SafeGetQuantityValue(Offset);
            else
                return (t - to) / Period * SafeGetQuantityValue(Amplitude) + SafeGetQuantityValue(Offset);
        }
    }

    public class TriangularWaveGeneratorQuantity : GenericSignalQuantity
    {
        public float to = 0;

        public TriangularWaveGeneratorQuantity(HWTimeQuantity time) : base(time, ClassIDs.Defined.TriangularGeneratorQuantity, 0)
        {

        }

        public override float makeValue()
        {
            float t = Time();

            float Period = 1;
            float F = SafeGetQuantityValue(Dependencies[0]);

            if (F > 0)
                Period = 1 / F;

            if (t < to)
                to = 0;
            if (t - to > Period)
                to += Period;

            // With x = (t - to) / Period, 1 - |1 - 2x| rises from 0 at x = 0 to 1 at x = 0.5 and
            // falls back to 0 at x = 1, so x = 0.25 gives 0.5. The inverted form |1 - 2x| peaks at
            // the ends instead.
            if (inverted)
                return Math.Abs(1 - 2 * (t - to) / Period) * SafeGetQuantityValue(Amplitude) + SafeGetQuantityValue(Offset);
            else return (1 - Math.Abs(1 - 2 * (t - to) / Period)) * SafeGetQuantityValue(Amplitude) + SafeGetQuantityValue(Offset);
        }
    }

    /// <summary>
    /// The extra dependency on top of the base count is Duty, dependency 3, a percentage of the
    /// period.
    /// </summary>
    public class SquarePulseGeneratorQuantity : GenericSignalQuantity
    {
        public LoggerQuantity Duty { get { return Dependencies[3]; } }

        private float to = 0;

        public SquarePulseGeneratorQuantity(HWTimeQuantity time) : base(time, ClassIDs.Defined.SqrPulseGeneratorQuantity, 1)
        {

        }

        public override float makeValue()
        {
            float f = SafeGetQuantityValue(Dependencies[0]);
            // Clamping keeps the period between 0.0001 (frequency above 10000) and 1000 (frequency
            // zero or below), so 1 / f never divides by zero.
            if (f <= 0)
                f = 0.001f;
            else if (f > 10000)
                f = 10000;

            float Period = 1 / f;

            float t = Time();
            // A time reset (the plot's Clear) starts the cycle again at t = 0.
            if (t < to)
                to = 0;
            if (t - to > Period)
                to += Period;


            // Duty is a percentage of the period, clamped to 0..Period. A frequency of 2 and a
            // duty of 25 give Period 0.5 and dt 0.125.
            float dt = SafeGetQuantityValue(Duty) / 100f * Period;

            if (dt > Period)
                dt = Period;
            else if (dt < 0)
                dt = 0;

            // The output is high while t - to is at most dt and low after that. With dt 0.125 the
            // output is Amplitude + Offset at 0.1 and Offset at 0.2. Inverted swaps the two
            // levels.
            if (inverted)
                return ((t - to > dt) ? 1 : 0) * SafeGetQuantityValue(Amplitude) + SafeGetQuantityValue(Offset);
            return ((t - to > dt) ? 0 : 1) * SafeGetQuantityValue(Amplitude) + SafeGetQuantityValue(Offset);
        }
    }

    public class SineGeneratorQuantity : GenericSignalQuantity
    {
        public float Phi = 0;

        public SineGeneratorQuantity(HWTimeQuantity time) : base(time, ClassIDs.Defined.SineGeneratorQuantity, 0)
        {

        }

        public override string getPropertyValue(string property)
        {
            if (property == F("phi"))
                return Phi.ToString("F5");
            return base.getPropertyValue(property);
        }

        /// <summary>
        /// Uses absolute time, so this wave needs no phase origin.
        /// </summary>
        public override float makeValue()
        {
            float t = Time();

            float f = SafeGetQuantityValue(Dependencies[0]);

            // The frequency is not clamped, so a frequency of 0 gives the constant Offset +
            // Amplitude * sin(Phi). Phi is added in radians to 2πft.
            return SafeGetQuantityValue(Offset) + SafeGetQuantityValue(Amplitude) * (float)Math.Sin(2 * Math.PI * f * t + Phi);
        }

        public override bool setPropertyValue(string property, string value)
        {
            // Phi is parsed in the current culture and read back with five decimals. A malformed
            // value throws from float.Parse. For other names the base result is discarded and true
            // is returned.
            if (property == F("phi"))
                Phi = float.Parse(value);
            else
                base.setPropertyValue(property, value);
            return true;
        }
    }
}
