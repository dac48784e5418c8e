/*
 * Clamps its single dependency into [lowerLimit, upperLimit], returning 0 for NaN input or a null
 * slot and upperLimit for either infinity. The "low" and "up" properties print the limits with six
 * decimals. When set, each pushes the other limit along so lower never exceeds upper.
 */
namespace JalnoNor.PhysLoggerMath.Quantity
{
    public class RangeQuantity : LoggerVMQuantity
    {
        public float lowerLimit = 0;
        public float upperLimit = 1;
        public RangeQuantity() : base((ClassIDs)ClassIDs.Defined.Range,1)
        {
        }
        public override float makeValue()
        {
            if (Dependencies[0] != null)
            {
                // Example with limits 2 and 5: 7 gives 5, 1 gives 2, negative infinity gives 5,
                // and NaN gives 0, which lies outside the range.
                if (float.IsNaN(Dependencies[0].getValue()))
                    return 0;
                else
                if (float.IsInfinity(Dependencies[0].getValue()))
                    return upperLimit;
                else
                if (Dependencies[0].getValue() < lowerLimit)
                    return lowerLimit;
                else
                if (Dependencies[0].getValue() > upperLimit)
                    return upperLimit;
                else
                    return Dependencies[0].getValue();
            }
            else
                return 0;
        }

        public override string getPropertyValue(string property)
        {
            if (property == "low")
                return lowerLimit.ToString("F6");
            else
            if (property == "up")
                return upperLimit.ToString("F6");
            else
                return base.getPropertyValue(property);
        }

        public override bool setPropertyValue(string property, string value)
        {
            if (property == "low")
            {
                // Text that is not a number makes float.Parse throw; a parsed NaN or infinity
                // becomes 0.
                lowerLimit = float.Parse(value);
                if (float.IsNaN(lowerLimit))
                    lowerLimit = 0;
                else
                    if (float.IsInfinity(lowerLimit))
                    lowerLimit = 0;
                // Setting low to 3 while the limits are 0 and 1 raises upper to 3, leaving the
                // range [3, 3].
                if (lowerLimit > upperLimit)
                    upperLimit = lowerLimit;
            }

            else
                if (property == "up")
            {
                upperLimit = float.Parse(value);

                if (float.IsNaN(upperLimit))
                    upperLimit = 0;
                else
                    if (float.IsInfinity(upperLimit))
                    upperLimit = 0;
                if (upperLimit < lowerLimit)
                    lowerLimit = upperLimit;
            }
            else
                return base.setPropertyValue(property, value);
            return true;
        }

    }
}
