/*
 * Counts threshold crossings of its first dependency, checking one sample each time makeValue runs
 * and returning the running total. Property "th" sets the threshold and "m" chooses rising ("r"),
 * falling ("f") or both ("b") edges; the count and last level persist between calls.
 */
namespace JalnoNor.PhysLoggerMath.Quantity
{
    public class EdgeCounterQuantity : LoggerVMQuantity
    {

        public float threshold = 1;
        /// <summary>
        /// 0 means no sample seen yet, 1 above threshold, -1 at or below it.
        /// </summary>
        private int lastLevel = 0;

        public bool countRising = true;
        public bool countFalling = false;

        private int count = 0;

        public EdgeCounterQuantity() : base((ClassIDs)ClassIDs.Defined.EDGE_COUNTER, 1)
        {

        }

        public override string getPropertyValue(string property)
        {

            if (property == "th")
                return threshold.ToString();
            else if (property == "m")
            {
                // Any mode text other than "r", "f" or "b" clears both flags, and this getter then
                // reports "f".
                if (countRising && countFalling)
                    return "b";
                else if (countRising)
                    return "r";
                else return "f";
            }
            else
                return base.getPropertyValue(property);
        }

        public override bool setPropertyValue(string property, string value)
        {
            if (property == "th")
                threshold = float.Parse(value);
            else if (property == "m")
            {
                countRising = value == "r" || value == "b";
                countFalling = value == "f" || value == "b";
            }
            // Runs for every property, including "th" and "m", so the result is always the base
            // class's answer.
            return base.setPropertyValue(property, value);
        }

        public override float makeValue()
        {
            float V = 0;
            // A missing dependency reads as 0, which counts as low.
            if (Dependencies[0] != null)
                V = Dependencies[0].getValue();

            // A value equal to the threshold counts as low.
            if (V > threshold)
            {
                // Because lastLevel starts at 0, the first sample always counts as an edge: with
                // threshold 1, a first value of 2 in rising mode makes the count 1.
                if (lastLevel != 1)
                    if (countRising) count++;
                lastLevel = 1;
            }
            else
            {
                if (lastLevel != -1)
                    if (countFalling) count++;
                lastLevel = -1;
            }
            // The count is cumulative and never reset by this code.
            return count;
        }


    }

}
