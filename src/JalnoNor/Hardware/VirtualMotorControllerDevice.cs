/*
 * Simulates a motor controller with three quantities, power, location and speed, of which only the
 * speed quantity handles properties. Its set and get handlers share the mode, power flag, label,
 * suffix and tf factor stored in this object, so a value written through set is what get reports
 * next. The minimum and maximum speeds are fixed and are returned as invariant-culture text, so
 * the decimal point does not depend on the machine's locale.
 */
using JalnoNor.PhysLoggerMath.Quantity;

namespace JalnoNor.Hardware
{
    public class VirtualMotorControllerDevice : VirtualPhysInstrumentDevice
    {
        public int SpeedControlMode { get; private set; }

        float minimumSpeedInSI = -30.368729f;
        float maximumSpeedInSI = 30.368729f;
        bool p = false;

        float TF = 1.000f;

        public string Title { get; private set; } = "Setup displacement";
        public string Suffix { get; private set; }

        public VirtualMotorControllerDevice() : base("MotorController")
        {
            Qs = [
                new VirtualMultiserialClientQuantity(ClassIDs.Defined.Power,0),
                new VirtualMultiserialClientQuantity(ClassIDs.Defined.Location,0),
                new VirtualMultiserialClientQuantity(ClassIDs.Defined.Speed,0){
                    OnSetProperty = delegate (object s, VirtualMultiserialClientQuantity.QuantityPropertyEventArgs e) {
                        string prop = e.Property;
                        string value = e.Value;
                        if (prop == "mode")//Displacement or Speed Mode
                        {
                            // Asking for displacement with "0" while in speed mode also powers the
                            // simulated motor off. The line below treats any value other than
                            // "speed" as displacement.
                            if(value=="0" && SpeedControlMode != 0)
                            p = false;
                            SpeedControlMode = value == "speed" ? 1 : 0;
                            // The title follows the mode only while it is still one of the two
                            // default labels. After a "label" write such as "Arm", switching modes
                            // leaves "Arm" unchanged.
                            if (Title == "Setup displacement" && SpeedControlMode == 1)
                                Title = "Setup speed";
                            else if (Title == "Setup speed" && SpeedControlMode == 0)
                                Title = "Setup displacement";
                        }
                        else if (prop == "power") //Power On or off
                            p = value == "1";
                        else if (prop == "label")
                            Title = value;
                        else if (prop == "suffix")
                            Suffix = value;
                        else if (prop == "tf" && float.TryParse(value, out float tf))
                            TF = tf;
                        else
                            return false;
                        // Returning false for an unknown property, or a "tf" that is no number, lets
                        // the caller tell that the setting was not accepted.
                        return true;
                    },
                    OnGetProperty= delegate (object s, VirtualMultiserialClientQuantity.QuantityPropertyEventArgs e) {
                    string prop = e.Property;
                    // Mode reads back as "speed" or "disp", so a client that wrote "0" reads
                    // "disp".
                    if (prop == "mode") //Displacement or Speed Mode
                        return SpeedControlMode == 1 ? "speed" : "disp";
                    else if (prop == "min v") //In speed in SI Units
                        return minimumSpeedInSI.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    else if (prop == "max v")//In speed in SI Units
                        return maximumSpeedInSI.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    else if (prop == "power")//Power On or off
                        return p ? "1" : "0";
                    else if (prop == "label")
                        return Title;
                    else if (prop == "suffix")
                        return Suffix;
                    else if (prop == "tf")
                        return TF.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    // Unknown properties read as an empty string.
                    return "";
                    }
                }
            ];
        }
    }
}
