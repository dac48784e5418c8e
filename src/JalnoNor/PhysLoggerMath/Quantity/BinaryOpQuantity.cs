using JalnoNor.PhysLoggerMath;
using JalnoNor.PhysLoggerMath.Quantity;
using System;

namespace JalnoNor.PhysLoggerMath.Quantity
{
    public class BinaryOpQuantity : LoggerVMQuantity
    {
        /// <summary>
        /// Adds 2 to the count passed in, so every subclass gets operand slots 0 and 1 in front of
        /// any extra inputs.
        /// </summary>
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
            // The operands are read directly, without SafeGetQuantityValue, unlike the multiplier.
            return (Dependencies[0].getValue() + Dependencies[1].getValue());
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
            // Float division: a zero divisor gives infinity or NaN rather than an exception.
            return (Dependencies[0].getValue() / Dependencies[1].getValue());
       }
    }
    public class ExponentQuantity : BinaryOpQuantity
    {
        public ExponentQuantity() : base((ClassIDs)ClassIDs.Defined.Exponent, 0)
        {
        }
        public override float makeValue()
        {
            // Computed in double and narrowed to float. A negative base with a fractional exponent
            // gives NaN.
            return (float)Math.Pow(Dependencies[0].getValue(), Dependencies[1].getValue());
        }
    }

}
