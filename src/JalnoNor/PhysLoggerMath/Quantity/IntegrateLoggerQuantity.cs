/*
 * Accumulates a running integral of its dependency, adding input × (Time() − previous time) on
 * each call. lastX starts at 0, so a first call at time 0.5 with input 2 adds 1.
 */
namespace JalnoNor.PhysLoggerMath.Quantity
{
    public class IntegrateLoggerQuantity : TimeBasedQuantity
    {

        float sum = 0;
        float lastX = 0;
        
        public IntegrateLoggerQuantity(LoggerQuantity time) : base(time,(ClassIDs)ClassIDs.Defined.Integrate,1)
        {
        }

        public override float makeValue()
        {
            float dt = 0;
            dt = Time() - lastX;
            lastX = Time();
           
            sum += dt * SafeGetQuantityValue(Dependencies[0]);
            
            return sum;
        }
    }
}
