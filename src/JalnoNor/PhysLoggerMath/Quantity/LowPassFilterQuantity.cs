/*
 * Applies a second-order low-pass filter to its first dependency, with the cutoff frequency taken
 * from the second. The sample rate comes from the time gap between calls, so the coefficients are
 * recomputed each call, while the last two inputs and outputs persist.
 */
using System;

namespace JalnoNor.PhysLoggerMath.Quantity
{
    public class LowPassFilterQuantity : TimeBasedQuantity
    {
        private float lastV = 0, lastTime = 0;

        private bool first = true;
        private float m_xnz1 = 0, m_xnz2 = 0, m_ynz1 = 0, m_ynz2 = 0;


        public LowPassFilterQuantity(HWTimeQuantity time) : base(time, (ClassIDs)ClassIDs.Defined.LOWPASS_FILTER, 2)
        {

        }



        private float input()
        {
            return LoggerQuantity.SafeGetQuantityValue(Dependencies[0]);
        }
        private float cutoffFrequency()
        {
            return LoggerQuantity.SafeGetQuantityValue(Dependencies[1]);
        }

        public override float makeValue()
        {
            float dt = Time() - lastTime;

            // A call with no time elapsed repeats the previous output instead of dividing by zero.
            if (dt == 0) return lastV;

            // Time running backwards, such as after a clock reset, restarts the filter from the
            // current input.
            if (Time() < lastTime) first = true;

            lastTime = Time();

            float sf = 1.0F / dt;
            // Normalised angular cutoff: dt = 0.01 s gives a 100 Hz rate, so a 10 Hz cutoff gives
            // c ≈ 0.628 rad.
            float c = (float)(2.0 * (Math.PI) * cutoffFrequency() / sf);

            float a = (float)(0.5 * (1 - 0.5 * Math.Sin(c)) / (1 + 0.5 * Math.Sin(c)));
            float b = (float)((0.5 + a) * Math.Cos(c));
            float c0 = (float)((0.5 + a - b) / 2);
            float c1 = (float)(0.5 + a - b);
            float c2 = c0;
            float c3 = (float)(-2 * b);
            float c4 = (float)(2 * a);

            float c_input = input();

            if (first)
            {
                first = false;
                // Filling all history with the first input starts the filter in steady state; the
                // coefficients sum to unity gain, so equal history gives an output equal to that
                // input.
                m_xnz1 = m_xnz2 = m_ynz1 = m_ynz2 = c_input;
                lastV = c_input;
            }


            lastV = c0 * c_input + c1 * m_xnz1 + c2 * m_xnz2 - c3 * m_ynz1 - c4 * m_ynz2;

            // History shifts only after the output is computed, since that output uses the
            // previous samples.
            m_xnz2 = m_xnz1;
            m_xnz1 = c_input;

            m_ynz2 = m_ynz1;
            m_ynz1 = lastV;


            return (lastV);

        }


    }
}
