/*
 * Emulates a data-logger board in software. A background thread first builds the built-in
 * quantities and restores any saved session from an emulated EEPROM. It then runs an endless loop
 * that synthesises four ADC channels, advances a 50 µs tick counter, sends timed "fired" packets
 * of quantity values, drives output quantities from their first dependency, and answers
 * synchronised serial commands. Commands that change quantities, dependencies, properties or panel
 * outputs are written back to the EEPROM, whose contents a second thread flushes to a file. Bytes
 * arrive through ArduinoHardwareSerial.FeedInByte, and replies leave through its OnWriteAByte
 * event, which must have a handler before the machine writes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.IO;

using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Controls;

namespace JalnoNor.Hardware
{
    public class PhysLoggerMachine
    {
        /// <summary>
        /// One single-element array per ADC channel. The synthesis loop writes raw 0–4095 counts
        /// into element 0, and setup hands the same arrays to the ADCVoltage channels.
        /// </summary>
        private int[][] adcReadings;
        private ADCVoltage[] adcChannels;
        private HWTimeQuantity hWTime;

        public QuantitiesCollection physInstrumentHost;
        private byte[] strBuf = new byte[64];
        private DACOutputQuantity[] DacChannels;

        private bool HWResetRequest = false;

        /// <summary>
        /// Emulated clock in 50 µs ticks. The machine thread adds one tick per synthesis step, and
        /// micros and millis derive from it.
        /// </summary>
        private uint _us_50 = 0;
        public int getPropsCount;
        public int setPropsCount;
        public int comCount;
        /// <summary>
        /// millis() value at the last fired packet. Quantityloop compares it with the time
        /// quantity's period.
        /// </summary>
        private long lastFireMillis = 0;
        /// <summary>
        /// Gates fired packets. enableDac sets it, disableDac clears it, and each reset clears it.
        /// </summary>
        private bool canFire;

        /// <summary>
        /// Filled from outside before allowVirtualDevice arrives. That command turns each nonzero
        /// class ID here into an emulated bus device, then empties the list.
        /// </summary>
        public static List<byte> CIDsToEmulate { get; set; } = new List<byte>();
        /// <summary>
        /// Names checked by allowVirtualDevice ("PhysUI", "PhysCloud", "PhysWatt", "SMC"). The list
        /// is cleared after use, so each device is added once per filling.
        /// </summary>
        public static List<string> DevicesToEmulate { get; set; } = new List<string>();


        /// <summary>
        /// Returns its argument unchanged, so wrapping literals in F leaves the reply text as
        /// written.
        /// </summary>
        public static string F(string str)
        {
            return str;

        }

        // EEPROM adapter methods

        #region EEPROM section
        byte EEPByte(int address)
        {
            // The int is cast to ushort, so an address above 65535 wraps instead of failing.
            return EEPByte((ushort)address);
        }

        void EEPByte(int address, bool value)
        {
            // A bool is stored as byte 1 or 0. saveQuantity uses this for the output flag, and
            // resumeQuantity tests it against 1.
            EEPByte((ushort)address, value ? (byte)1 : (byte)0);
        }

        void EEPByte(int address, byte value)
        {
            EEPByte((ushort)address, value);
        }
        /// <summary>
        /// Each address is one 16-bit EEPROM word, and only its low byte is returned. An erased
        /// word (0xFFFF), or an address past the stored words, reads as 255.
        /// </summary>
        byte EEPByte(ushort address)
        {
            unsafe
            {
                return (byte)(EEPROM.read(address) % 256);
            }

        }

        #endregion

        // disturbances

        float sawTo = 0;
        /// <summary>
        /// Ramp used for channel 3, whose result is taken directly as ADC counts. While the input
        /// stays within 10 of sawTo, the output falls from 2147 to 2047; for example, d=0 gives
        /// 2147 and d=10 gives 2047. Once d passes sawTo+10, sawTo moves up by one step of 10 per
        /// call. For example, d=12 with sawTo=0 sets sawTo to 10 and returns (1-0.2)*100+2047 =
        /// 2127.
        /// </summary>
        private double sawFunc(double d)
        {
            float raw10 = (float)d;
            float step = 10;
            if (raw10 - sawTo > step) sawTo += step;

            return (1-(raw10-sawTo)/step) * 100 + 2047;
        }

        Random noiseRand = new Random();
        /// <summary>
        /// Ignores its input and returns a uniform value in [0, 1). Channel 2 scales it like a
        /// voltage.
        /// </summary>
        private double noiseFunc(double d)
        {
            return noiseRand.NextDouble();
        }

        /// <summary>
        /// Writes the byte into the low half of a 16-bit word, so the upper half becomes 0.
        /// </summary>
        void EEPByte(ushort address, byte value)
        {
            unsafe
            {
                EEPROM.write(address, value);
            }
        }

        /// <summary>
        /// Starts the emulation thread. Field initializers have already created Serial and EEPROM
        /// before this body runs, so the thread can use them at once.
        /// </summary>
        public PhysLoggerMachine()
        {
            // The outer loop rebuilds every channel, buffer and counter and reruns setup after
            // each reset request. The 200 ms pause precedes every rebuild, including the first.
            Thread arduinosThread = new Thread(new ThreadStart(() =>
            {
                while(true)
                {
                    Thread.Sleep(200);//Delay before resetting everything
                    HWResetRequest = false;

                    // New arrays are created here, and setup passes these same arrays to the new
                    // ADC channels, so the readings written below reach them.
                    adcReadings = new int[][] { new int[1], new int[1], new int[1], new int[1] };
                    adcChannels = new ADCVoltage[4];
                    DacChannels = new DACOutputQuantity[2];
                    getPropsCount = 0;
                    setPropsCount = 0;

                    comCount = 0;
                    canFire = false;
                    strBuf1 = new byte[32];
                    strBuf2 = new byte[32];
                    firePacket = new byte[124];
                    Random jitterRand = new Random();
                    // setup must come before the synthesis loop, because the loop reads each
                    // channel's gain from adcChannels.
                    setup();
                    DateTime frameStart = DateTime.Now;

                    double incomingVolts = 10;
                    double noiseMagnitude = 5e-3;
                    double[] chGain = { 2, 2, 0.8, 0.03 };
                    // Per-channel waveform: channel 0 is sine, 1 is cosine, 2 is noise and 3 is a
                    // ramp. Each is scaled by chGain, except channel 3, whose ramp value replaces
                    // the computed counts.
                    Func<double, double>[] chShape = { Math.Sin, Math.Cos, noiseFunc, sawFunc };

                    int tcJitter = 4;
                    while (true)
                    {
                        // Wall-clock milliseconds since the previous frame. These decide how many
                        // emulated 50 µs ticks to run.
                        double fT = (DateTime.Now - frameStart).TotalMilliseconds;
                        frameStart = DateTime.Now;

                        // fT*20 steps of 50 µs each cover fT milliseconds, so the emulated clock
                        // keeps pace with real time. For example, a 30 ms frame runs 600 steps and
                        // adds 30000 to micros().
                        for (int ii = 0; ii < fT*20; ii++)
                        {
                            // Emulated time in seconds. The waveforms are sampled at tt*30.
                            double tt = micros();
                            tt /= 1000000.00;
                            for (int channel = 0; channel < 4; channel++)
                            {
                                //synth signal for graphing after this
                                int noise = (int)((jitterRand.NextDouble()-0.5) * tcJitter);
                                // Small uniform voltage noise in ±5 mV, added before gain. The
                                // integer jitter above adds ±2 counts afterwards.
                                double volts = (jitterRand.NextDouble()-0.5)*2*noiseMagnitude;
                                // Uses the multiplier for the channel's selected gain, so changing
                                // that gain changes the counts synthesised here.
                                double gain = adcChannels[channel].gainMultiplier[adcChannels[channel].selectedGain];

                                //non-gained volts
                                double preGainVolt = chShape[channel](tt*30) * chGain[channel];
                                //gained volts
                                double nominalCountsRO = ((preGainVolt+volts) * gain / 2 +incomingVolts/2) / incomingVolts * 4095 ;
                                
                                nominalCountsRO += noise;



                                if (channel == 3)
                                {
                                    nominalCountsRO = chShape[channel](tt * 30);
                                }
                                
                                // Clamp to the 12-bit range 0–4095 so no reading leaves what a
                                // real converter returns.
                                if (nominalCountsRO>4095) nominalCountsRO = 4095;
                                if (nominalCountsRO < 0) nominalCountsRO = 0;

                                adcReadings[channel][0] = (int)nominalCountsRO;
                            }

                            // Each synthesis step runs one loop() pass, so quantities and commands
                            // are served once per emulated 50 µs.
                            loop();
                            _us_50++;
                        }
                        // A reset request is checked only between frames. It leaves the inner loop
                        // so the outer loop can rebuild everything.
                        if (HWResetRequest)
                        {
                            break;
                        }
                        // Waits up to 30 ms, but wakes early when FeedInByte signals new serial
                        // data. This keeps command replies prompt while idle frames stay short.
                        Serial.RxMRE.WaitOne(30);
                    }
                }
            }));
            arduinosThread.IsBackground = true;
            arduinosThread.Start();


        }

        /// <summary>
        /// Each tick is 50 µs. The uint product wraps after 2^32 µs (about 71.6 minutes), and
        /// Quantityloop's firing test allows for millis() going backwards.
        /// </summary>
        private uint micros()
        {
            return _us_50 * 50;
        }


        private uint millis()
        {
            return micros() / 1000;
        }

        /// <summary>
        /// Quantities are added in this order: time, four ADC channels, then two DAC channels.
        /// SetSessionId relies on this order when it keeps the first seven.
        /// </summary>
        void setup()
        {
            physInstrumentHost = new QuantitiesCollection(EEPROM);

            // factory format when the seal is missing
            if (EEPByte(72) != 123 && EEPByte(72) != 12)
            {
                EEPROM.init();
                EEPROM.format();
                EEPByte(72, (byte)12);
            }

            // The time quantity reads the emulated clock through micros, so it follows _us_50
            // rather than wall time.
            hWTime = new HWTimeQuantity(micros);
            physInstrumentHost.Qs.Add(hWTime);

            for (int i = 0; i < 4; i++)
            {
                adcChannels[i] = new ADCVoltage(i + 1,adcReadings[i]);
                
                physInstrumentHost.Qs.Add(adcChannels[i]);
            }

            for(int i = 0; i < 2; i++)
            {
                DacChannels[i] = new DACOutputQuantity(i + 1);
                physInstrumentHost.Qs.Add(DacChannels[i]);
            }

            // Restores a saved session only when an id is set and the count at 78 is not erased.
            // Both passes start again at address 79. The first pass creates missing quantities,
            // and the second resolves dependencies on quantities created later in the first.
            if (SessionId() != 0 && EEPByte(78) != 255)
                for (int pass = 0; pass < 2; pass++)
                    for (int i = 0, address = 79; i < EEPByte(78); i++) address += resumeQuantity(i, address);
        }

        int SerialReadBytes(byte[] buffer, int len, int timeout = 100)
        {
            return Serial.readBytes(buffer, len, timeout);
        }

        int SerialRead(int timeout = 1000)
        {
            return Serial.read(timeout);
        }

        /// <summary>
        /// Emulated bus devices held by the quantity collection. allowVirtualDevice adds to this
        /// list.
        /// </summary>
        public List<VirtualPhysInstrumentDevice> AttachedEmulatedDevices { get => physInstrumentHost.AttachedEmulatedDevices; }

        /// <summary>
        /// Starts 20 s in the past, so the 1 s comms-only window has already ended at start-up and
        /// quantities update from the first tick.
        /// </summary>
        private long ComsOnlyModeStartedAt = -20000;

        void loop()
        {
            // For 1000 ms after ComsOnlyModeStartedAt, only commands are served. Otherwise
            // quantities update first, then commands are handled in the same pass.
            if ((millis()- ComsOnlyModeStartedAt) > 1000) Quantityloop();
            ComsLoop();
        }

        private void Quantityloop() //normal functions
        {

            // Hands the time quantity the current tick count and marks it stale, so its next read
            // reflects this tick.
            hWTime.CacheU32_50us = _us_50;
            hWTime.isFresh = false; //to get present time in us

            // Starts at 1, leaving the time quantity (index 0) to the two lines above. Every other
            // quantity recomputes on its next read.
            for (int i = 1; i < physInstrumentHost.Count; i++) physInstrumentHost.Qs[i].invalidate();

            if (canFire)
            {
                if (physInstrumentHost.FiringQIndices.Count > 0)
                {
                    // Fires once the time quantity's period in ms has passed, or when millis() is
                    // below the last fire time because the clock wrapped.
                    if ((millis()-lastFireMillis)>=hWTime.period || millis() < lastFireMillis)
                    //if a quantity should fire, and it's time to do it, fire
                    {
                        lastFireMillis = millis();

                        for (int i = 1; i < physInstrumentHost.Count; i++) physInstrumentHost.Qs[i].invalidate();
                        hWTime.invalidate();
                        hWTime.getValue();
                        byte CSum = 0;

                        // Slot 0 of the packet is always the 4-byte tick count. Value slots start
                        // at i=1, so the quantity listed first in FiringQIndices is never read;
                        // its slot holds the time.
                        writeUInt32(hWTime.CacheU32_50us, firePacket, 0, ref CSum);

                        for (int i = 1; i < physInstrumentHost.FiringQIndices.Count; i++)
                        {
                            float value = physInstrumentHost.Qs[physInstrumentHost.FiringQIndices[i]].getValue();
                            // Each value takes 4 bytes at offset i*4 and is folded into the XOR
                            // checksum. firePacket's 124 bytes hold 31 slots.
                            writeFloat(value, firePacket, i * 4, ref CSum);
                        }

                        // Packet layout: command byte, slot count, count*4 payload bytes, then the
                        // XOR of the payload bytes. For example, firing list [0,2,5] sends count 3
                        // and 12 bytes: time, Q2, Q5.
                        Serial.write((byte)OperationCommand.firedPacket);
                        Serial.write((byte)(physInstrumentHost.FiringQIndices.Count));
                        Serial.write(firePacket, physInstrumentHost.FiringQIndices.Count*4);
                        Serial.write((byte)CSum);
                    }
                }
                else
                {
                    for (int i = 1; i < physInstrumentHost.FiringQIndices.Count(); i++) physInstrumentHost.Qs[physInstrumentHost.FiringQIndices[i]].getValueAveraged();
                }
            }



            //seeing if there are output quantities in queue for output
            if (physInstrumentHost.EnabledQuantitiesCount > 0)
            {
                // Walks the first EnabledQuantitiesCount entries of OutputQIndices.
                for (int i = 0; i < physInstrumentHost.EnabledQuantitiesCount; i++)
                {
                    // An output quantity copies the value of its first dependency, or is driven to
                    // 0 when that dependency is unset. This assumes every listed quantity has at
                    // least one dependency slot.
                    if (physInstrumentHost.Qs[physInstrumentHost.OutputQIndices[i]].Dependencies[0] != null)
                    {
                        physInstrumentHost.Qs[physInstrumentHost.OutputQIndices[i]].setValue(physInstrumentHost.Qs[physInstrumentHost.OutputQIndices[i]].Dependencies[0].getValue());
                    }
                    else
                        physInstrumentHost.Qs[physInstrumentHost.OutputQIndices[i]].setValue(0);
                }

            }



        }

        public ArduinoHardwareSerial Serial { get; private set; } = new ArduinoHardwareSerial();

        private void ComsLoop()
        {
            // Handles at most one packet per pass. Parsing may wait up to 10 for the rest of it.
            if (Serial.available() > 0)
            {
                int readFirstPacketByteRetVal;
                MultiSerialCommand mSc = new MultiSerialCommand(default(LoggerCommands));
                // A return value of 1 means a complete synchronised packet. Any other value drops
                // the bytes read without a reply.
                readFirstPacketByteRetVal = mSc.Parse(Serial, 10);

                if (readFirstPacketByteRetVal == 1) //full packet sync
                {
                    MultiSerialResponse mSr = new MultiSerialResponse();
                    // The reply repeats the command's sequence token and ID so the host can pair
                    // them.
                    mSr.SequenceToken = mSc.SequenceToken;
                    mSr.CommandID = (LoggerCommands)mSc.CommandID;

                    if (mSc.CommandID == (byte)LoggerCommands.echoTest)
                    {
                        // The echo reply is the quantity count as decimal text.
                        string str = physInstrumentHost.Qs.Count.ToString();
                        mSr.AddData(str);
                    }
                    else if (mSc.CommandID == (byte)LoggerCommands.setPropertyValue)
                    {
                        // Payload layout: quantity index, name length, value length, 16-bit
                        // sub-quantity index (low byte first), name bytes, then value bytes.
                        byte qIndex = mSc.Data[0];
                        byte strLen1 = mSc.Data[1];
                        byte strLen2 = mSc.Data[2];
                        ushort subQuantityIndex = (ushort)(mSc.Data[3] + (mSc.Data[4] << 8));


                        string strArg1 = mSc.MakeString(5, strLen1);
                        string strArg2 = mSc.MakeString((byte)(5 + strLen1), strLen2);

                        var q = physInstrumentHost.Qs.ElementAtOrDefault(qIndex);
                        if (q == null)
                        {
                            mSr.AddData(F("no"));
                        }
                        else
                        {
                            // Bus-device quantities take the sub-quantity index and are neither
                            // recorded in setProperties nor saved. Only local quantities' accepted
                            // properties persist.
                            if (q.IsMultiSerial) 
                            { 
                                if ((q as MultiSerialQuantity).setPropertyValue(strArg1, strArg2, subQuantityIndex)) mSr.AddData(F("yes"));
                                else mSr.AddData(F("no"));

                            }
                            else
                            {
                                if (q.setPropertyValue(strArg1, strArg2))
                                {
                                    // Remembers each accepted property by name, so saveQuantity
                                    // can write it and a session restore can replay it in order.
                                    var props = setProperties.GetOrCreateValue(q);
                                    // A table's type rebuilds it, so the points kept before it go.
                                    if (q is LinearInterpolatorQuantity && strArg1 == F("type")) props.Clear();
                                    props[strArg1] = strArg2;
                                    saveQuantities();
                                    mSr.AddData(F("yes"));
                                }
                                else mSr.AddData(F("no"));
                            }
                        }
                    }
                    else if (mSc.CommandID == (byte)LoggerCommands.getPropertyValue)
                    {
                        // Payload layout: quantity index, name length, a 16-bit sub-index at bytes
                        // 2–3, then the name from byte 4.
                        byte qIndex = mSc.Data[0];
                        byte strLen1 = mSc.Data[1];

                        // BitConverter reads in the host's byte order, which is low byte first on
                        // usual little-endian machines.
                        ushort subIndex = BitConverter.ToUInt16(mSc.Data.ToArray(), 2);

                        string strArg1 = mSc.MakeString(4, strLen1);
                        var q = physInstrumentHost.Qs.ElementAtOrDefault(qIndex);
                        if (q == null)//if we dont get one here
                        {
                            mSr.AddData(F("resp=no"));
                        }
                        else
                        {
                            // A found quantity replies "resp=yes,answer=" followed by the property
                            // text, added as a second chunk.
                            mSr.AddData(F("resp=yes,answer="));
                            if (q.IsMultiSerial)
                            {
                                string s = (q as MultiSerialQuantity).getPropertyValue(strArg1, subIndex);
                                mSr.AddData((string)s);
                            }
                            else
                            {
                                string s = q.getPropertyValue(strArg1);
                                mSr.AddData((string)s);
                            }
                        }
                    }
            
                    else if (mSc.CommandID == (byte)LoggerCommands.addQToFiring)
                    {
                        int index = mSc.Data[0];
                        // A quantity it doesn't hold is refused with no reply.
                        if (index >= physInstrumentHost.Qs.Count) return;
                        // A quantity already firing is not listed twice, so each fired packet
                        // carries it once. Firing membership is not written to EEPROM.
                        if (!physInstrumentHost.FiringQIndices.Contains(index))
                        {
                            physInstrumentHost.FiringQIndices.Add(index);
                        }
                    }
                    else if (mSc.CommandID == (byte)LoggerCommands.removeQFromFiring)
                    {
                        int index = mSc.Data[0];

                        if (physInstrumentHost.FiringQIndices.Contains(index))
                        {
                            physInstrumentHost.FiringQIndices.Remove(index);
                        }
                    }
                    else if (mSc.CommandID == (byte)LoggerCommands.nDasOff)
                    {
                        // Takes the quantity off the output list and saves the session, so a
                        // restore does not drive it again.
                        int index = mSc.Data[0];

                        if (physInstrumentHost.OutputQIndices.Contains(index))
                        {
                            physInstrumentHost.OutputQIndices.Remove(index);
                            saveQuantities();
                        }
                    }
                    else if (mSc.CommandID == (byte)LoggerCommands.SwapQuantities)
                    {
                        // Removes the quantity at the first index as the program does: the later
                        // ones, and the firing and output indices above it, move down by one. A quantity
                        // it doesn't hold (one past what its 512 bytes kept) leaves nothing to remove.
                        int index = mSc.Data[0];
                        if (index < physInstrumentHost.Qs.Count) physInstrumentHost.Qs.RemoveAt(index);
                        physInstrumentHost.FiringQIndices = physInstrumentHost.FiringQIndices.Where(i => i != index).Select(i => i > index ? i - 1 : i).ToList();
                        physInstrumentHost.OutputQIndices = physInstrumentHost.OutputQIndices.Where(i => i != index).Select(i => i > index ? i - 1 : i).ToList();
                        saveQuantities();
                    }
                    else if (mSc.CommandID == (byte)LoggerCommands.addQToPanel)
                    {
                        int index = mSc.Data[0];
                        if (index >= physInstrumentHost.Qs.Count) return;
                        // Adds the quantity to the output list once and saves it. Quantityloop
                        // then drives it from its first dependency on every pass.
                        if (!physInstrumentHost.OutputQIndices.Contains(index))
                        {
                            physInstrumentHost.OutputQIndices.Add(index);
                            saveQuantities();
                        }
                    }
                    else if (mSc.CommandID == (byte)LoggerCommands.disableDac)
                    {
                        // Only stops fired packets. Output quantities keep being driven.
                        canFire = false;
                    }
                    else if ((byte)mSc.CommandID == (byte)LoggerCommands.enableDac)
                    {
                        canFire = true;
                    }
                    else if ((byte)mSc.CommandID == (byte)LoggerCommands.addDeclaredQuantity)
                    {
                        var did = (ClassIDs.Defined)mSc.Data[0];
                        int satisfiedCount = mSc.Data[1];

                        // Adds only while the collection holds fewer than the host's expected
                        // count, so a repeated command does not add twice. For example, with 7
                        // held and satisfiedCount 8, one quantity is added; a repeat then sees 8
                        // and adds nothing.
                        if (physInstrumentHost.Qs.Count() < satisfiedCount)
                        {
                            var nq = physInstrumentHost.makeQuantity((ClassIDs)did);
                            // A class it can't make is refused with no reply, as a logger without it gives.
                            if (nq == null) return;
                            physInstrumentHost.Qs.Add(nq);
                            saveQuantities();
                        }
                    }
                    else if ((byte)mSc.CommandID == (byte)LoggerCommands.getDeviceCount)
                    {
                        var str = physInstrumentHost.Devices.Count.ToString();
                        mSr.AddData(str);
                    }
                    else if ((byte)mSc.CommandID == (byte)LoggerCommands.getDeviceSignature)
                    {
                        var qIndex = mSc.Data[0];
                        // Indexes Devices directly with the received byte.
                        var str = physInstrumentHost.Devices[qIndex].Signature.ToString();
                        mSr.AddData(str);
                    }
                    else if ((byte)mSc.CommandID == (byte)LoggerCommands.getDeviceAddress)
                    {
                        var qIndex = mSc.Data[0];
                        var str = physInstrumentHost.Devices[qIndex].Address.ToString();
                        mSr.AddData(str);
                    }
                    else if ((byte)mSc.CommandID == (byte)LoggerCommands.getDeviceHealth)
                    {
                        var qIndex = mSc.Data[0];
                        var str = physInstrumentHost.Devices[qIndex].HealthIndex.ToString();
                        mSr.AddData(str);
                    }
                    else if ((byte)mSc.CommandID == (byte)LoggerCommands.getDeviceAddressFromQuantity)
                    {
                        var qIndex = mSc.Data[0];
                        // The quantity at this index must be a bus-device quantity; its parent
                        // device's address is returned as text.
                        var str = (physInstrumentHost.Qs[qIndex] as MultiSerialQuantity).Parent.Address.ToString();
                        mSr.AddData(str);
                    }
                    else if ((byte)mSc.CommandID == (byte)LoggerCommands.getDeviceLifeStatus)
                    {
                        var qIndex = mSc.Data[0];
                        // Replies with a single byte: 1 when the device answers as alive, else 0.
                        mSr.AddData((byte)(physInstrumentHost.CheckDeviceAlive(physInstrumentHost.Devices[qIndex])? 1 : 0));
                        
                    }
                    else if (mSc.CommandID == (byte)LoggerCommands.setDependency)
                    {
                        // Payload layout: target quantity index, dependency quantity index, then
                        // dependency slot.
                        int qIndex = mSc.Data[0];
                        int depQIndex = mSc.Data[1];
                        int depIndex = mSc.Data[2];

                        LoggerQuantity lq = null;
                        if (qIndex >= 0 && qIndex < physInstrumentHost.Qs.Count()) lq = physInstrumentHost.Qs[qIndex];

                        LoggerQuantity dq = null;
                        // A dependency index outside the list leaves dq null, so setDependency is
                        // given null for that slot.
                        if (depQIndex >= 0 && depQIndex < physInstrumentHost.Qs.Count()) dq = physInstrumentHost.Qs[depQIndex];

                        if (lq != null)
                        {
                            lq.setDependency(depIndex, dq);
                            saveQuantities();
                        }
                    }
                    else if ((byte)mSc.CommandID == (byte)LoggerCommands.setConstDependency)
                    {
                        // Payload layout: quantity index, dependency slot, then a 4-byte float
                        // from byte 2 in host byte order.
                        int qIndex = mSc.Data[0];
                        int depIndex = mSc.Data[1];
                        float depValue = BitConverter.ToSingle(mSc.Data.ToArray(), 2);

                        LoggerQuantity lq = physInstrumentHost.Qs.ElementAtOrDefault(qIndex);
                        if (lq == null) return;
                        lq.setDependency(depIndex, depValue);
                        saveQuantities();

                    }
                    else if ((byte)mSc.CommandID == (byte)LoggerCommands.makeHWTimeOffsetUs)
                    {
                        // The 4-byte float at the start of the payload goes unchanged to the time
                        // quantity's setOffset. The offset is not saved.
                        float offsetMs = BitConverter.ToSingle(mSc.Data.ToArray(), 0);
                        hWTime.setOffset(offsetMs);
                    }
                    else if (mSc.CommandID == (byte)LoggerCommands.setConstValue)
                    {
                        int qIndex = mSc.Data[0];
                        // Payload layout: quantity index, then a 4-byte float from byte 1. The
                        // value persists through saveQuantities for constant quantities.
                        float depValue = BitConverter.ToSingle(mSc.Data.ToArray(), 1);

                        LoggerQuantity lq = physInstrumentHost.Qs.ElementAtOrDefault(qIndex);
                        if (lq == null) return;
                        lq.setValue(depValue);
                        saveQuantities();

                    }
                    else if (mSc.CommandID == (byte)LoggerCommands.getVendor)
                    {
                        // The session id set by the host is kept in EEPROM from address 73 (0 or erased: none)
                        // and the session type at 77; a logger marked fresh keeps its id.
                        uint sessionId = SessionId();
                        // Reports NewLogger_HostIsInstrument only when a session id is set and
                        // byte 77 holds that type. Every other case reports Fresh.
                        byte type = sessionId != 0 && EEPByte(77) == (byte)LoggerSession.NewLogger_HostIsInstrument ? EEPByte(77) : (byte)LoggerSession.Fresh;
                        mSr.AddData(F("type=" + type + ",id=" + sessionId));
                    }
                    else if (mSc.CommandID == (byte)LoggerCommands.SetSessionId)
                    {
                        // Stores the four payload bytes at 73–76 in order; SessionId reads them
                        // back low byte first. Writing FF FF FF FF therefore also reads back as id
                        // 0.
                        for (int i = 0; i < 4; i++)
                            EEPByte(73 + i, mSc.Data[i]);
                        EEPByte(77, (byte)LoggerSession.NewLogger_HostIsInstrument);
                        // Id 0 leaves no session: the added quantities, those of devices no longer
                        // attached, and what they drive go, and nothing is kept.
                        if (SessionId() == 0)
                        {
                            // Keeps the seven built-in quantities, plus bus-device quantities
                            // whose parent is still among Devices. Indices into the list are
                            // cleared right after, since they may no longer match.
                            physInstrumentHost.Qs = physInstrumentHost.Qs.Where((q, i) => i < 7 || q.IsMultiSerial && physInstrumentHost.Devices.Contains(((MultiSerialQuantity)q).Parent)).ToList();
                            physInstrumentHost.FiringQIndices.Clear();
                            physInstrumentHost.OutputQIndices.Clear();
                            foreach (var dac in DacChannels) { dac.setDependency(0, null); dac.setValue(0); }
                            // Sets the saved count to 0. saveQuantities then returns at once
                            // because the id is 0, so no session records remain.
                            EEPByte(78, (byte)0);
                        }
                        saveQuantities();
                    }
                    else if (mSc.CommandID == (byte)LoggerCommands.MarkAsFresh)
                    {
                        // Only byte 77 changes. The session id stays, and getVendor now reports
                        // Fresh.
                        EEPByte(77, (byte)LoggerSession.Fresh);
                    }
                    else if (mSc.CommandID == (byte)LoggerCommands.setKmachooOperationMode)
                    {
                    }
                    else if (mSc.CommandID == (byte)LoggerCommands.getKmachooOperationMode)
                    {
                    }
                    else if (mSc.CommandID == (byte)LoggerCommands.allowVirtualDevice)
                    {
                        if (DevicesToEmulate.Contains("PhysUI")) physInstrumentHost.AttachedEmulatedDevices.Add(new VirtualUIExtensionDevice());
                        if (DevicesToEmulate.Contains("PhysCloud")) physInstrumentHost.AttachedEmulatedDevices.Add(new VirtualCloudDevice());
                        if (DevicesToEmulate.Contains("PhysWatt")) physInstrumentHost.AttachedEmulatedDevices.Add(new VirtualPhysVoltDevice());
                        if (DevicesToEmulate.Contains("SMC")) physInstrumentHost.AttachedEmulatedDevices.Add(new VirtualMotorControllerDevice());

                        // The static list is emptied so a later allowVirtualDevice does not add
                        // the same devices again.
                        DevicesToEmulate.Clear();

                        // Class ID 0 is dropped, so only nonzero IDs become emulated devices.
                        CIDsToEmulate = CIDsToEmulate.FindAll(cid => cid > 0);
                        foreach (var cid in CIDsToEmulate)
                        {
                            // Each emulated device is named after its position in the attached
                            // list and holds a single client quantity of the requested class,
                            // starting at value 0.
                            physInstrumentHost.AttachedEmulatedDevices.Add(new VirtualPhysInstrumentDevice("Emulated CID: " + (physInstrumentHost.AttachedEmulatedDevices.Count + 1).ToString())
                            {
                                Qs = new LoggerQuantity[1] { new VirtualMultiserialClientQuantity(new ClassIDs((ClassIDs.Defined)cid), 0) }
                            }
                            );

                        }
                        CIDsToEmulate.Clear();


                        physInstrumentHost.AllignTheBus();
                        // The session keeps the quantities of the devices found, as the program's does.
                        saveQuantities();
                    }
                    else if (mSc.CommandID == (byte)LoggerCommands.giveResidentPhysDeviceCount)
                    {
                        // This emulation reports no resident devices and a sub-quantity count of
                        // 0.
                        mSr.AddData("0");
                    }
                    else if (mSc.CommandID == (byte)LoggerCommands.getHardwareType)
                    {
                        mSr.AddData("virtual");
                    }
                    else if (mSc.CommandID == (byte)LoggerCommands.giveResidentPhysDeviceCID)
                    {
                        int localAddress = mSc.Data[0];
                        // The class ID of the quantity at this index, sent as its decimal byte
                        // value.
                        var str = ((byte)physInstrumentHost.Qs[localAddress].ClassID).ToString();
                        mSr.AddData(str);
                    }
                    else if (mSc.CommandID == (byte)LoggerCommands.giveResidentPhysDeviceConsistency)
                    {
                        int localAddress = mSc.Data[0];
                        // Replies "1" for a bus-device quantity and "0" for a local one.
                        var str = physInstrumentHost.Qs[localAddress].IsMultiSerial ?  "1" : "0";
                        mSr.AddData(str);
                    }
                    else if (mSc.CommandID == (byte)LoggerCommands.giveResidentPhysDeviceSubquantityCount)
                    {
                        int localAddress = mSc.Data[0];
                        mSr.AddData("0");
                    }
                    else if (mSc.CommandID == (byte)LoggerCommands.requestPhysToReset)
                    {
                    }
                    else if (mSc.CommandID == (byte)LoggerCommands.SetNTimes)
                    {
                        // Answers the quantity's value averaged over n readings. The emulated
                        // clock stands still while a command is served, so the readings are taken
                        // at once and the delay is not waited.
                        LoggerQuantity lq = physInstrumentHost.Qs.ElementAtOrDefault(mSc.Data[0]);
                        // Payload layout: quantity index, then a 16-bit reading count from byte 1.
                        // With n=0 the loop does not run, and 0f/0 yields NaN, sent as "NaN".
                        int n = BitConverter.ToUInt16(mSc.Data.ToArray(), 1);
                        float sum = 0;
                        for (int i = 0; lq != null && i < n; i++)
                        {
                            lq.invalidate();
                            sum += lq.getValue();
                        }
                        // The invariant culture keeps "." as the decimal point whatever the host
                        // locale.
                        mSr.AddData(lq == null ? F("nan") : (sum / n).ToString(System.Globalization.CultureInfo.InvariantCulture));
                    }

                    // Every synchronised command but a refused quantity gets a reply, even those that
                    // add no data, so the host can match it by sequence token.
                    Serial.write((byte)OperationCommand.singleSyncCommand);

                    // Writes the serialised reply after the sync-command byte.
                    mSr.Send(Serial);
                }
            }
        }

        /// <summary>
        /// Writes the quantity's class ID, its dependencies (a types byte for every four), whether
        /// it drives its output, the value a user-controlled quantity holds, and the properties it
        /// accepted by name (their count, then each name and value). A bus device's quantity keeps
        /// its place as class 0 followed by its own class.
        /// </summary>
        private int saveQuantity(int index, int address, int reserve)
        {
            // Bytes written so far. The return value is the record length, which saveQuantities
            // adds to the next address.
            int qW = 0;
            LoggerVMQuantity q = physInstrumentHost.Qs[index];
            // A bus-device quantity is saved as two bytes, 0 then its class, with no dependencies
            // or properties. resumeQuantity recognises it by the leading 0.
            if (q.IsMultiSerial)
            {
                EEPByte(address, (byte)ClassIDs.Defined.Unknown);
                EEPByte(address + 1, (byte)q.ClassID);
                return 2;
            }
            EEPByte(address + qW, (byte)q.ClassID); qW++;
            for (int d = 0; d < q.Dependencies.Length; d += 4)
                qW += saveDependencies(address + qW, q.Dependencies.Skip(d).ToArray(), Math.Min(4, q.Dependencies.Length - d));
            // Output flag: 1 when the quantity is on the output list, else 0.
            EEPByte(address + qW, physInstrumentHost.OutputQIndices.Contains(index)); qW++;
            if (q is ConstantQuantity)
            {
                // A constant quantity also keeps its current value as 4 float bytes.
                EEPFloat(address + qW, q.getValue());
                qW += 4;
            }
            var props = setProperties.GetOrCreateValue(q);
            // Properties that would leave no room in the 512 bytes for the reserved bare records
            // after it are left out, so the quantity and those after it are still kept.
            if (address + qW + 1 + props.Sum(p => p.Key.Length + p.Value.Length + 2) + reserve > 512) props = new Dictionary<string, string>();
            EEPByte(address + qW, (byte)props.Count); qW++;
            foreach (var p in props)
                qW += EEPString(address + qW, p.Key) + EEPString(address + qW + p.Key.Length + 1, p.Value);
            return qW;
        }

        /// <summary>
        /// While a session is held, its quantities are kept from address 79, as many as the 512
        /// words hold, and their count at 78. The records are first written bare (no properties)
        /// to find how much room each one's successors need.
        /// </summary>
        private void saveQuantities()
        {
            // With no session id nothing is written, so EEPROM keeps whatever was last saved.
            if (SessionId() == 0) return;
            var bareEnds = new List<int>();
            // First pass: every record written without properties. bareEnds[i] is the address just
            // past record i. For example, records of 2, 9 and 5 bytes give bareEnds 81, 90, 95.
            for (int i = 0, end = 79; i < physInstrumentHost.Count; i++) bareEnds.Add(end += saveQuantity(i, end, 512));
            int address = 79, count = 0;
            while (count < physInstrumentHost.Count && (address += saveQuantity(count, address, bareEnds.Last() - bareEnds[count])) <= 512) count++;
            // The count stored at 78 is the number of records that fit, which setup reads back on
            // restore.
            EEPByte(78, (byte)count);
        }

        uint SessionId()
        {
            // Assembles bytes 73–76 low byte first. All four erased (0xFFFFFFFF) counts as no
            // session, the same as 0.
            uint sessionId = (uint)(EEPByte(73) | EEPByte(74) << 8 | EEPByte(75) << 16 | EEPByte(76) << 24);
            return sessionId == uint.MaxValue ? 0 : sessionId;
        }

        /// <summary>
        /// Writes one group of up to four dependencies: a types byte with 2 bits each (0 none, 1
        /// constant, 2 quantity), then 4 float bytes per constant and 1 index byte per quantity.
        /// </summary>
        private int saveDependencies(int address, LoggerQuantity[] deps, int depCount)
        {
            int qW = 0;
            byte types = 0x00;

            for (int i = 0; i < depCount; i++)
                types |= (byte)(deps[i] == null ? 0 : ((((ClassIDs.Defined)deps[i].ClassID == ClassIDs.Defined.Constant) ? 1 : 2) << (i * 2)));
            EEPByte(address + qW, types); qW++;

            for (int i = 0; i < depCount; i++)
            {
                if (deps[i] != null)
                {
                    if ((ClassIDs.Defined)deps[i].ClassID == ClassIDs.Defined.Constant)
                    {
                        EEPFloat(address + qW, deps[i].getValue());
                        qW += 4;
                    }
                    else
                    {
                        int j = 0;
                        for (; j < physInstrumentHost.Count; j++)
                        {
                            // Matches by reference, so the saved byte is the dependency's current
                            // position in the list.
                            if (ReferenceEquals(physInstrumentHost.Qs[j], deps[i]))
                            {
                                EEPByte(address + qW, (byte)j);
                                qW++;
                                break;
                            }
                        }
                        if (j >= physInstrumentHost.Count)
                        {
                            // A dependency not found in the list is stored as 255. On restore,
                            // resumeDependency sets it only when the index is below the quantity
                            // count.
                            EEPByte(address + qW, (byte)255);
                            qW++;
                        }
                    }
                }
            }
            return qW;
        }

        /// <summary>
        /// Reads back what saveQuantity wrote; a quantity not yet held is made first. Run twice over
        /// the list, as a dependency on a later quantity is found only the second time.
        /// </summary>
        private int resumeQuantity(int qIndex, int eepromAddress)
        {
            int qRd = 0;
            // A bus device's quantity comes back with no device behind it: it reads NaN and
            // answers as for an unknown property, until the program removes it.
            if (EEPByte(eepromAddress) == (byte)ClassIDs.Defined.Unknown)
            {
                var cid = (ClassIDs.Defined)EEPByte(eepromAddress + 1);
                if (qIndex == physInstrumentHost.Count)
                {
                    // A placeholder bus-device quantity with a fresh device and a NaN-valued
                    // client link. It holds the slot so later indices and dependency bytes still
                    // match.
                    physInstrumentHost.Qs.Add(new MultiSerialQuantity(-1, new PhysInstrumentDevice(), cid) { Link = new VirtualMultiserialClientQuantity(new ClassIDs(cid), float.NaN) });
                    physInstrumentHost.Qs[qIndex].setValue(float.NaN);
                }
                return 2;
            }
            if (qIndex == physInstrumentHost.Count)
                physInstrumentHost.Qs.Add(physInstrumentHost.makeQuantity((ClassIDs)(ClassIDs.Defined)EEPByte(eepromAddress)));
            qRd++;
            LoggerVMQuantity q = physInstrumentHost.Qs[qIndex];
            int types = 0;
            for (int d = 0; d < q.Dependencies.Length; d++)
            {
                // Each types byte is shifted to where resumeDependency looks for the 2 bits of
                // dependency d.
                if (d % 4 == 0) types = EEPByte(eepromAddress + qRd++) << (d * 2);
                qRd += resumeDependency(qIndex, eepromAddress + qRd, types, d);
            }
            // The Contains test stops the second pass from listing an output twice.
            if (EEPByte(eepromAddress + qRd) == 1 && !physInstrumentHost.OutputQIndices.Contains(qIndex))
                physInstrumentHost.OutputQIndices.Add(qIndex);
            qRd++;
            if (q is ConstantQuantity)
            {
                q.setValue(EEPFloat(eepromAddress + qRd));
                qRd += 4;
            }
            // The count byte, then each name and value as length-prefixed strings. Each is
            // reapplied and recorded again, so a later save writes it back.
            for (int p = 0, count = EEPByte(eepromAddress + qRd++); p < count; p++)
            {
                string name = EEPString(eepromAddress + qRd), value = EEPString(eepromAddress + qRd + name.Length + 1);
                qRd += name.Length + value.Length + 2;
                q.setPropertyValue(name, value);
                setProperties.GetOrCreateValue(q)[name] = value;
            }
            return qRd;
        }

        private int resumeDependency(int qIndex, int eepromAddress, int types, int depIndex)
        {
            // & ~252 keeps the low two bits: 0 none, 1 constant (4 float bytes follow), 2 quantity
            // index (1 byte follows).
            int typ = types >> (depIndex * 2) & ~252;
            if (typ == 1)
            {
                physInstrumentHost.Qs[qIndex].setDependency(depIndex, EEPFloat(eepromAddress));
                return 4;
            }
            else if (typ == 2)
            {
                // An index at or past the current count is skipped, so a forward reference takes
                // effect only on the second pass.
                if (EEPByte(eepromAddress) < physInstrumentHost.Count)
                    physInstrumentHost.Qs[qIndex].setDependency(depIndex, (LoggerQuantity)physInstrumentHost.Qs[EEPByte(eepromAddress)]);
                return 1;
            }
            return 0;

        }

        private void EEPFloat(int address, float v)
        {
            // The float's 4 bytes are kept in BitConverter order, one per EEPROM word, and
            // EEPFloat(int) reads them back in the same order.
            byte[] value = BitConverter.GetBytes(v);
            for (int i = 0; i < 4; i++)
                EEPByte(address + i, value[i]);
        }
        private float EEPFloat(int address)
        {
            byte[] value = new byte[4];
            for (int i = 0; i < 4; i++)
                value[i] = EEPByte(address + i);

            return BitConverter.ToSingle(value);
        }

        /// <summary>
        /// A string is kept as its length, then a byte for each character.
        /// </summary>
        private int EEPString(int address, string s)
        {
            // The length is one byte, so strings are meant to be at most 255 characters. Each
            // character keeps only its low byte.
            EEPByte(address, (byte)s.Length);
            for (int i = 0; i < s.Length; i++)
                EEPByte(address + 1 + i, (byte)s[i]);
            // Returns the bytes used: 1 for the length plus one per character.
            return s.Length + 1;
        }
        private string EEPString(int address)
        {
            // Reads as many characters as the stored length byte says. An erased byte (255) gives
            // a 255-character string.
            char[] s = new char[EEPByte(address)];
            for (int i = 0; i < s.Length; i++)
                s[i] = (char)EEPByte(address + 1 + i);
            return new string(s);
        }

        short EEPInt16(int address)
        {
            byte[] value = new byte[2];
            for (int i = 0; i < 2; i++)
                value[i] = EEPByte(address + i);

            return BitConverter.ToInt16(value);
        }

        /// <summary>
        /// Copies the value's 4 bytes into the buffer at offset and XORs each into the running
        /// checksum.
        /// </summary>
        void writeUInt32(uint ui, byte[] buffer,int offset, ref byte cSum)
        {
            byte[] vs = BitConverter.GetBytes(ui);
            for(int i = 0; i < 4; i++)
            {
                buffer[i + offset] = vs[i];
                cSum ^= vs[i];
            }
        }

        /// <summary>
        /// Same as writeUInt32 for a float, so the fired-packet checksum covers every value byte.
        /// </summary>
        void writeFloat(float f,byte[] buffer, int offset, ref byte cSum)
        {
            byte[] vs = BitConverter.GetBytes(f);
            for (int i = 0; i < 4; i++)
            {
                buffer[i+offset] = vs[i];
                cSum ^= vs[i];
            }
        }

        /// <summary>
        /// Response layout: sync byte, token, total-length byte at index 2, then payload from index
        /// 3. endResponse fills in the length.
        /// </summary>
        void beginResponse(byte comToken)
        {
            stringCommandBuffer[0]= (byte) OperationCommand.packetSYNC;
            stringCommandBuffer[1] = comToken;
            stringCommandBufferCrsr = 3;//2 for size, because its VLL that's why
        }

        void sendResponseChunk(LoggerCommands com)
        {
            sendResponseChunk((int)(byte)com);
        }

        void sendResponseChunk(float number)
        {
            sendResponseChunk(number.ToString("F5", System.Globalization.CultureInfo.InvariantCulture));
        }

        void sendResponseChunk(int number)
        {
            sendResponseChunk(number.ToString());
        }

        /// <summary>
        /// Appends the low byte of each character at the cursor. Nothing is written for an empty
        /// string.
        /// </summary>
        void sendResponseChunk(string str)
        {
            if(str.Length>0)
            {  
            for (int i = 0; i < str.Length; i++) stringCommandBuffer[stringCommandBufferCrsr++] = (byte)str[i];
            }
        }

        void endResponse()
        {
            // The length byte counts everything before the checksum. For example, token plus "ok"
            // gives 5.
            stringCommandBuffer[2] = stringCommandBufferCrsr;


            byte cSum = 0;
            // The XOR covers the header bytes as well as the payload. The checksum byte then takes
            // the buffer to cursor+1 bytes, all of which are written out.
            for(int i = 0; i < stringCommandBufferCrsr; i++)
            {
                cSum ^= stringCommandBuffer[i];
            }
            stringCommandBuffer[stringCommandBufferCrsr++] = cSum;

            for (int i = 0; i < stringCommandBufferCrsr; i++)
            {
                Serial.write(stringCommandBuffer[i]);
            }
        }

        private byte[] stringCommandBuffer = new byte[256];
        /// <summary>
        /// A byte cursor, so a response including header and checksum fits the 256-byte buffer.
        /// </summary>
        private byte stringCommandBufferCrsr = 0;
        private byte[] firePacket;
        private byte[] strBuf2;
        private byte[] strBuf1;

        /// <summary>
        /// Backed by "VirtualSTM32_EEPROM.plf" in the working directory. It is created at
        /// construction, before the machine thread starts.
        /// </summary>
        public STM32EEPROM EEPROM { get; private set; } = new STM32EEPROM("VirtualSTM32_EEPROM");

        /// <summary>
        /// The properties each quantity accepted by name, in the order first set (a table's type
        /// drops those set before it); saveQuantity keeps them with the quantity.
        /// </summary>
        ConditionalWeakTable<LoggerQuantity, Dictionary<string, string>> setProperties = new ConditionalWeakTable<LoggerQuantity, Dictionary<string, string>>();

        bool canFireBeforePause;
    }
    /// <summary>
    /// Emulates word-addressed EEPROM as an array of 16-bit words. The file stores each word low
    /// byte first, and a background thread rewrites the file within about 30 ms of any change.
    /// </summary>
    public class STM32EEPROM
    {
        ushort[] Shadow = new ushort[0];
        bool changesToBeSaved = false;

        public STM32EEPROM(string saveFileID)
        {
            unsafe
            {
                // A missing file is created empty, which yields zero words. Every read then
                // returns the erased value until format sizes the store.
                if (!File.Exists(saveFileID + ".plf")) File.WriteAllText(saveFileID + ".plf", "");
                byte[] storeFile = File.ReadAllBytes(saveFileID + ".plf");
                Shadow = new ushort[storeFile.Length / 2];
                // Rebuilds each word from two file bytes, low byte first.
                for (int i = 0; i < storeFile.Length; i += 2) Shadow[i / 2] = (ushort)(storeFile[i] + (storeFile[i + 1] << 8));
            }
            new System.Threading.Thread(new ThreadStart(() =>
            {
                while (true)
                {
                    System.Threading.Thread.Sleep(30);
                    // Writes happen only when a change was flagged, so an idle store does not
                    // touch the disk.
                    if (changesToBeSaved == false) continue;
                    changesToBeSaved = false;

                    FileStream fW = File.OpenWrite(saveFileID + ".plf");
                    for (int i = 0; i < Shadow.Length; i++)
                    {
                        fW.Write(new byte[] { (byte)((byte)Shadow[i]) }); fW.Write(new byte[] { (byte)((byte)(Shadow[i] >> 8)) });
                    }
                    fW.Close();
                }
            })) { IsBackground = true }.Start();
        }

        public ushort read(ushort address)
        {
            // Reading past the stored words returns the erased value, 0xFFFF.
            if (address >= Shadow.Length) return 0xffff; //erase state
            return Shadow[address];
        }
        public bool write(ushort address, ushort data)
        {
            // Writes past the stored words are ignored and return false.
            if (address >= Shadow.Length) return false;
            Shadow[address] = data;
            changesToBeSaved = true;
            return true;
        }

        internal int format()
        {
            // Deletes the file named "VirtualEEProm.plf".
            if (File.Exists("VirtualEEProm.plf")) File.Delete("VirtualEEProm.plf");
            // Replaces the store with 512 words, all 0xFFFF. This erased state is what SessionId
            // and the count at 78 treat as empty.
            Shadow = new ushort[512];
            for (ushort i = 0; i < Shadow.Length; i++) write(i, 0xffff);
            return 1;
        }

        internal int init()
        {
            return 1;
        }
    }
    /// <summary>
    /// Byte-addressed counterpart of the word store. An empty or new file becomes 512 bytes of 255,
    /// and the same 30 ms thread writes the file after changes.
    /// </summary>
    public class AVREEPROM
    {
        byte[] Shadow = new byte[0];
        bool changesToBeSaved = false;

        public byte read(byte address)
        {
            // Out-of-range reads return 255, the erased byte.
            if (address >= Shadow.Length) return 255; //erase state
            return Shadow[address];
        }

        public AVREEPROM(string saveFileID) //only for AVR
        {
            unsafe
            {
                if (!File.Exists(saveFileID + ".plf")) File.WriteAllText(saveFileID + ".plf", "");
                Shadow = File.ReadAllBytes(saveFileID + ".plf");
                if (Shadow.Length == 0)
                {
                    Shadow = new byte[512];
                    for (int i = 0; i < Shadow.Length; i++) write(i, 255);
                }
            }
            new System.Threading.Thread(new ThreadStart(() =>
            {
                while (true)
                {
                    System.Threading.Thread.Sleep(30);
                    if (changesToBeSaved == false) continue;
                    changesToBeSaved = false;

                    FileStream fW = File.OpenWrite(saveFileID + ".plf");
                    for (int i = 0; i < Shadow.Length; i++)
                    {
                        fW.Write(new byte[] { Shadow[i] });
                    }
                    fW.Close();
                }
            })) { IsBackground = true }.Start();
        }

        public bool write(int address, byte data)
        {
            Shadow[address] = data;
            changesToBeSaved = true;
            return true;
        }

        internal int begin()
        {
            return 1;
        }
    }

    public class ArduinoHardwareSerial : ArduinoStream
    {
        /// <summary>
        /// Set by FeedInByte and reset when the last buffered byte is taken, so waiting on it
        /// blocks only while the buffer is empty.
        /// </summary>
        public ManualResetEvent RxMRE { get; private set; } = new ManualResetEvent(false);

        BlockingCollection<byte> SerialRxBuffer = new BlockingCollection<byte>();

        public override int available()
        {
            return SerialRxBuffer.Count();
        }

        public override int readAByteRaw()
        {
            
            // Returns -1 without waiting when empty. When only one byte is left, the event is
            // reset before taking it, so later waits block until the next FeedInByte.
            if (SerialRxBuffer.Count == 0) return -1;
            else
            {
                if (SerialRxBuffer.Count == 1) RxMRE.Reset();
                var r = SerialRxBuffer.Take();
                return r;
            }
        }

        public override int read(int timeout = 1000)
        {
            // On an empty buffer, first waits on the event for up to timeout ms.
            if (available()==0)
            {
                DateTime start = DateTime.Now;
                RxMRE.WaitOne(timeout);
                var d = DateTime.Now - start;
                // If the wait ended before 1800 ms with still no data, polls every 30 ms up to 66
                // more times (about 2 s). For example, with timeout 1000 an idle read can take
                // about 3 s before returning -1.
                if (d.TotalMilliseconds < 1800 && this.available() == 0)
                //got timeout, buffer empty
                {
                    int x = 0;
                    while (x++ < 66)
                    {
                        
                        if (this.available() > 0)
                        {
                            
                            break;
                        }
                        System.Threading.Thread.Sleep(30);
                    }
                    
                }
                if (available()==0) return -1; //buffer timed out and has no data
            }
            int c = readAByteRaw();
            return c;
        }

        public override void write(byte b)
        {
            // Every outgoing byte is handed to the OnWriteAByte handler.
            OnWriteAByte.Invoke(b);
        }

        /// <summary>
        /// Entry point for incoming bytes. Setting the event wakes both read and the machine
        /// thread's 30 ms frame wait.
        /// </summary>
        public void FeedInByte(byte b)
        {
            SerialRxBuffer.Add(b);
            RxMRE.Set();
        }

        public ArduinoHardwareSerial()
        {
            
            
        }

        public event SendByteHandler OnWriteAByte;
        public delegate void SendByteHandler(byte b);
    }

    public class VirtualPhysInstrumentDevice
    {
        public string Name { get; private set; }
        public byte Signature { get; internal set; }
        public byte Address = 255;
        public LoggerQuantity[] Qs;
        public VirtualPhysInstrumentDevice(string name)
        {
            Name = name;
            // A random bus address from 1 to 239, since Next excludes its upper bound. The field's
            // 255 is replaced here.
            Address = (byte)(new Random().Next(1, 240));
        }

        public virtual void SaveSession(ushort sessionID)
        {
            
        }
    }
}
