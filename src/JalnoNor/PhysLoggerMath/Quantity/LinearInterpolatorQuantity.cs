/*
 * Maps its input through a table of (X, Y) points by straight-line interpolation, extrapolating
 * from the first or last segment outside the table. The table is either the user-defined CustomX
 * and CustomY lists or the preset arrays. DataType chooses between them, and Length, X and Y read
 * from whichever is active. The "type" property switches source or sizes the custom table, and
 * "xN" and "yN" read or write point N of the custom table only.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalnoNor.PhysLoggerMath.Quantity
{
    public class LinearInterpolatorQuantity : LoggerVMQuantity
    {
        byte presetDataLength = 0;
        public enum LinearInterpolatorDataType : byte
        {
            UserDefined = 0,
            AD8495_K = 1


        }

        LinearInterpolatorDataType DataType = LinearInterpolatorDataType.UserDefined;

        public LinearInterpolatorQuantity() : base((ClassIDs)ClassIDs.Defined.LinearInterpolator, 1)
        {
        }

        /// <summary>
        /// Line through (x0, y0) and (x1, y1): for (0, 0) and (2, 10), m = 5 and c = 0, so x = 1
        /// gives 5. Equal x0 and x1 make m infinite or NaN.
        /// </summary>
        float interpolate(float x, float x0, float x1, float y0, float y1)
        {
            float m = ((y1 - y0) / (x1 - x0));
            float c = (y0 - x0 * m);
            return m * x + c;
        }

        List<float> CustomX = new List<float>();
        List<float> CustomY = new List<float>();

        float[] presetX;
        float[] presetY;

        /// <summary>
        /// A custom count above 255 does not fit the byte; in the default unchecked context 300
        /// becomes 44.
        /// </summary>
        byte Length()
        {
            return (byte)(DataType == LinearInterpolatorDataType.UserDefined ? CustomX.Count : presetDataLength);
        }
        public override float makeValue()
        {
            if (Length() < 2) return 0;
            float x = 0;
            x = SafeGetQuantityValue(Dependencies[0]);
            // X() and Y() copy the custom lists into new arrays on each call. With X = {0, 10, 20}
            // and Y = {0, 100, 400}, x = −5 uses the first segment and gives −50, and x = 25 uses
            // the last and gives 550.
            if (x <= X()[0])
                return interpolate(x, X()[0], X()[1], Y()[0], Y()[1]);
            else
                if (x >= X()[Length() - 1])
                return interpolate(x, X()[Length() - 2], X()[Length() - 1], Y()[Length() - 2], Y()[Length() - 1]);
            else
            {
                // Segments are searched in order, which assumes ascending X. With the same table,
                // x = 15 lands in segment 1, where m = 30 and c = −200, giving 250.
                for (int i = 0; i < Length() - 1; i++)
                {
                    if (x >= X()[i] && x <= X()[i + 1])
                        return interpolate(x, X()[i], X()[i + 1], Y()[i], Y()[i + 1]);
                }
                // Reached when no segment brackets x, as for a NaN input, which fails every
                // comparison, or for X values out of order.
                return 0;
            }
        }

        float[] X()
        {
            if (DataType == LinearInterpolatorDataType.UserDefined)
                return CustomX.ToArray();
            else
                return presetX;
        }
        float[] Y()
        {
            if (DataType == LinearInterpolatorDataType.UserDefined)
                return CustomY.ToArray();
            else
                return presetY;
        }

        public override bool setPropertyValue(string prop, string value)
        {
            if (prop == F("type"))
            {

                if(value==F("AD8495-K"))
                {
                    // The preset takes AD8495_K_VMap as X and AD8495_K_TMap as Y. The custom lists
                    // stay untouched until the next count is set.
                    presetX = AD8495_K_VMap;
                    presetY = AD8495_K_TMap;
                    presetDataLength = 52;
                    DataType = LinearInterpolatorDataType.AD8495_K;
                }
                else
                {
                    // Any value other than the preset name is parsed as a point count. The table
                    // is rebuilt as that many zero points, and earlier points are lost; a value
                    // that is no count is refused and leaves the table.
                    if (!int.TryParse(value, out int count)) return false;
                    CustomX.Clear();
                    CustomY.Clear();
                    // A count of 0 or less leaves both lists empty, so makeValue returns 0 until
                    // at least two points exist.
                    for (int i = 0; i < count; i++)
                    {
                        CustomX.Add(0);
                        CustomY.Add(0);
                    }

                    DataType = LinearInterpolatorDataType.UserDefined;

                }
                
            }
            else
                if (prop.StartsWith(F("x")))
            {
                // Points of the preset table cannot be changed.
                if (DataType != LinearInterpolatorDataType.UserDefined) return false;
                // The index follows the letter, as in "x3". An index outside the current length, or
                // a value that is no number, is refused.
                if (!int.TryParse(prop.Substring(1), out int i) || i < 0 || i >= CustomX.Count || !float.TryParse(value, out float x)) return false;
                CustomX[i] = x;
            }
            else
                if (prop.StartsWith(F("y")))
            {
                if (DataType != LinearInterpolatorDataType.UserDefined) return false;
                if (!int.TryParse(prop.Substring(1), out int i) || i < 0 || i >= CustomY.Count || !float.TryParse(value, out float x)) return false;
                CustomY[i] = x;
            }
            else
                return base.setPropertyValue(prop, value);
            return true;
        }
        public override string getPropertyValue(string prop)
        {
            // Returns the count as text in custom mode, so it round-trips through
            // setPropertyValue. In preset mode, "xN" and "yN" fail the type test and go to the
            // base class.
            if (prop == F("type"))

                return DataType == LinearInterpolatorDataType.AD8495_K ? F("AD8495-K") : Length().ToString();

            else
                            if (prop.StartsWith(F("x")) && DataType == LinearInterpolatorDataType.UserDefined)
            {
                // Reads outside the table, or with no index after the letter (as "xz"), return "0".
                if (!int.TryParse(prop.Substring(1), out int i) || i < 0 || i >= Length())
                    return "0";
                else
                    return X()[i].ToString();
            }
            else
                if (prop.StartsWith(F("y")) && DataType == LinearInterpolatorDataType.UserDefined)
            {
                if (!int.TryParse(prop.Substring(1), out int i) || i < 0 || i >= Length())
                    return "0";
                else
                    return Y()[i].ToString();
            }
            else
                return base.getPropertyValue(prop);
        }

        static float[] AD8495_K_TMap = (new double[]{13.16, 33.16, 53.16, 73.16, 93.16, 113.16, 133.16, 153.16, 173.16, 193.16, 213.16, 233.16, 253.16, 273.16, 293.16,
298.16,313.16,333.16,353.16,373.16,393.16,413.16,433.16,453.16,473.16,493.16,513.16,533.16,553.16,573.16,593.16,613.16,633.16,653.16,673.16,693.16,713.16,733.16,753.16,773.16,793.16,813.16,833.16,853.16,873.16,893.16,913.16,933.16,953.16,973.16,993.16,1013.16}).Select<double,float>((v)=>(float)v).ToArray();



        /// <summary>
        /// Both tables have 52 entries, matching presetDataLength, and this X column rises steadily
        /// as the segment search expects.
        /// </summary>
        static float[] AD8495_K_VMap = (new double[]{-0.786,-0.774,-0.751,-0.719,-0.677,-0.627,-0.569,-0.504,-0.432,-0.355,-0.272,-0.184,-0.093,0.003,0.1,0.125,0.2,0.301,0.402,0.504,0.605,0.705,0.803,0.901,0.999,1.097,1.196,1.295,1.396,1.497,1.599,1.701,1.803,1.906,2.01,2.113,2.217,2.321,2.425,2.529,2.634,2.738,2.843,2.947,3.051,3.155,3.259,3.362,3.465,3.568,3.67,3.772}).Select<double, float>((v) => (float)v).ToArray();
    }
}
