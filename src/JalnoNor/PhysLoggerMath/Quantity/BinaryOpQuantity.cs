/*
 * Two-input quantities that read A from Dependencies[0] and B from Dependencies[1] through
 * SafeGetQuantityValue and combine them on each makeValue call. The shared base adds two to the
 * dependency count it receives, and every subclass here passes 0, so each asks for two slots. The
 * arithmetic classes each fix one operation. ExtensionBlockQuantity picks its operation from
 * ClassID.ID and keeps state between calls for the alternator and sample-and-hold cases.
 */
using JalnoNor.PhysLoggerMath;
using JalnoNor.PhysLoggerMath.Quantity;
using System;

namespace JalnoNor.PhysLoggerMath.Quantity
{
    public class BinaryOpQuantity : LoggerVMQuantity
    {
        public BinaryOpQuantity(ClassIDs classID, int noOfDependencies) : base(classID,noOfDependencies + 2)
        {
        }


    }
    public class BinaryAdderQuantity : BinaryOpQuantity
    {
        public BinaryAdderQuantity() : base((ClassIDs)ClassIDs.Defined.BinaryAdder, 0)
        {
        }
        public override float makeValue()
        {
            return (SafeGetQuantityValue(Dependencies[0]) + SafeGetQuantityValue(Dependencies[1]));
        }
    }
    public class BinaryMultiplierQuantity : BinaryOpQuantity
    {
        public BinaryMultiplierQuantity() : base((ClassIDs)ClassIDs.Defined.BinaryMultiplier, 0)
        {
        }
        public override float makeValue()
        {
            return (SafeGetQuantityValue(Dependencies[0]) * SafeGetQuantityValue(Dependencies[1]));
        }
    }
    public class BinaryDividerQuantity : BinaryOpQuantity
    {
        public BinaryDividerQuantity() : base((ClassIDs)ClassIDs.Defined.BinaryDivider, 0)
        {
        }
        public override float makeValue()
        {
            // Float division does not throw on a zero B: 1/0 gives positive infinity and 0/0 gives
            // NaN.
            return (SafeGetQuantityValue(Dependencies[0]) / SafeGetQuantityValue(Dependencies[1]));
       }
    }
    public class ExponentQuantity : BinaryOpQuantity
    {
        public ExponentQuantity() : base((ClassIDs)ClassIDs.Defined.Exponent, 0)
        {
        }
        public override float makeValue()
        {
            return (float)Math.Pow(SafeGetQuantityValue(Dependencies[0]), SafeGetQuantityValue(Dependencies[1]));
        }
    }
    /// <summary>
    /// The extension blocks, reading A and B: SUB A - B; AND, OR, XOR, NOT (of A) 1 or 0, nonzero
    /// true; EQUALS 1 when A = B; CLOG log10 A; BOOLSWITCH A while B != 0, else 0; ALTERNATOR
    /// flips 0/1 each time A rises above 0; SAMPLE_AND_HOLD follows A while B != 0, else holds.
    /// </summary>
    public class ExtensionBlockQuantity : BinaryOpQuantity
    {
        bool aHigh = false;
        float held = 0;
        public ExtensionBlockQuantity(ClassIDs classID) : base(classID, 0)
        {
        }
        public override float makeValue()
        {
            // Both inputs are read on every call, even for cases that use only A.
            float a = SafeGetQuantityValue(Dependencies[0]), b = SafeGetQuantityValue(Dependencies[1]);
            switch (ClassID.ID)
            {
                case ClassIDs.Defined.SUB: return a - b;
                case ClassIDs.Defined.BAND: return (a != 0 && b != 0) ? 1 : 0;
                case ClassIDs.Defined.BOR: return (a != 0 || b != 0) ? 1 : 0;
                case ClassIDs.Defined.BXOR: return ((a != 0) != (b != 0)) ? 1 : 0;
                case ClassIDs.Defined.BNOT: return (a == 0) ? 1 : 0;
                case ClassIDs.Defined.EQUALS: return (a == b) ? 1 : 0;
                // Log10 of 0 gives negative infinity, and of a negative A gives NaN.
                case ClassIDs.Defined.CLOG: return (float)Math.Log10(a);
                case ClassIDs.Defined.BOOLSWITCH: return (b != 0) ? a : 0;
                case ClassIDs.Defined.ALTERNATOR:
                    // Trace from the start state: A = 0, 2, 3, 0, 1 yields 0, 1, 1, 1, 0, since
                    // only a step from not-above-0 to above-0 flips the output.
                    if (a > 0 && !aHigh) held = 1 - held;
                    aHigh = a > 0;
                    return held;
                // Every ID not named above also ends here.
                default: // SAMPLE_AND_HOLD
                    if (b != 0) held = a;
                    return held;
            }
        }
    }

}
