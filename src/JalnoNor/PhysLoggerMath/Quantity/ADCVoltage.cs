/*
 * Converts the raw ADC count held in element 0 of a shared array into a value scaled by the gain
 * step in selectedGain. It also exposes the gain, calibration and range labels as string
 * properties. The constructor keeps the caller's array itself, so whatever the caller writes into
 * element 0 is what the next makeValue call reads. Properties name an array slot by the digit
 * after the prefix, as "cpm1" or "rs2".
 */
using System;

namespace JalnoNor.PhysLoggerMath.Quantity
{
    public class ADCVoltage : LoggerVMQuantity
    {
        private int ChannelID=-1;
        private bool hasDG444= false;
        public int[] pointerToRawADCValue = null;
        public float[] gainMultiplier = new float[] { 1, 10, 200 };
        public int selectedGain = 0;
        public int[] calibC = new int[] { -2048, -2048, -2048};
        public float[] calibM = new float[] { 2048, 20480, 409600 };

        public ADCVoltage(int id, int[] pointerToRawADCValue) : base((ClassIDs)ClassIDs.Defined.ADCInput, 0)
        {
            this.pointerToRawADCValue = pointerToRawADCValue;
            this.ChannelID = id;
        }

        public override float makeValue()
        {
                    // Example at gain index 0 (multiplier 1): a raw 4096 gives (1 × 0.1 − 0.05) ×
                    // 1000 = 50, and a raw 2048 gives 0. At index 2 (multiplier 200) the same 4096
                    // reading gives 0.25. selectedGain must stay within 0 to 2.
                    return (pointerToRawADCValue[0] / 4096f * 0.1f - 0.05f) * (1000f / gainMultiplier[selectedGain]);
        }

        public override string getPropertyValue(string property)
        {
            if(property=="spr")
                return "4";
            else if (property=="sr")
                return selectedGain.ToString();
            else if (property.StartsWith("cpm"))
                return calibM[property[3] - '0'].ToString();
            else if (property.StartsWith("cpc"))
                return calibC[property[3] - '0'].ToString();
            else
            {
                if (property.StartsWith("rs"))
                {
                    int ch = property[2] - '0';
                    
                    switch(ch)
                    {
                        case 0:
                        return "+-10V";
                        case 1:
                        return "+-1V";
                        case 2:
                        return "+-50mV";
                        case 3:
                        return "Auto";
                    }
                }
                return base.getPropertyValue(property);
            }
            
        }

        public override bool setPropertyValue(string property, string value)
        {
            if (property == F("sr"))
            {
                selectedGain = int.Parse(value);
                return true;
            }
            else if(property.StartsWith(F("cp")))
            {
                if(property[2]=='m')
                {
                    calibM[property[3] - '0'] = float.Parse(value);
                }
                else if (property[2] == 'c')
                {
                    calibC[property[3] - '0'] = int.Parse(value);
                }
                return true;
            }
            else if(property==F("dg"))
            {
                hasDG444 = value == F("444");
                return true;
            }
            else
            return base.setPropertyValue(property, value);
        }

    }
}
