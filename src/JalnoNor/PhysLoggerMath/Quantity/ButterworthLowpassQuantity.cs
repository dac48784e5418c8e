using System;

namespace JalnoNor.PhysLoggerMath.Quantity
{
    /// <summary>
    /// The virtual logger's Butterworth low-pass: the low-pass filter, with its constant cutoff
    /// kept below half of the rate it is computed at (once per HWTimeQuantity.period ms), where
    /// the filter's recursion stops being stable.
    /// </summary>
    public class ButterworthLowpassQuantity : LowPassFilterQuantity
    {
        public ButterworthLowpassQuantity(HWTimeQuantity time) : base(time)
        {

        }

        public override void setDependency(int depIndex, float value)
        {
            // At most 0.4 of the rate: e.g. the wizard's 50 Hz is computed as 40 Hz at 10 ms.
            if (depIndex == 1)
                value = Math.Min(value, 400f / ((HWTimeQuantity)TimeQ).period);
            base.setDependency(depIndex, value);
        }
    }
}
