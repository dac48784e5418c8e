/*
 * Simulates a two-channel power supply with a local and a remote output, each a PowerSupply
 * holding its set voltage, current and power. Six VCPQuantity objects, three per channel, send
 * writes to the matching setter and return rippled readings, so reported values wobble by up to
 * two percent around what was set. A device quantity handles the range setting and each channel's
 * control mode through string properties. Two relay quantities sit between the channel quantities
 * and the device quantity in the list.
 */
using System;
using JalnoNor.PhysLoggerMath.Quantity;

namespace JalnoNor.Hardware
{
    public class VirtualPhysVoltDevice : VirtualPhysInstrumentDevice
    {
        public enum ControlMode
        {
            CVCC, Power
        }
        public enum PhysWattQuantityType : byte
        {
            VoltageQuantity,
            CurrentQuantity,
            PowerQuantity
        }
        public enum SupplyRange {
            Independant,
            BiPolar,
            DoubleRange,
            AC
        }
        /// <summary>
        /// Shared by both channels, and read or written only through the device quantity's "range"
        /// property.
        /// </summary>
        SupplyRange PSRange = SupplyRange.Independant;
        public class PowerSupply {
            public string Name { get; private set; }
            ControlMode Controller = ControlMode.CVCC;
            public float V { get; private set; } = 0; //Voltage
            public float C { get; private set; } = 0; //Current
            public float P { get; private set; } = 0; //Power
            public PowerSupply(string name) { 
                Name = name;
            }

            public ControlMode GetControlMode()
            {
                return Controller;
            }

            public void SetControlMode(ControlMode mode) {
                Controller = mode;
            }

            public float GetRequiredVoltage() => V;

            public float GetVoltage()
            {
                // The factor Math.Sin(ms)/50 + 1 stays between 0.98 and 1.02 and is driven by the
                // millisecond field of the clock. A set 10 V therefore reads between 9.8 and 10.2
                // V.
                return V * (float)(Math.Sin(DateTime.Now.Millisecond) / 50 + 1);
            }

            public void SetCurrent(float c)
            {
                C = c;
            }
            public float GetRequiredCurrent() => C;

            public float GetCurrent()
            {
                return C * (float)(Math.Cos(DateTime.Now.Millisecond) / 50 + 1);
            }

            public void SetVoltage(float c)
            {
                V = c;
            }
            public float GetRequiredPower() => P;

            public float GetPower()
            {
                // In constant-power mode the supply holds the set power, read with the current's
                // ripple; otherwise power is computed from the rippled readings.
                if (Controller == ControlMode.Power) return P * (float)(Math.Cos(DateTime.Now.Millisecond) / 50 + 1);
                // Both ripples come from the same millisecond, so the sine and the cosine cannot
                // peak together. With 10 V and 1 A, the power reads about 9.7 to 10.3 W.
                return GetVoltage() * GetCurrent();
            }

            public void SetPower(float p)
            {
                P = p;
            }
        }
        public class VCPQuantity : VirtualMultiserialClientQuantity
        {
            PowerSupply? ps;
            public VCPQuantity(PowerSupply ps,ClassIDs cid) : base(cid, 0)
            {
                this.ps = ps;
                // The class ID chooses which of the three supply values this quantity drives. Any
                // ID other than current or power is treated as voltage.
                Type = PhysWattQuantityType.VoltageQuantity;
                if ((ClassIDs.Defined)cid == ClassIDs.Defined.PhysWattChannelCurrent)
                    Type = PhysWattQuantityType.CurrentQuantity;
                else if ((ClassIDs.Defined)cid == ClassIDs.Defined.PhysWattChannelPower)
                    Type = PhysWattQuantityType.PowerQuantity;

                // Property reads on a channel quantity return "wrong prop" followed by the
                // property name.
                OnGetProperty = delegate (object s, QuantityPropertyEventArgs e) {
                    return "wrong prop" + e.Property;
                };
            }
            PhysWattQuantityType Type;

            public override void setValue(float value)
            {
                // Writes change the set value rather than a reading, so a later getValue returns
                // the new setting with the ripple applied.
                if(Type == PhysWattQuantityType.VoltageQuantity)
                    ps?.SetVoltage(value);
                else if (Type == PhysWattQuantityType.CurrentQuantity)
                    ps?.SetCurrent(value);
                else ps?.SetPower(value);
            }

            public override float getValue()
            {
                if (Type == PhysWattQuantityType.VoltageQuantity)
                    return ps.GetVoltage();
                else if (Type == PhysWattQuantityType.CurrentQuantity)
                    return ps.GetCurrent();
                else return ps.GetPower();
            }
        }
        public class RelayControlQuantity : VirtualMultiserialClientQuantity {
            int RelayIndex = 0;
            float threshold = 0.5f;
            float applied = 0f;
            public RelayControlQuantity(int relayIndex) : base(ClassIDs.Defined.PhysWattRelayControl, 0)
            {
                RelayIndex = relayIndex;
            }
        }
        public VirtualPhysVoltDevice() : base("PhysWatt")
        {
            //New instance of the quantity types used
            VirtualMultiserialClientQuantity Q1 = new(ClassIDs.Defined.PhysWattPowerSupplyDevice, 0);

            PowerSupply PSLocal = new("local");
            PowerSupply PSRemote = new("Remote");

            PSLocal.SetVoltage(10);
            PSLocal.SetCurrent(1);

            PSRemote.SetVoltage(4);
            PSRemote.SetCurrent(0.1f);

            // The three quantities of a channel share one PowerSupply, so writing the voltage
            // quantity also changes what the power quantity reads in CVCC mode.
            VCPQuantity PVVoltage = new(PSLocal, ClassIDs.Defined.PhysWattChannelVoltage);
            VCPQuantity PVCurrent = new(PSLocal, ClassIDs.Defined.PhysWattChannelCurrent);
            VCPQuantity PVPower = new(PSLocal, ClassIDs.Defined.PhysWattChannelPower);

            VCPQuantity RSVoltage = new(PSRemote, ClassIDs.Defined.PhysWattChannelVoltage);
            VCPQuantity RSCurrent = new(PSRemote, ClassIDs.Defined.PhysWattChannelCurrent);
            VCPQuantity RSPower = new(PSRemote, ClassIDs.Defined.PhysWattChannelPower);

            RelayControlQuantity Rela = new(0);
            RelayControlQuantity Relb = new(1);

            Q1.OnSetProperty = (s,e) => {
                // An unrecognized range value leaves the previous range in place, and the handler
                // still returns true.
                if (e.Property == "range") {
                    //independent, bipolar, Double Range, AC Power Supply
                    if (e.Value == "ind")
                        PSRange = SupplyRange.Independant;
                    else if (e.Value == "bip")
                        PSRange = SupplyRange.BiPolar;
                    else if (e.Value == "ac")
                        PSRange = SupplyRange.AC;
                    else if (e.Value == "dr")
                        PSRange = SupplyRange.DoubleRange;
                }else if (e.Property.StartsWith("mode")) {
                    // The character after "mode" picks the channel by its character code, 'A'
                    // being 65, so "modeA" is the local supply and "modeB" the remote one.
                    int Index = e.Property[4] - 65; //0 or 1
                    //relaxed switch for here as we only have 2 channels
                    PowerSupply[] PSS = { PSLocal, PSRemote };
                    PowerSupply PS = PSS[Index];
                    // Any value other than "cvcc" selects constant-power mode.
                    if (e.Value == "cvcc")
                        PS.SetControlMode(ControlMode.CVCC);
                    else PS.SetControlMode(ControlMode.Power);
                }
                return true;
            };
            Q1.OnGetProperty = (s, e) => {
                // Reads answer "q count" with 8, the range with a short code, a channel's mode
                // with "cvcc" or "cp", and anything else with "15".
                if (e.Property == "q count")
                    return 8 + "";
                else if (e.Property == "range")
                {
                    //independent, bipolar, Double Range, AC Power Supply
                    if (PSRange == SupplyRange.Independant)
                        return "ind";
                    else if (PSRange == SupplyRange.BiPolar)
                        return "bip";
                    else if (PSRange == SupplyRange.AC)
                        return "ac";
                    else return "dr";
                }
                else if (e.Property.StartsWith("mode"))
                {
                    int Index = e.Property[4] - 65; //0 or 1
                    //relaxed switch for here as we only have 2 channels
                    PowerSupply[] PSS = { PSLocal, PSRemote };
                    PowerSupply PS = PSS[Index];
                    if (PS.GetControlMode() == ControlMode.CVCC)
                        return "cvcc";
                    else return "cp";
                }
                else return "15";
            };

            // This order fixes the indexes: local voltage, current and power at 0 to 2, remote at
            // 3 to 5, the relays at 6 and 7, and the device quantity last at 8.
            Qs = [PVVoltage,PVCurrent,PVPower,
                RSVoltage,RSCurrent,RSPower,
                Rela,Relb,Q1];
        }
    }
}
