/*
 * Estimates the time derivative of its dependency from the last four (time, value) samples,
 * shifting both histories left and appending the newest on each call. The result is the four-point
 * one-sided difference at the oldest sample over the mean step dx: values 0, 1, 2, 3 at spacing
 * 0.1 give 6 / 0.6 = 10. A dx of 0 or less returns 0.
 */
namespace JalnoNor.PhysLoggerMath.Quantity
{
    public class _4PointDifferentiationLoggerQuantity : TimeBasedQuantity
    {
        float[] f = new float[4];
        float[] xHistory = new float[4];

        public _4PointDifferentiationLoggerQuantity(LoggerQuantity t ) : base(t, (ClassIDs)ClassIDs.Defined._4PointDifferentiation,1)
        {

        }

        public override float makeValue()
        {
            float dx;
            for(int i=0;i<3;i++)
            {
                xHistory[i] = xHistory[i + 1];
                f[i] = f[i + 1];
            }
            xHistory[3] = Time();
            f[3] = SafeGetQuantityValue(Dependencies[0]);

            dx = 0;
            for (int i = 0; i < 3; i++)
                dx += (xHistory[i + 1] - xHistory[i]) / 3;
            if (dx > 0)
                return (2 * f[3] - 9 * f[2] + 18 * f[1] - 11 * f[0]) / (6 * dx);
            else
                return 0;
        }
    }
}
