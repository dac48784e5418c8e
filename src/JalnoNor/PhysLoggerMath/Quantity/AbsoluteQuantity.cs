/*
 * Returns the absolute value of its one dependency as a float, and 0 while that dependency slot
 * holds null.
 */
using JalnoNor.PhysLoggerMath;
using System;

namespace JalnoNor.PhysLoggerMath.Quantity
{
    public class AbsoluteQuantity : LoggerVMQuantity
    {
        public AbsoluteQuantity() : base((ClassIDs)ClassIDs.Defined.Absolute,1)
        {
        }
        public override float makeValue()
        {
            if (Dependencies[0]!=null)
                return (float)Math.Abs(Dependencies[0].getValue());
            else
                return 0;
        }
    }
}
