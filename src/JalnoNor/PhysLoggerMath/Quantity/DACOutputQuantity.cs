/*
 * Holds a value written through setValue after passing it through a linear calibration whose gain
 * "cpm" and offset "cpc" are read and written as properties; makeValue returns the stored result.
 * Properties are matched by prefix, and anything else goes to the base class.
 */
using System;

namespace JalnoNor.PhysLoggerMath.Quantity
{
    public class DACOutputQuantity : LoggerVMQuantity
    {

        /// <summary>
        /// Fixed by the constructor and only readable outside.
        /// </summary>
        public int ChannelID { get; private set; }

        /// <summary>
        /// Already calibrated; makeValue returns it unchanged.
        /// </summary>
        private float VirtualDacOut = 0;
        /// <summary>
        /// Gain and offset start at 1 and 0, so values pass through unchanged until the properties
        /// are set.
        /// </summary>
        private float m = 1, c = 0;
        public DACOutputQuantity(int id) : base((ClassIDs)ClassIDs.Defined.DAC, 1)
        {
            ChannelID = id;
        }

        public override string getPropertyValue(string property)
        {
            if (property.StartsWith("cpm")) return m.ToString();
            else if (property.StartsWith("cpc")) return c.ToString();
            else return base.getPropertyValue(property);
        }

        //Overload(string, string): Sets the value that will be considered as property

        public override bool setPropertyValue(string property, string value)
        {

            if (property.StartsWith("cpm"))
            {
                // float.Parse throws on text that is not a number, leaving the gain unchanged.
                m = float.Parse(value);
                return true;
            }
            else if (property.StartsWith("cpc"))
            {
                c = float.Parse(value);
                return true;
            }
            else return base.setPropertyValue(property, value);
        }

        //Overload: Return the value of the quantity

        public override float makeValue()
        {
            return VirtualDacOut;
        }

        //Overload(float): Sets the value of this quantity directly

        public override void setValue(float V)
        {
            // The calibration is applied once, at write time: with m = 2 and c = 0.5, setValue(3)
            // stores 6.5, and changing m or c later does not rescale a value already stored.
            VirtualDacOut = V * m + c;
        }

    }


}
