namespace JalnoNor.PhysLoggerMath.Quantity
{
    /// <summary>
    /// Holds a fixed value with no time dependence; invalidate does nothing because there is no
    /// cached result to drop.
    /// </summary>
    public class ConstantQuantity  : LoggerVMQuantity
    {
        public override string ToString()
        {
            return "Constant Quantity: " + Value.ToString();
        }

        public float Value { get; set; } = 0;

        public ConstantQuantity(float v) : base((ClassIDs)ClassIDs.Defined.Constant, 1)
        {
            Value = v;
        }

        public override void invalidate()
        {
            
        }

        public override float getValue()
        {
            return Value;
        }

        public override void setValue(float value)
        {
            Value = value;
        }

        public override float makeValue()
        {
            return Value;
        }
    }

    /// <summary>
    /// A constant that starts at 0 and is relabelled with the UserControlledQuantity class ID, so the value is
    /// expected to be set from outside.
    /// </summary>
    public class UserControlledLoggerQuantity : ConstantQuantity
    {
        public UserControlledLoggerQuantity() : base(0)
        {
            ClassID = ClassIDs.Defined.UserControlledQuantity;
        }
    }
}
