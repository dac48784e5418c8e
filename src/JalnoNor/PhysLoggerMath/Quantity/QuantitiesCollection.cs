/*
 * Keeps the list of computation quantities and registers emulated devices found on the bus,
 * turning each device's quantities into MultiSerialQuantity entries appended to Qs. AllignTheBus
 * walks addresses 1 to 255. A lone unregistered emulated device becomes a PhysInstrumentDevice,
 * while several devices sharing an address are moved at random to a free address until one or none
 * remain, and the scan may step back to revisit them. makeQuantity builds computation quantities
 * by class id and needs the HWTimeQuantity at Qs[0]. Debug text is gathered in pieces and logged
 * at each line end.
 */
using JalnoNor.Hardware;
using JalnoNor.Wizard;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalnoNor.PhysLoggerMath.Quantity
{
    /// <summary>
    /// A device is identified by address and signature together; Is and Equals compare only those
    /// two bytes.
    /// </summary>
    public class PhysInstrumentDevice
    {

        /// <summary>
        /// Picks the first emulated device with the same address and signature, or null when none
        /// matches. CreateMultiSerialDevice reads quantity links from it, so this must run first.
        /// </summary>
        public void LinkVirtualDevice(List<VirtualPhysInstrumentDevice> vpis)
        {
                        this.LinkedVirtualDevice = vpis.Find(vpi => vpi.Address == Address && vpi.Signature == Signature);
        }

        public PhysInstrumentDevice()
        {

        }

        public bool Is(PhysInstrumentDevice d)
        {
            if (d == null) 
                return false;
            return d.Signature == Signature && d.Address == Address;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (!(obj is PhysInstrumentDevice other))
                return false;
            return other.Signature == Signature && other.Address == Address;
        }

        public VirtualPhysInstrumentDevice LinkedVirtualDevice { get; set; } = null;

        public List<LoggerTerminalQuantity> Quantities { get; set; }
        public byte Address = 0;
        public byte Signature = 0;

        /// <summary>
        /// Each device is given this HealthIndex when it is created.
        /// </summary>
        public static byte NormalHealthIndex { get; internal set; } = 50;
        public byte HealthIndex = 0;

        /// <summary>
        /// Needs at least one quantity, since both the single-quantity branch and the fallback
        /// branch read Quantities[0]. A lone quantity is named by its definition's device name, or
        /// else by its class id. A device holding a cloud header or a PhysWatt manager gets a fixed
        /// name. Any other device takes the device name from the definition of the id that
        /// TryGetClassID derives, or else PhysInstrument.
        /// </summary>
        internal string ParseName()
        {
            if(Quantities.Count == 1)
            {
                var qdef = Quantities[0].SharedResources.GetQDef((byte)TryGetClassID());
                if (qdef == null)
                    return Quantities[0].ClassID.ToString();
                else
                {
                    if (qdef.Args.ContainsKey("device name"))
                        return qdef.Args["device name"];
                    return Quantities[0].ClassID.ToString();
                }
            }else if(Quantities.Find(q=>q.ClassID == ClassIDs.Defined.CloudHeader)!=null)
            {
                return  "PhysCloud";
            }
            else if (Quantities.Find(q => q.ClassID == ClassIDs.Defined.PhysWattManager) != null)
            {
                    return "PhysWatt";

            }
            else
            {
                var qdef = Quantities[0].SharedResources.GetQDef((byte)TryGetClassID());
                if (qdef != null)
                {
                    if (qdef.Args.ContainsKey("device name"))
                        return qdef.Args["device name"];
                }
                return "PhysInstrument";
            }
        }

        /// <summary>
        /// Returns the first quantity whose id equals the derived device id. In the six-channel
        /// PhysLogger layout none of the quantities carries that id, so the result is null.
        /// </summary>
        internal LoggerTerminalQuantity TryGetManager()
        {


            return Quantities.Find(q => q.ClassID.ID == (TryGetClassID()).ID);

        }
        /// <summary>
        /// The checks run in order. A single quantity decides alone; otherwise a cloud header, a
        /// PhysWatt manager or a stepper-motor manager anywhere in the list wins, in that order.
        /// Exactly four ADCInput followed by two DACOutput is read as a PhysLogger: ADC, ADC, ADC,
        /// ADC, DAC, DAC gives PhysLogger, while the same six in another order falls through to the
        /// last quantity's id.
        /// </summary>
        internal ClassIDs TryGetClassID()
        {
            if (Quantities.Count == 1)
                return (Quantities[0].ClassID);
            if (Quantities.Find(q => q.ClassID ==  ClassIDs.Defined.CloudHeader) != null)
                    return (ClassIDs)ClassIDs.Defined.CloudHeader;

            if (Quantities.Find(q => q.ClassID ==  ClassIDs.Defined.PhysWattManager) != null)
                return (ClassIDs)ClassIDs.Defined.PhysWattManager;
            if (Quantities.Find(q => q.ClassID ==  ClassIDs.Defined.StepperMotorManagementQuantity) != null)
                return (ClassIDs)ClassIDs.Defined.StepperMotorManagementQuantity;



            if (Quantities.Count == 6 && Quantities[0].ClassID ==  ClassIDs.Defined.ADCInput
                && Quantities[1].ClassID ==  ClassIDs.Defined.ADCInput
                && Quantities[2].ClassID ==  ClassIDs.Defined.ADCInput
                && Quantities[3].ClassID ==  ClassIDs.Defined.ADCInput
                && Quantities[4].ClassID ==  ClassIDs.Defined.DACOutput
                && Quantities[5].ClassID ==  ClassIDs.Defined.DACOutput)
                return (ClassIDs)ClassIDs.Defined.PhysLogger;


            return Quantities.Last().ClassID;

        }
    }
    /// <summary>
    /// Plain holder of terminal quantities and the indices of those that fire or output.
    /// </summary>
    public class TerminalQuantitiesCollection
    {

        public List<LoggerTerminalQuantity> Qs = new List<LoggerTerminalQuantity>();
        public List<int> FiringQIndices = new List<int>();
        public List<int> OutputQIndices = new List<int>();
    }
    public class QuantitiesCollection
    {
        public QuantitiesCollection(STM32EEPROM eeprom)
        {
            EEPROM = eeprom;
            Qs = new List<LoggerVMQuantity>();
        }

        public List<VirtualPhysInstrumentDevice> AttachedEmulatedDevices { get; private set; } = new List<VirtualPhysInstrumentDevice>();
        public List <PhysInstrumentDevice> Devices = new List<PhysInstrumentDevice>();

        public List<LoggerVMQuantity> Qs = new List<LoggerVMQuantity>();
        public STM32EEPROM EEPROM { get; private set; }
        public int Count {  get { return Qs.Count; }   }



        /// <summary>
        /// Qs[0] must already hold the HWTimeQuantity, because the cast runs before any id is
        /// checked and throws on an empty list or on another type. The time-based generators and
        /// filters all share it.
        /// </summary>
        public LoggerVMQuantity makeQuantity(ClassIDs qn)
        {
            HWTimeQuantity timeGenerator = (HWTimeQuantity)(LoggerQuantity)Qs[0];
            LoggerVMQuantity temp = null;


            // Each test uses == with a Defined value, which converts qn to Defined and compares
            // the bytes. Ids 62 to 71 (SUB to SAMPLE_AND_HOLD) all become ExtensionBlockQuantity,
            // for example BOOLSWITCH at 69. The sensor ids reuse an existing computation and
            // overwrite the ClassID set by its constructor.
            if (qn ==  ClassIDs.Defined.BinaryComparator)
                temp = new BinaryComparatorQuantity();
            else if (qn == ClassIDs.Defined.BinaryAdder)
                temp = new BinaryAdderQuantity();
            else if (qn == ClassIDs.Defined.BinaryMultiplier)
                temp = new BinaryMultiplierQuantity();
            else if (qn == ClassIDs.Defined.BinaryDivider)
                temp = new BinaryDividerQuantity();
            else if (qn == ClassIDs.Defined.Exponent)
                temp = new ExponentQuantity();
            else if (qn == ClassIDs.Defined.SquarePulseGenerator)
                temp = new SquarePulseGeneratorQuantity(timeGenerator);
            else if (qn == ClassIDs.Defined.SawToothGenerator)
                temp = new SawToothGeneratorQuantity(timeGenerator);

            else if (qn == ClassIDs.Defined.TriangularWaveGenerator)
                temp = new TriangularWaveGeneratorQuantity(timeGenerator);
            else if (qn == ClassIDs.Defined.PID)
                temp = new PIDQuantity(timeGenerator);
            else if (qn == ClassIDs.Defined.UserControlledQuantity)
                temp = new UserControlledLoggerQuantity();

            else if (qn == ClassIDs.Defined.EdgeCounter)
                temp = new EdgeCounterQuantity();
            else if (qn == ClassIDs.Defined._4PointDifferentiation)
                temp = new _4PointDifferentiationLoggerQuantity(timeGenerator);
            else if (qn == ClassIDs.Defined.Integrate)
                temp = new IntegrateLoggerQuantity(timeGenerator);
            else if (qn == ClassIDs.Defined.Latch)
                temp = new LatchQuantity();
            else if (qn == ClassIDs.Defined.SineGenerator)
                temp = new SineGeneratorQuantity(timeGenerator);
            else if (qn == ClassIDs.Defined.Absolute)
                temp = new AbsoluteQuantity();
            else if (qn == ClassIDs.Defined.Range)
                temp = new RangeQuantity();
            else if (qn == ClassIDs.Defined.LinearInterpolator)
                temp = new LinearInterpolatorQuantity();
            else if (qn == ClassIDs.Defined.LowPassFilter)
                temp = new LowPassFilterQuantity(timeGenerator);
            else if (qn.ID >= ClassIDs.Defined.SUB && qn.ID <= ClassIDs.Defined.SAMPLE_AND_HOLD)
                temp = new ExtensionBlockQuantity(qn);

            // Sensor quantities of the wizards are computed like the quantity of the same inputs,
            // keeping the class id they were asked for.
            else if (qn == ClassIDs.Defined.IProbeConvertedQuantity)
                temp = new BinaryDividerQuantity() { ClassID = qn };
            else if (qn == ClassIDs.Defined.PhysHall || qn == ClassIDs.Defined.CombineLinear)
                temp = new BinaryMultiplierQuantity() { ClassID = qn };
            else if (qn == ClassIDs.Defined.PhysGate)
                temp = new BinaryComparatorQuantity() { ClassID = qn };
            else if (qn == ClassIDs.Defined.TThermocoupleThermistor)
                temp = new LinearInterpolatorQuantity() { ClassID = qn };
            else if (qn == ClassIDs.Defined.FrequencyCounter)
                temp = new EdgeCounterQuantity() { ClassID = qn };
            else if (qn == ClassIDs.Defined.ButterworthLowpass)
                temp = new ButterworthLowpassQuantity(timeGenerator) { ClassID = qn };
            else if (qn == ClassIDs.Defined.DifferentiatorButterworth)
                temp = new _4PointDifferentiationLoggerQuantity(timeGenerator) { ClassID = qn };
            // The XY joypad's axis targets hold the value the app sets, as a user-controlled quantity does.
            else if (qn == ClassIDs.Defined.StepperMotorDisplacementQuantity)
                temp = new UserControlledLoggerQuantity() { ClassID = qn };
            else
            {
                // Ids not listed, including device ids such as ADCInput, give null rather than
                // throwing, so callers must check the result.
                return null;
            }
            return temp;
        }

        public int ActiveQuantitiesCount = 0;
        /// <summary>
        /// Derived from OutputQIndices rather than stored.
        /// </summary>
        public int EnabledQuantitiesCount => OutputQIndices.Count;

        public void Add(LoggerVMQuantity q)
        {
            Qs.Add(q);
        }


        /// <summary>
        /// Partial debug text waits here until HostDebugln appends the last piece, writes the whole
        /// line to the event log under LoggerMachine.Quantity and clears it. HostTrace writes
        /// straight to the console instead.
        /// </summary>
        string holdDebug = "";
        void HostDebug(object str)
        {
            holdDebug += str;

        }
        void HostDebugln(object str)
        {
            HostDebug(str);
            SharedResources.EventLogs.LogEvent(SharedResources.EventLogs.LogType.Debug, "LoggerMachine.Quantity", holdDebug);
            holdDebug = "";
        }
        void HostTrace(object str)
        {
            Console.Write(str);
        }

        void HostTraceln(object str)
        {
            Console.WriteLine(str);
        }


        string F(string str) { return str; }

        /// <summary>
        /// hasBegun makes begin run once; later calls return at once, whatever scanTheBus is.
        /// </summary>
        bool hasBegun = false;
        public List<int> FiringQIndices = new List<int>();
        public List<int> OutputQIndices = new List<int>();
        internal void begin(bool scanTheBus, PhysLoggerMachine hw)
        {
            if (hasBegun)
                return;
            hasBegun = true;
            if (scanTheBus)
            {

            }
        }



        /// <summary>
        /// Only emulated devices count as present; the call also logs its own name as a debug line.
        /// </summary>
        public bool CheckAtLeastOneDevicePresent()
        {
            HostDebugln(F("CheckAtLeastOneDevicePresent"));
            return AttachedEmulatedDevices.Count > 0;


        }

        private bool CheckAtLeastOneDevicePresent(byte address)
        {
            return AttachedEmulatedDevices.Any(dev => dev.Address == address);
        }

        /// <summary>
        /// Reports how many emulated devices answer at the address: 0 for none, 1 for exactly one,
        /// 2 for two or more.
        /// </summary>
        private byte RandomNumberTest(byte address)
        {
            if (!AttachedEmulatedDevices.Any(dev => dev.Address == address))
                return 0;
            if (AttachedEmulatedDevices.Count(dev => dev.Address == address) == 1)
                return 1;
            return 2;
        }

        /// <summary>
        /// These readers take the first emulated device at the address and throw when none is
        /// there. Each is called only after HowToAllignAddress has found exactly one device at that
        /// address.
        /// </summary>
        private byte GetQuantitiesCount(PhysInstrumentDevice dev)
        {
            return (byte)AttachedEmulatedDevices.Find(d => d.Address == dev.Address).Qs.Length;
        }

        private byte GetQuantityClassID(PhysInstrumentDevice d, int ind)
        {
            return (byte)AttachedEmulatedDevices.Find(ed => ed.Address == d.Address).Qs[ind].ClassID;
        }

        private byte GetSignature(byte address)
        {
            return AttachedEmulatedDevices.Find(d => d.Address == address).Signature;
        }
        /// <summary>
        /// A device counts as alive if any emulated device sits at its address; the signature isn't
        /// compared.
        /// </summary>
        public bool CheckDeviceAlive(PhysInstrumentDevice dev)
        {
            return
             AttachedEmulatedDevices.Any(ed => ed.Address == dev.Address);
        }

        /// <summary>
        /// Returns 0 when no emulated device is at the address, 1 for exactly one with no
        /// registered device there yet, 2 for exactly one already registered, and 3 when several
        /// share it. AllignTheBus skips 0 and 2, registers on 1 and disperses on 3.
        /// </summary>
        private int HowToAllignAddress(byte di)
        {
            if (!AttachedEmulatedDevices.Any(ed => ed.Address == di))
                return 0;
            if (AttachedEmulatedDevices.Count(ed => ed.Address == di) == 1)
            {
                if (!Devices.Any(d => d.Address == di))
                    return 1;
                return 2;
            }
            return 3;
        }



        public void AllignTheBus()
        {
            HostDebugln(F("AllignTheBus()"));

            if (!CheckAtLeastOneDevicePresent())
                return;

            int dropRetries = 0; //This can avoid retrying same input after it has been dropped some time
            // The dispersal steps below rewind di, so an address can be scanned more than once;
            // the loop still ends after 255.
            for (int di = 1; di <= 0xFF; di++)
            {


                int HT = HowToAllignAddress((byte)di);
                if (HT == 0 || HT == 2)
                {
                    dropRetries = 0;
                    continue;
                }

                if (HT == 1)
                {
                    HostDebugln(F("Make device"));
                    var newPhysDev = new PhysInstrumentDevice();
                    newPhysDev.Address = (byte)di;
                    newPhysDev.Signature = GetSignature((byte)di);
                    newPhysDev.LinkVirtualDevice(AttachedEmulatedDevices);
                    List<LoggerVMQuantity> mside = new List<LoggerVMQuantity>();

                    // If creating the device fails, control falls through to dispersal below, as
                    // for a shared address.
                    if (CreateMultiSerialDevice(newPhysDev, mside))
                    {
                        Devices.Add(newPhysDev);
                        for (int li = 0; li < mside.Count(); li++)
                            Qs.Add(mside[li]);

                        HostDebug(F("Added @"));
                        HostDebug(Devices.Count() - 1);
                        HostDebug(F("with q count = "));
                        HostDebugln(mside.Count());

                        continue;
                    }
                }
                else if (HT == 3)
                {
                    HostDebug(F("Need to disperse device(s) from "));
                    HostDebugln(di);
                }
                else
                {
                    HostDebug(F("Unsupported resolve"));
                    HostDebugln(HT);
                }
                // DisperseUnrecognizedDevices returns 1 when one device is left at di, -1 when all
                // moved away, and 0 when no free address was found or several still remain. It
                // sets backTo to the address it drew.
                byte backTo = 0;
                var dota = DisperseUnrecognizedDevices((byte)di, ref backTo);
                // A lone device left behind is retried at most twice in a row: dropRetries reaches
                // 1 and 2, and the third time the scan moves on. Setting di to backTo - 1 makes
                // the loop's increment land on backTo, so di 40 with devices moved to 12 becomes
                // 11 and rescans 12; otherwise di-- rescans di itself.
                if (dota == 1)
                {
                    dropRetries++;
                    if (dropRetries < 3)
                    {
                        if (backTo < di)
                        {
                            HostDebug(F("Going back to: "));
                            HostDebugln(backTo);
                            di = (byte)(backTo - 1);
                        }
                        else
                        {
                            HostDebugln(F("di--: "));
                            di--;
                        }
                        continue;
                    }

                    HostDebug(F("Too many retries to add: "));
                    HostDebugln(di);
                }
                else
                {
                    // Devices moved to a lower address would be missed by the forward scan, so it
                    // jumps back to them; a higher target is reached anyway.
                    if (backTo < di)
                    {
                        HostDebug(F("Going back to: "));
                        HostDebugln(backTo);
                        di = (byte)(backTo - 1);
                    }
                }
                dropRetries = 0;
            }
        }

        private void DisperseDevices(byte address, byte targetID, byte dispersionProbability, byte signatureThatCanStay)
        {
            // Each device sharing the address, other than the one allowed to stay, independently
            // moves with the given percent chance per call.
            foreach (var dev in AttachedEmulatedDevices.FindAll(ad => ad.Address == address && ad.Address != targetID
                && (signatureThatCanStay == 0 || ad.Signature != signatureThatCanStay)))
            {
                if (new Random().Next(0, 100) < dispersionProbability)
                    dev.Address = targetID;
            }
        }
        /// <summary>
        /// Draws a random target address, then moves devices off di until one or none remain. The
        /// target is handed back through newAddress for the caller's rescan.
        /// </summary>
        private int DisperseUnrecognizedDevices(byte di, ref byte newAddress)
        {
            HostDebug(F("DisperseUnrecognizedDevices @ "));
            HostDebugln(di);
            PhysInstrumentDevice device = Devices.Find(d => d.Address == di);
            byte makeUsSign = 0;
            if (device != null)
            {
                HostDebug(F("Leaving signature: "));
                HostDebugln(device.Signature);
                makeUsSign = device.Signature;

            }
            else
                HostDebugln("Move all");


            // Random.Next excludes its upper bound, so targets fall in 1 to 249 with up to 2500
            // draws. When di is 250 or more, they fall in 250 to 254 with up to 50 draws.
            int min = 1;
            int max = 0xFA;
            int backup = 2500;

            if (di >= 0xFA)
            {
                min = 0xFA;
                max = 0xFF;
                backup = 50;
            }


            bool hasBeenDropped = true;
            while (backup-- > 0)
            {
                hasBeenDropped = false;
                newAddress = (byte)new Random().Next(min, max);
                // A draw is rejected if it equals di or a registered device's address. Emulated
                // devices not yet registered may still sit there.
                if (!(newAddress != di))
                    hasBeenDropped = true;

                for (int c = 0; c < Devices.Count(); c++)
                    if (Devices[c].Address == newAddress)
                    {
                        hasBeenDropped = true;
                        break;
                    }
                if (!hasBeenDropped)
                    break;

            }
            if (hasBeenDropped)
            {
                HostDebugln(F("Can't find new address"));
                return 0;
            }
            HostDebug(F("Found empty address: "));
            HostDebugln(newAddress);

            // When a registered device is already at di, every device without its signature moves
            // in a single pass at 100 percent. With none registered, each device moves with a 25
            // percent chance per pass, for up to 100 passes.
            byte localProbability = 25;

            if (makeUsSign != 0)
                localProbability = 100;

            {
                for (int tries = 0; tries < 100; tries++)
                {
                    HostDebug(F("Disperse with p"));
                    HostDebugln(localProbability);
                    DisperseDevices(di, newAddress, localProbability, makeUsSign);
                    byte volatileTest = RandomNumberTest(di);
                    if (volatileTest == 0)
                    {
                        HostDebugln(F("All of them dispersed"));
                        return -1;
                    }
                    if (volatileTest == 1)
                    {
                        HostDebugln(F("Single device at last."));
                        return 1;
                    }
                    HostDebug(F("Still multiple devices at: "));
                    HostDebugln(di);
                }
                HostDebug(F("Can't disperse devices at: "));
                HostDebugln(di);
                return 0;
            }
        }

        /// <summary>
        /// Reads the signature, the quantity count and each quantity's class id from the emulated
        /// device at dev's address, building one MultiSerialQuantity per index in order. Each is
        /// linked to the client quantity at the same index of LinkedVirtualDevice. That requires
        /// LinkVirtualDevice to have found a match whose quantity is a
        /// VirtualMultiserialClientQuantity. With exactly one device at the address, both lookups
        /// reach the same device.
        /// </summary>
        private bool CreateMultiSerialDevice(PhysInstrumentDevice dev, List<LoggerVMQuantity> qs)
        {

            HostDebugln(F("CreateDevice"));
            byte signature = GetSignature(dev.Address);
            if (signature < 0)
            {
                HostDebug(F("GetSignature failed"));
                HostDebugln(signature);
                return false;
            }
            HostDebug(F("Signature: "));
            HostDebugln(signature);
            dev.Signature = signature;

            int qcnt = GetQuantitiesCount(dev);
            if (qcnt < 0)
            {
                HostDebugln(F("Get Q Count failed: "));
                return false;
            }
            HostDebug(F("Q Count: "));
            HostDebugln(qcnt);

            for (int qi = 0; qi < qcnt; qi++)
            {
                int classID = GetQuantityClassID(dev, qi);
                if (classID < 0)
                {
                    HostDebugln(F("Get cid failed: "));
                    for (int li = 0; li < qi; li++)
                        qs[li] = null;
                    qs.Clear();
                    return false;

                }
                HostTrace(F("got class id: "));
                HostTraceln(classID);
                var ul = new MultiSerialQuantity(qi, dev, (ClassIDs.Defined)(byte)classID);
                ul.Link = (VirtualMultiserialClientQuantity)dev.LinkedVirtualDevice.Qs[qi];

                HostTraceln(F("qty created"));
                qs.Add(ul);
                HostTraceln(F("qty added"));
            }

            HostDebugln(signature);


            // Only a fully built device gets the normal health index; the caller appends the
            // quantities in qs to Qs.
            dev.HealthIndex = PhysInstrumentDevice.NormalHealthIndex;


            HostDebugln(F("Device created"));
            return true;
        }
    }
}
