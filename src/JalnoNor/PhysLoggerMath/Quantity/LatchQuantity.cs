/*
 * Holds a captured value of the target (slot 0) once the trigger (slot 1) reaches triggerLevel.
 * While latched, it clears to 0 when the reset (slot 2) reaches the same level. Reset is checked
 * before trigger, so when both are high in one call the trigger wins and the target is captured
 * again.
 */
namespace JalnoNor.PhysLoggerMath.Quantity
{
    public class LatchQuantity : LoggerVMQuantity
    {
        float latchedValue = 0;
        bool latchStatus = false;
        public float triggerLevel = 1;

        float target()
        {
            return SafeGetQuantityValue(Dependencies[0]);
        }
        float trigger()
        {
            return SafeGetQuantityValue(Dependencies[1]);
        }
        float reset()
        {
            return SafeGetQuantityValue(Dependencies[2]);
        }


        public override float makeValue()
        {
            if (latchStatus == true) //if is latched
            {
                if (reset() != 0) //reset is connected
                {
                    if (reset() >= triggerLevel) //if reset is above threshold
                    {
                        latchedValue = 0;
                        latchStatus = false;
                    }
                }

            }
            // While the trigger stays at or above the level, the value follows the target on every
            // call. An input of exactly 0 is skipped like an unconnected one. Example with level
            // 1: trigger 1.5 and target 7 give 7, which is held after the trigger falls.
            if (trigger() != 0) //trigger is connected
            {
                if (trigger() >= triggerLevel) //if trigger is above threshold
                {
                    latchStatus = true;
                    latchedValue = target();

                }
            }

            return latchedValue;
        }
        
        public LatchQuantity() : base((ClassIDs)ClassIDs.Defined.Latch, 3)
        {
            
        }
        public override string getPropertyValue(string property)
        {
            if (property == "tl")
                return triggerLevel.ToString();
            return base.getPropertyValue(property);
        }

        public override bool setPropertyValue(string property, string value)
        {
            if (property == "tl")
                triggerLevel = float.Parse(value);
            else
                return base.setPropertyValue(property, value);
            return true;
        }
    }
}
