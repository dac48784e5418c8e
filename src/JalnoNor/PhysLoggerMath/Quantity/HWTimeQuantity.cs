/*
 * Turns a microsecond counter supplied by the caller into a time in seconds, storing the reading
 * in 50 µs ticks and subtracting an offset set through setOffset. Property "p" stores and reports
 * an integer period.
 */
using System;

namespace JalnoNor.PhysLoggerMath.Quantity
{
    public class HWTimeQuantity : LoggerVMQuantity
    {
        /// <summary>
        /// Called on every makeValue, so each read samples the hardware counter anew.
        /// </summary>
        private Func<UInt32> micros;
        public uint CacheU32_50us {
            get {
                return _c_c_32_50;
            }
            set
            {
                if(value < _c_c_32_50)
                {

                }

                _c_c_32_50 = value;

                if (_c_c_32_50 > 28624000)
                {

                }
            }

        }
         
        /// <summary>
        /// Only stored and reported through property "p" here.
        /// </summary>
        public int period = 10;

        private uint CacheU32_timeCycles = 0;
        private uint _c_c_32_50 = 0;

        private float offset = 0;

        public HWTimeQuantity(Func<UInt32> micros) : base((ClassIDs)ClassIDs.Defined.HWTIME_REGISTER, 0)
        {
            this.micros = micros;

        }

        public override float makeValue()
        {


            // Dividing by 50 turns microseconds into 50 µs ticks.
            CacheU32_50us = micros.Invoke() / 50;


            // 20000 ticks of 50 µs make one second: a reading of 1,000,000 µs gives 20000 ticks
            // and 1.0 s before the offset; each counted cycle adds uint.MaxValue / 20000.
            return ( (((float)CacheU32_50us) / 20000f) - offset + (uint.MaxValue / 20000f) * CacheU32_timeCycles);
        }

        public override bool setPropertyValue(string property, string value)
        {
            if (property == "p")
                period = int.Parse(value);
            else
                return base.setPropertyValue(property, value);
            return true;
        }

        public override string getPropertyValue(string property)
        {
            if (property == "p")
                return period.ToString();
            else
                return base.getPropertyValue(property);
        }



        internal void setOffset(float _offset){
            offset = _offset;
        }


    }
}
