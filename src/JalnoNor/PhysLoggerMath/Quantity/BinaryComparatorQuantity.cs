/*
 * Picks one of two dependency values by comparing two others: the live value is the third
 * dependency when the first is strictly greater than the second, otherwise the fourth; the
 * averaged variant compares the base average against the midpoint of those two candidates.
 */
namespace JalnoNor.PhysLoggerMath.Quantity
{
    public class BinaryComparatorQuantity : BinaryOpQuantity
    {

        public BinaryComparatorQuantity() : base((ClassIDs)ClassIDs.Defined.BIN_COMP, 2)
        {


        }

        public override float makeValue()
        {

            return (LoggerQuantity.SafeGetQuantityValue(Dependencies[0]) > LoggerQuantity.SafeGetQuantityValue(Dependencies[1])) ? LoggerQuantity.SafeGetQuantityValue(Dependencies[2]) : LoggerQuantity.SafeGetQuantityValue(Dependencies[3]);
        }
        public override float makeValueAveraged()
        {
            // The midpoint of the two candidates is the threshold; for example, candidates 5 and 0
            // give 2.5, so a base average of 3 yields 5 and an average of exactly 2.5 yields 0.
            float c = (LoggerQuantity.SafeGetQuantityValue(Dependencies[2]) + LoggerQuantity.SafeGetQuantityValue(Dependencies[3])) / 2;
            return (base.makeValueAveraged() > c) ? LoggerQuantity.SafeGetQuantityValue(Dependencies[2]) : LoggerQuantity.SafeGetQuantityValue(Dependencies[3]);
        }



    }


}
