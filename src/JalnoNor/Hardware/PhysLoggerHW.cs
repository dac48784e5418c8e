/*
 * Drives a data logger through a CommModule command-and-reply channel, mirrors its quantities and
 * bus devices locally, and turns streamed sample packets into quantity value updates. Work starts
 * with one of the begin overloads: one reads quantities and devices from the hardware, the other
 * rebuilds them from a saved DataSaver tree. After that, beginFire and stopFire switch streaming
 * on and off. Each configuration change (fire, output, add or remove a quantity) pauses streaming,
 * sends one command, updates the local index lists only when a reply arrives, and then resumes.
 * SaveStateData writes the mirror to a DataSaver tree that the begin overload, template checking
 * and ApplyUserTemplate read back; ApplyUserTemplate also remaps template indices to local ones.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Resources;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using JalnoNor.Forms;
using JalnoNor.Graphics;
using JalnoNor.PhysLoggerMath;
using JalnoNor.PhysLoggerMath.Quantity;
using JalnoNor.Wizard;
using RJCP.IO.Ports;
using static JalnoNor.SerialInstrumentFinder;
using static JalnoNor.SharedResources;

namespace JalnoNor.Hardware
{
    public class PhysLoggerHW
    {
        /// <summary>
        /// Log category passed to every EventLogs call in this class; subclasses override it to tag
        /// their own messages.
        /// </summary>
        protected virtual string tag { get { return "HW"; } }
        /// <summary>
        /// Gates NotifyUIStateChanged. The public getter reads it without any logger traffic,
        /// unlike the AutoSaveStateChanges setter.
        /// </summary>
        private bool _autoSaveChanges = true;
        public bool IsAutoSavingChanges { get { return _autoSaveChanges; } }
        /// <summary>
        /// Setting this also tells the logger to pause or resume its own saving. The local flag is
        /// changed before the command is sent, so it keeps the new value even when the setter
        /// throws because no reply came within the 1000 timeout.
        /// </summary>
        public bool AutoSaveStateChanges
        {
            get
            {
                return _autoSaveChanges;
            }
            set
            {
                _autoSaveChanges = value;

                var resp = this.CommModule.getStringResponse(value ? LoggerCommands.ResumeAutoSave : LoggerCommands.PauseAutoSave, null, 1000);
                if (resp == null)
                    throw new Exception("Logger didn't " + (value ? "resume" : "pause") + " saving");
            }
        }
        public event EventHandler OnStateChanged;
        public event CommModule.NotificationHandler OnNotificationReceived;
        public event HWDisconnectedEventHandler OnHWDisconnected;
        /// <summary>
        /// canResume is passed through unchanged from NotifyLoggerDisconnected.
        /// </summary>
        public delegate void HWDisconnectedEventHandler(bool canResume);
        /// <summary>
        /// Single sink for hardware property changes. The begin overloads, MakeNewQuantity,
        /// AddNewDevice and RegisterNewSoftLoggerTerminalQuantity all wire each quantity's
        /// OnPropertyChangedHW into it.
        /// </summary>
        public PropertyChangeEventHW OnPropertyChanged { get; private set; } = new PropertyChangeEventHW();
        public event QuantityChangeEventHandler OnHWQuantityAdded;
        public event QuantityChangeEventHandler OnHWQuantityRemoved;
        public event DeviceChangeEventHandler OnHWDeviceRemoved;

        public delegate void QuantityChangeEventHandler(LoggerTerminalQuantity q);
        public delegate void DeviceChangeEventHandler(PhysInstrumentDevice d);

        public SerialInstrumentFinder.Device BaseDevice { get; set; }
        public SharedResources SharedResources { get; set; }
        /// <summary>
        /// Qs position is the quantity index sent to the logger in every command. FiringQIndices
        /// order is the order of values inside each streamed packet.
        /// </summary>
        public TerminalQuantitiesCollection quantities { get; private set; } = new TerminalQuantitiesCollection();
        public TerminalQuantitiesCollection outputQuantities { get; private set; }
        /// <summary>
        /// List position is the device index used by SwapDevices and RescanModbusDeviceHealth, and
        /// the "dev" number written by SaveStateData.
        /// </summary>
        public List<PhysInstrumentDevice> Devices = new List<PhysInstrumentDevice>();
        public CommModule CommModule { get; protected set; }
        /// <summary>
        /// True between beginFire and stopFire; NotifyLoggerDisconnected also clears it. The
        /// configuration methods read it to decide whether to restart streaming afterwards.
        /// </summary>
        public bool CanFire { get; private set; } = false;
        /// <summary>
        /// Incremented once per accepted packet by the packet handler and zeroed by the rate thread
        /// at the start of each window.
        /// </summary>
        public int totalSamplesReceived = 0;
        public float ActualSamplingRate { get; private set; } = 0;
        public float MinimumSamplingRate { get; private set; } = 0;
        public float MaximumSamplingRate { get; private set; } = 0;


        /// <summary>
        /// Subtracted from each packet's first value, so the reported time starts at zero after a
        /// reset, or continues from lastFedTime after a reconnection.
        /// </summary>
        private float timeOffset = 0;
        /// <summary>
        /// Time of the last packet after the offset was applied; the reconnection branch of the
        /// packet handler uses it as the point to continue from.
        /// </summary>
        private float lastFedTime = 0;
        private DateTime lastQReceived = DateTime.Now;

        /// <summary>
        /// Set after every packet that updates quantities. This class never resets it, so a waiter
        /// has to reset it before waiting for the next packet.
        /// </summary>
        public ManualResetEvent DataPacketReceivedMRE { get; private set; } = new ManualResetEvent(false);
        private bool _hasBegun = false;
        private bool _activating = false;
        private bool _deactivating = false;
        /// <summary>
        /// Volatile because the rate thread reads it in its loop condition while ShutDown sets it
        /// on another thread.
        /// </summary>
        private volatile bool _isShutDown = false;
        /// <summary>
        /// When false, the packet handler drops packets before counting them, so they affect
        /// neither the values nor the measured rate.
        /// </summary>
        private bool acceptsFeed = false;
        /// <summary>
        /// Set by ResumeTimeAfterDisconnection; makes the next packet a time-alignment packet only.
        /// </summary>
        private bool appendToTimeOffset = false;
        /// <summary>
        /// Starts true, so the first packet ever received defines time zero.
        /// </summary>
        bool resetTimeOffset = true;

        /// <summary>
        /// stream may be null. CheckTemplateCompatibleWithDevices and ApplyUserTemplate build such
        /// instances as plain containers: they have no CommModule and no rate thread, so no method
        /// that sends a command may be called on them.
        /// </summary>
        public PhysLoggerHW(SharedResources themedResources, ArduinoStream stream, SerialInstrumentFinder.Device baseDevice)
        {
            this.BaseDevice = baseDevice;
            this.SharedResources = themedResources;

            if (stream != null)
            {
                this.CommModule = new CommModule(stream, this);

                // The handler blocks CommModule's notification callback, polling once a second
                // until some subscriber exists, so a notification that arrives before the UI
                // attaches is delivered late rather than dropped.
                this.CommModule.OnNotificationReceived += not =>
                {
                    while (OnNotificationReceived == null)
                        Thread.Sleep(1000);

                    OnNotificationReceived.Invoke(not);
                };
                CommModule.onQuantityDataReceived += ComModule_onQuantityDataReceived;

                // This loop measures the real sample rate over windows of about 2 s. For example,
                // 500 samples in 2.0 s gives 250. It runs until the logger is shut down, and it is
                // started only when a stream exists.
                new Thread(() =>
                {
                    while (!_isShutDown)
                    {
                        totalSamplesReceived = 0;
                        DateTime d = DateTime.Now;

                        Thread.Sleep(2000);

                        ActualSamplingRate = (float)(totalSamplesReceived / (DateTime.Now - d).TotalSeconds);
                    }
                }) { IsBackground = true }.Start();
            }

            // The log entry is written whether or not a stream was given.
            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "PhysLoggerHW object created");
        }

        /// <summary>
        /// values[0] is the logger's timestamp, and values[i] belongs to the quantity at
        /// FiringQIndices[i]. Time therefore has to be the first firing quantity, which is why
        /// ActivateQuantityFire asks Qs[0] to activate before any other quantity.
        /// </summary>
        private void ComModule_onQuantityDataReceived(float[] values)
        {
            if (!acceptsFeed)
                return;

            totalSamplesReceived++;

            bool isFreshUpdate = false;

            // On the first packet after a reset, that packet's time becomes the offset. For
            // example, raw times 12.5 then 13.0 are reported as 0 and 0.5.
            if (resetTimeOffset)
            {
                isFreshUpdate = true;
                timeOffset = values[0];
                resetTimeOffset = false;
            }
            // After a reconnection both flags are set. The reset branch runs first, but this
            // branch overwrites its offset so time continues from lastFedTime. Example:
            // lastFedTime 40 and a raw time of 2 give an offset of -38, and the value becomes 40.
            // This packet only aligns time: it updates no quantity, raises no event and sends no
            // nResumeTime.
            if (appendToTimeOffset)
            {
                isFreshUpdate = true;
                timeOffset = values[0] - lastFedTime;
                values[0] -= timeOffset;
                lastFedTime = values[0];
                appendToTimeOffset = false;
            }
            else
            {
                // Only a plain reset reaches here with isFreshUpdate set. The new offset is sent
                // to the logger as nResumeTime on a separate thread, so the receive path does not
                // wait up to 1000 for the reply.
                if (isFreshUpdate)
                {
                    new Thread(() =>
                    {
                        CommModule.getStringResponse(LoggerCommands.nResumeTime, BitConverter.GetBytes(timeOffset), 1000, 3, null);
                    }).Start();
                }
                values[0] -= timeOffset;
                lastFedTime = values[0];
                // Only as many values as there are firing indices are read. Surplus values are
                // ignored, and the packet must carry at least FiringQIndices.Count entries.
                for (int i = 0; i < quantities.FiringQIndices.Count; i++)
                {
                    // Each firing quantity gets its cached value and fresh flag before it is
                    // notified, so listeners see the new value.
                    quantities.Qs[quantities.FiringQIndices[i]].cache = values[i];
                    quantities.Qs[quantities.FiringQIndices[i]].isFresh = true;
                    quantities.Qs[quantities.FiringQIndices[i]].NotifyValueChanged();
                }

                // The wait handle and QuantitiesUpdated fire once per packet, after every firing
                // quantity has been updated.
                DataPacketReceivedMRE.Set();
                QuantitiesUpdated?.Invoke(this, new EventArgs());
            }
        }

        public event EventHandler QuantitiesUpdated;

        /// <summary>
        /// The reset command goes to the firmware only for serial devices; other kinds only restart
        /// the CommModule clock. Afterwards quantities is null and _hasBegun keeps its value. The
        /// method returns true on every path that does not throw.
        /// </summary>
        public bool HWReset(bool waitForMapleSerialToReAppear = true)
        {
            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "HW Reset request");

            if (BaseDevice is SerialDevice)
                this.CommModule.getCommResponse(LoggerCommands.HWReset);

            // Pause between the reset command and restarting the CommModule tick.
            Thread.Sleep(100);

            this.CommModule.StopTick();
            this.CommModule.ResetTime();
            this.CommModule.StartTick();


            quantities = null;



            PhysLoggerAction.HWResetAction.Register(this.SharedResources);
          
            return true;
        }

        /// <summary>
        /// Wraps the device's serial port in a stream and keeps the device as BaseDevice.
        /// </summary>
        public static PhysLoggerHW OpenLogger(SharedResources ThemedResources, SerialDevice device)
        {
            return new PhysLoggerHW(ThemedResources, SerialPortStream2.FromSerialPort(device.SerialPort), device);
        }

        /// <summary>
        /// Filled lazily by GetSession. SetNewSessionID, MarkLoggerAsFresh and SaveStateData write
        /// into it, so GetSession must have run before any of them.
        /// </summary>
        private HWSession Session { get; set; }
        #region Session ID & Loggability
        public class HWSession
        {
            public UInt32 ID { get; set; }
            public bool IsSelfInstrument { get; set; }
            public bool IsInstrumentHost { get; set; }
            public DataSaver Data { get; set; }
            public bool IsFresh { get; internal set; }
        }
        /// <summary>
        /// The first call reads "type" and "id" from the GetSessionId reply (timeout 4000) and
        /// throws when no reply comes. It then loads Sessions/SessionID_&lt;id&gt;.plf under the
        /// data root. Later calls return the cached object without contacting the logger.
        /// </summary>
        internal HWSession GetSession()
        {
            if (Session == null)
            {
                var resp = this.CommModule.getStringResponse(LoggerCommands.GetSessionId, new byte[] { }, 4000);
                if (resp == null)
                    throw new Exception("Logger didn't send a session type");

                byte type = byte.Parse(CommModule.GetArg(resp, "type"));
                UInt32 id = UInt32.Parse(CommModule.GetArg(resp, "id"));

                Session = new HWSession();
                // The flags are derived from the type byte. IsInstrumentHost is true for every
                // type except NewLogger_HostIsInstrument, and IsFresh is true for every type other
                // than NewLogger_HostIsInstrument and NoState_SelfIsInstrument.
                Session.IsSelfInstrument = type == (byte)(LoggerSession.NoState_SelfIsInstrument);
                Session.IsInstrumentHost = !(type == (byte)(LoggerSession.NewLogger_HostIsInstrument));
                Session.ID = id;
                Session.IsFresh = type != (byte)LoggerSession.NewLogger_HostIsInstrument && type != (byte)LoggerSession.NoState_SelfIsInstrument;


                // A file whose stored "session id" differs from the logger's id is discarded, so
                // Data is either null or belongs to this session.
                Session.Data = DataSaver.Read(Path.Combine(SharedResources.GetDataLocationRoot(), "Sessions", "SessionID_" + id.ToString() + ".plf"));
                if (Session.Data != null)
                {
                    if (UInt32.Parse(Session.Data.Args["session id"]) != id)
                        Session.Data = null;
                }
            }

            // The action is registered on every call, including calls that return the cached
            // session.
            PhysLoggerAction.GetSession.Register(this.SharedResources);
            return Session;
        }
        public UInt32 SessionID { get; set; }
        /// <summary>
        /// The id is built from two random numbers in 2..65532: one forms the low 16 bits and the
        /// other is shifted into the high 16. For example, 300 and 5 give 5 × 65536 + 300 = 327980.
        /// Session is updated before the command is sent, so it already holds the new id when the
        /// method throws for lack of a reply.
        /// </summary>
        public void SetNewSessionID()
        {
            SessionID = (UInt32)(new Random().Next(2, 65533) + (new Random().Next(2, 65533) << 16));

            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Set new session id: " + SessionID.ToString());

            Session.IsFresh = false;
            Session.ID = SessionID;
            Session.IsInstrumentHost = true;
            Session.IsSelfInstrument = false;

            var resp = this.CommModule.getCommResponse(LoggerCommands.SetSessionId, BitConverter.GetBytes(SessionID), 2000);
            if (resp == null)
                throw new Exception("Could not set a session id");
        }
        /// <summary>
        /// The reply is not checked: the local session is marked fresh with id 0 even when the
        /// logger does not answer.
        /// </summary>
        public void MarkLoggerAsFresh()
        {
            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Mark logger as fresh");

            var resp = this.CommModule.getCommResponse(LoggerCommands.MarkAsFresh, new byte[] { 60 }, 1000);
            Session.IsFresh = true;
            Session.ID = 0;
            Session.IsInstrumentHost = true;
            Session.IsSelfInstrument = false;
        }
        /// <summary>
        /// Resends the current SessionID through the SetSessionId command. Nothing is sent while it
        /// is 0, the value ClearSession gives the logger.
        /// </summary>
        public void RequestToSaveStateOnFirmware()
        {
            if (SessionID != 0)
            {
                EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Request to save state on FW");

                var resp = this.CommModule.getCommResponse(LoggerCommands.SetSessionId, BitConverter.GetBytes(SessionID), 1000);
                if (resp == null)
                    throw new Exception("Could not save the state");
            }
        }
        #endregion

        #region Loader
        /// <summary>
        /// Returns early when streaming is already off unless forceStop is set. The StreamPause
        /// reply is ignored, and the local receive flags are cleared either way, so afterwards
        /// packets are dropped by both CommModule and the handler.
        /// </summary>
        public void stopFire(bool forceStop = false)
        {
            if (!CanFire && !forceStop)
                return;

            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Stop fire");


            var resp = this.CommModule.getCommResponse(LoggerCommands.StreamPause, null);

         
            this.acceptsFeed = false;
            this.CommModule.CanReceiveQuantities = false;
            CanFire = false;


            PhysLoggerAction.StopFire.Register(this.SharedResources);
        }
        /// <summary>
        /// Both receive flags are switched on before StreamResume is sent, so the first packets
        /// after the resume are not dropped. CanFire becomes true whether or not the logger
        /// replied.
        /// </summary>
        public void beginFire()
        {
            if (CanFire)
                return;

            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Begin fire");

            this.CommModule.CanReceiveQuantities = true;
            this.acceptsFeed = true;

            var resp = this.CommModule.getCommResponse(LoggerCommands.StreamResume, null);

            CanFire = true;
            PhysLoggerAction.BeginFire.Register(this.SharedResources);
        }

        /// <summary>
        /// Looks the quantity up by its position in Qs. A quantity missing from Qs gives index -1.
        /// </summary>
        public bool CheckQuantityOutputEnabled(LoggerTerminalQuantity quantity)
        {
            int qIndex = this.quantities.Qs.ToList().IndexOf(quantity);

            return quantities.OutputQIndices.Contains(qIndex);
        }
        /// <summary>
        /// Every configuration change follows this pattern. Return early when there is nothing to
        /// do. Open an action group. Pause streaming. Send one command carrying the quantity index
        /// as a single byte. Record the change locally only if a reply arrived. Restore streaming.
        /// Close the group.
        /// </summary>
        public void EnableQuantityOutput(LoggerTerminalQuantity quantity)
        {
            int qIndex = quantities.Qs.IndexOf(quantity);

            if (quantities.OutputQIndices.ToList().Contains(qIndex))
                return;

            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Enable quantity output: " + quantity.QIndex.ToString());

            PhysLoggerAction.BeginGroup(this.SharedResources);
            PhysLoggerAction.EnableQuantityOutput.Register(this.SharedResources);

            MultiSerialCommand t = new MultiSerialCommand(LoggerCommands.nDasOn);
            t.AddData((byte)qIndex);

            // The old state is captured before stopFire, because stopFire clears CanFire.
            bool wasFiring = CanFire;
            stopFire();

            var response = this.CommModule.getStringResponse(t);

            if (response != null)
            {
                quantities.OutputQIndices.Add(qIndex);
                // Raises the quantity's "en" change from "0" to "1", which is forwarded to
                // OnPropertyChanged.
                quantity.NotifyPropertyChangeHW("en", "0", "1");
            }

            NotifyUIStateChanged();

            if (wasFiring)
                beginFire();

            PhysLoggerAction.EndGroup(this.SharedResources);
        }
        /// <summary>
        /// Mirror of EnableQuantityOutput: the index leaves OutputQIndices only if the logger
        /// replied to nDasOff.
        /// </summary>
        public void DisableQuantityOutput(LoggerTerminalQuantity quantity)
        {
            int qIndex = quantities.Qs.IndexOf(quantity);

            if (!quantities.OutputQIndices.ToList().Contains(qIndex))
                return;

            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Disable quantity output: " + quantity.QIndex.ToString());

            PhysLoggerAction.BeginGroup(this.SharedResources);
            PhysLoggerAction.DisableQuantityOutput.Register(this.SharedResources);


            bool wasFiring = CanFire;
            stopFire();
            MultiSerialCommand t = new MultiSerialCommand(LoggerCommands.nDasOff);
            t.AddData((byte)qIndex);

            var response = this.CommModule.getStringResponse(t);
            if (response != null)
            {
                quantities.OutputQIndices.Remove(qIndex);
                quantity.NotifyPropertyChangeHW("en", "1", "0");
            }
            NotifyUIStateChanged();

            if (wasFiring)
                beginFire();
            PhysLoggerAction.EndGroup(this.SharedResources);
        }

        public bool CheckQuantityFireActive(LoggerTerminalQuantity quantity)
        {
            int qIndex = this.quantities.Qs.ToList().IndexOf(quantity);

            return quantities.FiringQIndices.Contains(qIndex);
        }
        /// <summary>
        /// Activates Qs[0] first when it is inactive and another quantity is the target. The second
        /// test skips this when Qs[0] itself is the target. The method then waits, polling every 30
        /// ms, until no other activation is running.
        /// </summary>
        public void ActivateQuantityFire(LoggerTerminalQuantity quantity)
        {
            if (!quantities.Qs[0].IsActive && quantity != quantities.Qs[0])
                quantities.Qs[0].ActivateFor(this);

            while (_activating)
                Thread.Sleep(30);


            _activating = true;

            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Activate quantity fire: " + quantity.QIndex);

            int qIndex = quantities.Qs.IndexOf(quantity);

            // Already firing: the busy flag is released before returning, and no action group has
            // been opened.
            if (quantities.FiringQIndices.ToList().Contains(qIndex))
            {
                _activating = false;
                return;
            }

            PhysLoggerAction.BeginGroup(this.SharedResources);
            PhysLoggerAction.ActivateQuantityFire.Register(this.SharedResources);

            MultiSerialCommand t = new MultiSerialCommand(LoggerCommands.nAddDas);
            t.AddData((byte)qIndex);

            bool wasFiring = CanFire;
            stopFire();

            var response = this.CommModule.getCommResponse(t);

            // On success the quantity joins FiringQIndices and CommModule.quantitiesToReceive
            // grows by one. Together with the matching decrement on deactivation and the reset to
            // 0 in begin, this keeps the counter equal to FiringQIndices.Count.
            if (response != null)
            {

                this.CommModule.quantitiesToReceive++;
                quantities.FiringQIndices.Add(qIndex);
                quantity.NotifyPropertyChangeHW("fire", "0", "1");
            }


            NotifyUIStateChanged();

            if (wasFiring)
                beginFire();

            _activating = false;

            PhysLoggerAction.EndGroup(this.SharedResources);

        }

        /// <summary>
        /// forceSendCommand sends nRemoveDas even for a quantity not recorded as firing. The
        /// counter is decremented only when the index was actually removed, so a forced send leaves
        /// it unchanged, though the "fire" change is still raised on reply.
        /// </summary>
        public void DeactivateQuantityFire(LoggerTerminalQuantity quantity, bool forceSendCommand = false)
        {
            while (_deactivating)
                Thread.Sleep(30);


            _deactivating = true;

            int qIndex = quantities.Qs.IndexOf(quantity);

            if (!quantities.FiringQIndices.ToList().Contains(qIndex) && !forceSendCommand)
            {
                _deactivating = false;
                return;
            }

            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Deactivate quantity fire: " + quantity.QIndex);

            PhysLoggerAction.BeginGroup(this.SharedResources);
            PhysLoggerAction.DeactivateQuantityFire.Register(this.SharedResources);

            MultiSerialCommand t = new MultiSerialCommand(LoggerCommands.nRemoveDas);
            t.AddData((byte)qIndex);
            bool wasFiring = CanFire;
            stopFire();
            var response = this.CommModule.getCommResponse(t);

            if (response != null)
            {
                if (quantities.FiringQIndices.Remove(qIndex))
                    this.CommModule.quantitiesToReceive--;
                quantity.NotifyPropertyChangeHW("fire", "1", "0");
            }
            NotifyUIStateChanged();

            if (wasFiring)
                beginFire();

            _deactivating = false;

            PhysLoggerAction.EndGroup(this.SharedResources);
        }

        /// <summary>
        /// Sends a 5-byte payload: the index as one byte, then n and delay as two bytes each in
        /// BitConverter's order. The reply timeout grows with the work asked: n = 10 and delay = 50
        /// give 10 × 50 + 1000 = 1500.
        /// </summary>
        public float makeValueNTimes(LoggerTerminalQuantity quantity, ushort n, ushort delay)
        {
            int qIndex = quantities.Qs.ToList().IndexOf(quantity);

            byte[] nBytes = BitConverter.GetBytes(n);
            byte[] delayBytes = BitConverter.GetBytes(delay);

            var resp = this.CommModule.getStringResponse(LoggerCommands.SetNTimes, new byte[] { (byte)qIndex, nBytes[0], nBytes[1], delayBytes[0], delayBytes[1] }, delay * n + 1000, 10);
            if (resp == null)
                PhysLoggerException.Throw("PhysLogger didn't set the value", true);

            // Any reply containing "nan" becomes NaN. Otherwise the reply is parsed with the
            // invariant culture, so "1.5" reads the same on every machine.
            if (resp.Contains("nan"))
                return float.NaN;

            return float.Parse(resp, System.Globalization.CultureInfo.InvariantCulture);
        }


        /// <summary>
        /// Payload is the index byte followed by the four bytes of the float. Unlike the
        /// configuration methods, it does not pause streaming.
        /// </summary>
        public void SetOutputValueOnce(LoggerTerminalQuantity quantity, float value)
        {
            int qIndex = quantities.Qs.ToList().IndexOf(quantity);

            byte[] valBytes = BitConverter.GetBytes((float)value);

            var resp = this.CommModule.getStringResponse(LoggerCommands.SetOutputvalueOnce, new byte[] { (byte)qIndex, valBytes[0], valBytes[1], valBytes[2], valBytes[3] }, 1000);
            if (resp == null)
            {
                PhysLoggerException.Throw("PhysLogger didn't set the value", true);
            }

            PhysLoggerAction.SetOutputValueOnce.Register(this.SharedResources);
        }
        #endregion
        #region Quantities and Devices

        /// <summary>
        /// Reads the logger's quantity table in two passes. The first pass creates one quantity per
        /// index from its class id and multiserial flag. The second pass reads each quantity's
        /// dependencies, which may point to any index, so every quantity must exist by then. A
        /// missing reply at any step makes the whole result null.
        /// </summary>
        public List<LoggerTerminalQuantity> GetHWQuantities()
        {
            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Getting HW quantities");
            List<LoggerTerminalQuantity> quants = new List<LoggerTerminalQuantity>();

            bool wasFiring = CanFire;
            if (CanFire)
                stopFire();


            // The quantity count and every later query use a 300 timeout.
            var resp = this.CommModule.getStringResponse(LoggerCommands.QuantityCount, null, 300);

            if (resp == null)
            {
                return null;
            }

            int count = int.Parse(resp);

            for (int i = 0; i < count; i++)
            {
                resp = this.CommModule.getStringResponse(LoggerCommands.QuantityClassId, new byte[] { (byte)i }, 300);
                if (resp == null)
                {
                    return null;
                }

                byte type = byte.Parse(resp);

                resp = this.CommModule.getStringResponse(LoggerCommands.QuantityIsMultiSerial, new byte[] { (byte)i }, 300);
                if (resp == null)
                {
                    return null;
                }

                bool isMultiSerial = byte.Parse(resp) == 1;

                ClassIDs cid = null;
                // Class ids in the Defined enum are used directly. Other ids look up a stored
                // definition for their code name, and fall back to "{UNKNOWN}" when none exists.
                if (System.Enum.IsDefined(typeof(ClassIDs.Defined), type))
                    cid = (ClassIDs.Defined)type;
                else
                {
                    DataSaver map = SharedResources.GetQDef(type);
                    if (map == null)
                        cid = new GenericClassIDs(type, "{UNKNOWN}");
                    else cid = new GenericClassIDs(type, map.Args["code name"]);
                }


                Color[] commonColors = GraphicsUtils.CommonColors();

                // Colours cycle through the common palette by index: with an 8-colour palette,
                // index 9 gets colour 1.
                LoggerTerminalQuantity q = new LoggerTerminalQuantity(SharedResources, cid, this, i, isMultiSerial, commonColors[i % commonColors.Length], false);

                quants.Add(q);
            }

            // Indices 1–4 are numbered 0–3 and indices 5–6 numbered 0–1, so the logger must report
            // at least seven quantities.
            for (int i = 0; i < 4; i++)
            {
                LoggerTerminalQuantity q = quants[i + 1];
                MultilingualText prevTitle = q.Title;
                MultilingualText prevSymb = MultilingualText.Parse(SharedResources, q.Symbol);

                MultilingualText baseTitle = q.Title;
                q.Title = SharedResources.AddListNumber(prevTitle, i);
                q.Symbol = SharedResources.AddListNumber(MultilingualText.Parse(SharedResources, q.Symbol), i);
            }

            for (int i = 0; i < 2; i++)
            {
                LoggerTerminalQuantity q = quants[i + 5];

                MultilingualText prevTitle = MultilingualText.Parse(SharedResources, q.Title);
                MultilingualText prevSymb = MultilingualText.Parse(SharedResources, q.Symbol);

                q.Title = SharedResources.AddListNumber(prevTitle, i);
                q.Symbol = SharedResources.AddListNumber(MultilingualText.Parse(SharedResources, q.Symbol), i);
            }

            for (int i = 0; i < count; i++)
            {
                LoggerTerminalQuantity q = quants[i];

                // Unlike the count queries above, an empty reply also counts as a failure here.
                resp = this.CommModule.getStringResponse(LoggerCommands.QuantityDependencyCount, new byte[] { (byte)i }, 300);
                if (string.IsNullOrEmpty(resp))
                {
                    return null;
                }

                int dCount = int.Parse(resp);

                for (int j = 0; j < dCount; j++)
                {
                    resp = this.CommModule.getStringResponse(LoggerCommands.QuantityDependencyType, new byte[] { (byte)i, (byte)j }, 300);
                    if (string.IsNullOrEmpty(resp))
                    {
                        return null;
                    }

                    int dType = int.Parse(CommModule.GetArg(resp, "type"));

                    // Type 1 stores a constant value in slot j. Type 2 links slot j to the
                    // quantity at the reply's "index". Any other type leaves the slot empty.
                    if (dType == 1)//constant
                    {
                        q.ConstantDependencyCache[j] = float.Parse(CommModule.GetArg(resp, "value"), System.Globalization.CultureInfo.InvariantCulture);
                    }
                    else if (dType == 2)//dynamic
                    {
                        try
                        {
                            // An index that does not parse or lies outside the list makes the
                            // whole method return null.
                            q.DynamicDependencyCache[j] = quants[int.Parse(CommModule.GetArg(resp, "index"))];
                        }
                        catch
                        {
                            return null;
                        }
                    }
                }
            }
            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Returning HW quantities");

            return quants;

        }//only gets the quantities on device itself (so dependency is internal)
        /// <summary>
        /// Returns false when no reply comes within 6000, or when the reply's first data byte is 0.
        /// An empty reply or a non-zero byte counts as success.
        /// </summary>
        internal bool RescanTheBus()
        {
            var resp = this.CommModule.getCommResponse(LoggerCommands.RescanModbusBus, null, 6000);

            if (resp == null)
            {
                EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Bus allign signal not received.");
                return false;
            }

            if (resp.DataLength > 0)
                if (resp.Data[0] == (byte)(0))
                {
                    EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Bus cannot be alligned");
                    return false;
                }

            return true;
        }
        /// <summary>
        /// For each device index it reads address, health and signature, in that order. An empty
        /// reply at any step returns null. On the virtual subclass each device is also linked to
        /// the emulated devices attached to its machine.
        /// </summary>
        public List<PhysInstrumentDevice> GetHWDevices()
        {
            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Getting HW devices");
            List<PhysInstrumentDevice> devices = new List<PhysInstrumentDevice>();

            bool wasFiring = CanFire;
            if (CanFire)
                stopFire();

            var resp = this.CommModule.getStringResponse(LoggerCommands.DeviceCount, null, 300);
            if (string.IsNullOrEmpty(resp))
            {
                return null;
            }
            int count = int.Parse(resp);

            for (int i = 0; i < count; i++)
            {
                resp = this.CommModule.getStringResponse(LoggerCommands.DeviceInfoAddress, new byte[] { (byte)i }, 300);
                if (string.IsNullOrEmpty(resp))
                {
                    return null;
                }

                byte address = byte.Parse(resp);

                resp = this.CommModule.getStringResponse(LoggerCommands.DeviceInfoHealth, new byte[] { (byte)i }, 300);
                if (string.IsNullOrEmpty(resp))
                {
                    return null;
                }

                byte health = byte.Parse(resp);

                resp = this.CommModule.getStringResponse(LoggerCommands.DeviceInfoSignature, new byte[] { (byte)i }, 300);
                if (string.IsNullOrEmpty(resp))
                {
                    return null;
                }

                byte sig = byte.Parse(resp);

                devices.Add(new PhysInstrumentDevice() { Address = address, HealthIndex = health, Signature = sig });
                if (this is VirtualPhysLoggerHW)
                    devices.Last().LinkVirtualDevice(((VirtualPhysLoggerHW)this).Machine.AttachedEmulatedDevices);
            }
            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Returning HW devices");

            return devices;

        }
        /// <summary>
        /// The device is sent as its position in Devices cast to a byte, so a device not in the
        /// list is sent as 255. It counts as healthy only when a reply arrives and its first data
        /// byte is 1.
        /// </summary>
        internal bool RescanDeviceHealth(PhysInstrumentDevice dev)
        {
            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "rescane device health: " + (byte)Devices.IndexOf(dev));

            var resp = this.CommModule.getCommResponse(LoggerCommands.RescanModbusDeviceHealth, new byte[] { (byte)Devices.IndexOf(dev) }, 2000);

            if (resp == null)
                return false;

            return resp.Data[0] == (byte)1;
        }

        /// <summary>
        /// Attaches each multiserial quantity to the device whose address the logger reports for
        /// it. A quantity whose address matches no device keeps no parent. An empty reply stops the
        /// whole method, including the renaming below.
        /// </summary>
        public void PopulateDevices(List<LoggerTerminalQuantity> qs, List<PhysInstrumentDevice> devs)
        {
            #region Populate the Devices
            foreach (var q in qs)
            {
                if (!q.IsMultiSerial)
                {
                    continue;
                }

                var resp = this.CommModule.getStringResponse(LoggerCommands.ParentDeviceOf, new byte[] { (byte)qs.IndexOf(q) }, 300);
                if (string.IsNullOrEmpty(resp))
                    return;
                int address = int.Parse(resp);

                PhysInstrumentDevice realDev = devs.Find(d => d.Address == address);
                if (realDev != null)
                {
                    if (realDev.Quantities == null)
                        realDev.Quantities = new List<LoggerTerminalQuantity>();

                    realDev.Quantities.Add(q);
                    q.ParentDevice = realDev;
                }

            }
            #endregion

            // Within each device, only class ids that occur more than once get list numbers,
            // counted in list order. For example, two temperature quantities and one pressure
            // quantity give the temperatures 0 and 1 while pressure keeps its title.
            foreach (PhysInstrumentDevice dev in devs)
            {
                #region Rename the Homogenous Multiserial Components
                Dictionary<byte, int> indexCounters = dev.Quantities //We have 254 address on a bus max.
                     .Select(q => (byte)q.ClassID.ID).Distinct()  //Select all possible ids that might appear on a device data sheet.
                     .ToDictionary(k => k, v => 0); //Make a dictionary of them so we can identify what number of them is really appearing and make name for them.

                for (int i = 0; i < dev.Quantities.Count; i++)
                {
                    MultilingualText baseTitle = MultilingualText.Parse(SharedResources, dev.Quantities[i].Title);
                    MultilingualText baseSymb = MultilingualText.Parse(SharedResources, dev.Quantities[i].Symbol);

                    if (dev.Quantities.Count(q => q.ClassID.ID == dev.Quantities[i].ClassID.ID) > 1)
                    {
                        dev.Quantities[i].Title = SharedResources.AddListNumber(baseTitle, (int)indexCounters[(byte)dev.Quantities[i].ClassID]);
                        dev.Quantities[i].Symbol = SharedResources.AddListNumber(MultilingualText.Parse(SharedResources, dev.Quantities[i].Symbol), (int)indexCounters[(byte)dev.Quantities[i].ClassID]);
                    }
                    // The counter advances for every quantity, but it is read only for classes
                    // that repeat, so numbering stays consecutive within each class.
                    indexCounters[(byte)dev.Quantities[i].ClassID]++;
                }
                #endregion
            }
        }

        /// <summary>
        /// Registers the action and forwards the quantity's property changes; the quantity is not
        /// added to Qs.
        /// </summary>
        public void RegisterNewSoftLoggerTerminalQuantity(SoftLoggerTerminalQuantity q)
        {
            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Register new soft terminal quantity");
            PhysLoggerAction.RegisterSoftLoggerTerminalQuantity.Register(this.SharedResources, q);

            q.OnPropertyChangedHW += (p, o, n) =>
            {
                this.OnPropertyChanged.NotifyPropertyChange(q, p, o, n);
            };
        }

        /// <summary>
        /// The logger receives Count + 1 as the new index, while the local quantity is created at
        /// position Count. For example, with 10 quantities it sends 11, creates the quantity at
        /// index 10, and takes colour 11 modulo the palette size. Streaming restarts before the
        /// reply is checked.
        /// </summary>
        public LoggerTerminalQuantity MakeNewQuantity(ClassIDs qn, bool dontAutoConfig = false)
        {
            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Make new quantity: " + qn);
            bool wasFiring = CanFire;

            PhysLoggerAction.BeginGroup(this.SharedResources);
            PhysLoggerAction.MakeNewQuantity.Register(this.SharedResources, qn, dontAutoConfig);

            if (wasFiring)
                stopFire();
            int qIndex = this.quantities.Qs.Count + 1;

            var response = this.CommModule.getStringResponse(LoggerCommands.NewQuantity, new byte[] { (byte)qn, (byte)qIndex }, 1000);

            if (wasFiring)
                beginFire();

            // On failure the action group is closed before throwing, so group begin and end stay
            // paired.
            if (response == null)
            {
                PhysLoggerAction.EndGroup(this.SharedResources);
                PhysLoggerException.Throw("PhysLogger didn't make a quanity", true);
            }
            Color[] commonColors = GraphicsUtils.CommonColors();

            quantities.Qs.Add(new LoggerTerminalQuantity(SharedResources, qn, this, qIndex - 1, false, commonColors[qIndex % commonColors.Length], dontAutoConfig));



            LoggerTerminalQuantity q = quantities.Qs.Last();

            q.OnPropertyChangedHW += (p, o, n) =>
            {
                this.OnPropertyChanged.NotifyPropertyChange(q, p, o, n);
            };

            // Listeners hear OnHWQuantityAdded before the quantity itself is notified that it was
            // added.
            OnHWQuantityAdded?.Invoke(q);

            quantities.Qs.Last().NotifyAddedToHW();

            NotifyUIStateChanged();

            PhysLoggerAction.EndGroup(this.SharedResources);

            // A notification is shown for every quantity made here, including those
            // ApplyUserTemplate creates.
            DXMessageBox.Build(SharedResources, DXMessageBox.Style.Inform, true).SetTitle("New Quantity Added", false).SetMessage("A new soft quantity of type " + qn.ID + " was created and added to PhysLogger. You can access it from the quantitites menu.", false).ShowNotification(600, 0);

            return this.quantities.Qs.Last();
        }
        /// <summary>
        /// Auto-save is paused so the intermediate steps raise no UI state changes. Links from
        /// other quantities to this one are then replaced by constant 0, and its fire and output
        /// are switched off. The logger is told to swap it with the last index, the quantity is
        /// removed locally, and every stored index above it moves down by one.
        /// </summary>
        internal void RemoveQuantity(LoggerTerminalQuantity qToRemove)
        {
            if (!quantities.Qs.Contains(qToRemove))
                return;

            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Remove quantity: " + qToRemove.QIndex);

            PhysLoggerAction.BeginGroup(this.SharedResources);
            PhysLoggerAction.RemoveQuantity.Register(this.SharedResources, qToRemove);

            AutoSaveStateChanges = false;

            bool wasFiring = CanFire;
            if (wasFiring)
                stopFire();

            //First remove any dependency in any way 
            foreach (LoggerTerminalQuantity q in this.quantities.Qs)
            {
                if (q == qToRemove)
                    continue;

                // For each other quantity, every dependent it returns that links to qToRemove gets
                // those slots reset to a constant 0.
                List<LoggerTerminalQuantity> deps = q.FindDependentsDownTheChain(qToRemove);
                if (deps.Count == 0)
                    continue;

                foreach (var dep in deps)
                {
                    var k = dep.DynamicDependencyCache.ToList().FindAll(p => p.Value == qToRemove);
                    foreach (var v in k)
                        dep.setDependency(v.Key, 0);
                }
            }

            //Remove the usages

            if (quantities.FiringQIndices.Contains(quantities.Qs.IndexOf(qToRemove)))
                DeactivateQuantityFire(qToRemove);

            if (quantities.OutputQIndices.Contains(quantities.Qs.IndexOf(qToRemove)))
                DisableQuantityOutput(qToRemove);
            int i1 = quantities.Qs.IndexOf(qToRemove);
            int i2 = quantities.Qs.Count - 1;
            var response = this.CommModule.getStringResponse(LoggerCommands.SwapQuantities, new byte[] { (byte)i1, (byte)i2 }, 1000);

            if (response == null)
            {
                PhysLoggerAction.EndGroup(this.SharedResources);
                PhysLoggerException.Throw("PhysLogger didn't remove the quanity", true);
            }

            quantities.Qs.Remove(qToRemove);

            // Example: removing index 3 of 10 sends a swap of 3 and 9. Locally, quantities now at
            // positions 3–8 get RemoteIndex one lower, and firing or output indices above 3 drop
            // by one.
            for (int i = i1; i < quantities.Qs.Count; i++)
                quantities.Qs[i].RemoteIndex--;

            for (int i = 0; i < quantities.FiringQIndices.Count; i++)
                if (quantities.FiringQIndices[i] > i1)
                    quantities.FiringQIndices[i]--;

            for (int i = 0; i < quantities.OutputQIndices.Count; i++)
                if (quantities.OutputQIndices[i] > i1)
                    quantities.OutputQIndices[i]--;


            qToRemove.NotifyRemovededFromHW();

            OnHWQuantityRemoved?.Invoke(qToRemove);

            if (wasFiring)
                beginFire();

            AutoSaveStateChanges = true;
            NotifyUIStateChanged();
            PhysLoggerAction.EndGroup(this.SharedResources);
        }

        /// <summary>
        /// The argument is replaced by the stored device that matches it, so a distinct but equal
        /// object still removes the stored one. Each of its quantities is removed, then the logger
        /// swaps the device with the last device index before the local entry is removed.
        /// </summary>
        public  void RemoveDevice(PhysInstrumentDevice device)
        {
            device = Devices.Find(dev => dev.Is(device));

            if (device == null)
                return;
            if (!Devices.Any(d => d == device))
                return;

            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Remove device: " + Devices.IndexOf(device));

            bool wasFiring = CanFire;

            if (wasFiring)
                stopFire();

            foreach (var q in device.Quantities)
                RemoveQuantity(q);

            int i1 = Devices.IndexOf(device);
            int i2 = Devices.Count - 1;

            var response = this.CommModule.getStringResponse(LoggerCommands.SwapDevices, new byte[] { (byte)i1, (byte)i2 }, 1000);


            if (response == null)
                PhysLoggerException.Throw("PhysLogger didn't remove the device", true);

            

            Devices.Remove(device);

            NotifyUIStateChanged();
            OnHWDeviceRemoved?.Invoke(device);
        }

        /// <summary>
        /// Setting the flag stops the rate thread after its current 2-second sleep. The forced stop
        /// is not needed because stopFire is sent only when firing.
        /// </summary>
        internal void ShutDown()
        {
            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Shutdown");

            _isShutDown = true;
            stopFire();
            this.CommModule.Close();
        }

        /// <summary>
        /// Returns the count quantities that end just before index. For example, index 10 and count
        /// 3 give Qs[7], Qs[8] and Qs[9]. Each one gets its position in the group as a list number.
        /// </summary>
        internal LoggerTerminalQuantity[] GetGroupedQuantities(int index, int count)
        {

            LoggerTerminalQuantity[] foundQuants = new LoggerTerminalQuantity[count];

            for (int i = 0; i < count; i++)
                foundQuants[i] = quantities.Qs[index - count + i];

            foreach (ClassIDs cid in foundQuants.Select(q => q.ClassID).Distinct())
            {
                int parallelInd = 0;
                foreach (var q in foundQuants.ToList().FindAll(q => q.ClassID == cid))
                {
                    q.Title = SharedResources.AddListNumber(q.Title, foundQuants.ToList().IndexOf(q));
                    q.Symbol = SharedResources.AddListNumber(MultilingualText.Parse(SharedResources, q.Symbol), foundQuants.ToList().IndexOf(q));
                    parallelInd++;
                }
            }

            return foundQuants;
        }

        #endregion

        #region Saving and resuming state
        /// <summary>
        /// Sends ResumeIOState; the reply is not checked.
        /// </summary>
        internal void Resume()
        {
            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Resume");

            this.CommModule.getStringResponse(LoggerCommands.ResumeIOState, null, 1000);
        }
        /// <summary>
        /// Both flags are set. The packet handler lets the append branch win, so time resumes from
        /// the last delivered time.
        /// </summary>
        public void ResumeTimeAfterDisconnection()
        {
            resetTimeOffset = true;
            appendToTimeOffset = true;
        }
        /// <summary>
        /// Streaming is paused while the logger and the CommModule clock are reset. The next packet
        /// then becomes the new time zero, and streaming resumes only if it was on before.
        /// </summary>
        internal void ResetTime()
        {
            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Reset Time");

            bool isFiring = CanFire;
            stopFire();
            this.CommModule.getStringResponse(LoggerCommands.ResetTime, null, 1000);
            this.CommModule.ResetTime();
            resetTimeOffset = true;

            if (isFiring)
                beginFire();
        }
        /// <summary>
        /// Sends PauseTime; streaming flags are left as they are.
        /// </summary>
        internal void Pause()
        {
            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Pause");

            this.CommModule.getStringResponse(LoggerCommands.PauseTime, null, 1000);
        }

        /// <summary>
        /// Raises OnStateChanged only while auto-save is on. The check reads the local flag through
        /// the getter, so no command is sent.
        /// </summary>
        internal void NotifyUIStateChanged()
        {
            if (AutoSaveStateChanges)
            {
                EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Notify UI state changed");
                OnStateChanged.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// Builds an "hw" node under ds containing the enabled output indices, one "quantity
        /// &lt;QIndex&gt;" node per quantity, and one "dev&lt;i&gt;" node per device. The begin
        /// overload reads "quantity 0" onward, so every QIndex must equal its position. A null ds
        /// writes nothing.
        /// </summary>
        internal void SaveStateData(DataSaver ds)
        {
            if (ds == null)
                return;

            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Save state data begin");


            // The session id is stored on the root node, where GetSession compares it with the
            // logger's id.
            ds.Args["session id"] = SessionID.ToString();

            DataSaver hw = new DataSaver("hw");

            DataSaver q_inds = new DataSaver("quantity indices");
            q_inds.Args["enabled quantities count"] = quantities.OutputQIndices.Count.ToString();

            for (int i = 0; i < quantities.OutputQIndices.Count; i++)
                q_inds.Args["enabled " + i + " ind"] = quantities.OutputQIndices[i].ToString();

            hw.Nodes.Add(q_inds);

            DataSaver defs = new DataSaver("quantity definitions");

            foreach (LoggerTerminalQuantity q in quantities.Qs)
            {
                // The first null entry in Qs ends the quantity list.
                if (q == null)
                    break;

                DataSaver qd = new DataSaver("quantity " + q.QIndex);

                qd.Args["id type"] = q.ClassID is GenericClassIDs ? "generic" : "defined";
                qd.Args["id num"] = ((byte)q.ClassID.ID).ToString();
                qd.Args["id name"] = q.ClassID.ToString();

                qd.Args["hw id type"] = q.HWClassID is GenericClassIDs ? "generic" : "defined";
                qd.Args["hw id num"] = ((byte)q.HWClassID.ID).ToString();
                qd.Args["hw id name"] = q.HWClassID.ToString();

                qd.Args["is multiserial"] = q.IsMultiSerial.ToString();
                qd.Args["q index"] = q.QIndex.ToString();
                qd.Args["title"] = q.Title.SingleCodedText();
                qd.Args["symbol"] = q.Symbol.ToString();
                // Colours are saved as ARGB in lowercase hex; opaque red becomes "ffff0000". The
                // readers parse it back with HexNumber.
                qd.Args["color"] = q.Color.ToArgb().ToString("x");

                DataSaver props = new DataSaver("props cache");

                foreach (KeyValuePair<string, string> ch in q.PropertiesCache)
                    props.Args[ch.Key] = ch.Value;

                qd.Nodes.Add(props);

                DataSaver cdeps = new DataSaver("constant deps");
                cdeps.Args["count"] = q.ConstantDependencyCache.Count.ToString();
                for (int d = 0; d < q.ConstantDependencyCache.Count; d++)
                {
                    cdeps.Args["d" + d + "dInd"] = q.ConstantDependencyCache.ElementAt(d).Key.ToString();
                    cdeps.Args["d" + d + "value"] = q.ConstantDependencyCache.ElementAt(d).Value.ToString();
                }

                qd.Nodes.Add(cdeps);

                DataSaver ddeps = new DataSaver("dynamic deps");
                ddeps.Args["count"] = q.DynamicDependencyCache.Count.ToString();
                for (int d = 0; d < q.DynamicDependencyCache.Count; d++)
                {
                    ddeps.Args["d" + d + "dInd"] = q.DynamicDependencyCache.ElementAt(d).Key.ToString();
                    ddeps.Args["d" + d + "qInd"] = q.DynamicDependencyCache.ElementAt(d).Value.QIndex.ToString();
                }

                qd.Nodes.Add(ddeps);

                DataSaver uCollect = new DataSaver("unit collection");
                uCollect.Args["type"] = q.Unit.Type.ToString();
                uCollect.Args["selected"] = q.Unit.Selected.Symbol;

                qd.Nodes.Add(uCollect);

                // A visual is written as "null" when it is the null generator, missing, or throws
                // while saving. Otherwise its type name, state and the QIndex of its quantity are
                // stored.
                qd.Args["VisualIsNull"] = (q.Visual is JalnoNor.Controls.Quantity.NullQuantityVisualGenerator).ToString();

                DataSaver qvis = new DataSaver("quantity visual generator");
                qd.Nodes.Add(qvis);

                if (q.Visual != null)
                {

                    if (!(q.Visual is JalnoNor.Controls.Quantity.NullQuantityVisualGenerator))
                    {
                        qvis.Args["type"] = q.Visual.GetType().ToString();
                        if (q.Visual.GetType().IsSubclassOf(typeof(JalnoNor.Controls.Quantity.QuantityVisualGenerator)))
                        {
                            try
                            {
                                ((JalnoNor.Controls.Quantity.ICompoundQuantityVisualGenerator)q.Visual).SaveState(qvis);
                                qvis.Args["q index"] = q.Visual.Quantity.QIndex.ToString();
                            }
                            catch
                            {
                                qvis.Args["type"] = "null";
                            }


                        }
                        else
                        {
                            //not needed bc the visuals are always compound
                        }
                    }
                    else
                        qvis.Args["type"] = "null";
                }
                else
                    qvis.Args["type"] = "null";

                defs.Nodes.Add(qd);

                DataSaver usages = new DataSaver("usages");

                // Keys are numbered by the current count, giving u0, u1 and so on; the readers use
                // only the values.
                foreach (string usage in q.Usages)
                    usages.Args.Add("u" + usages.Args.Count, usage);

                qd.Nodes.Add(usages);

            }
            hw.Nodes.Add(defs);
            DataSaver devs = new DataSaver("devices");

            // Each device stores its address, its signature and "q<j>" keys holding the QIndex of
            // its j-th quantity.
            foreach (PhysInstrumentDevice dev in Devices)
            {
                DataSaver d = new DataSaver("dev" + Devices.IndexOf(dev));

                d.Args["address"] = dev.Address.ToString();
                d.Args["signature"] = dev.Signature.ToString();

                foreach (LoggerTerminalQuantity q in dev.Quantities)
                    d.Args["q" + dev.Quantities.IndexOf(q)] = q.QIndex.ToString();

                devs.Nodes.Add(d);
            }

            hw.Nodes.Add(devs);

            ds.Nodes.Add(hw);

            // Session must already exist here, since it is written without a null check.
            Session.IsFresh = false;

            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Save state data complete");
        }
        /// <summary>
        /// Deletes the local file for the current SessionID, then gives the logger session id 0. It
        /// throws when the logger does not reply within 2000.
        /// </summary>
        internal void ClearSession()
        {
            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Clear session");

            string path = Path.Combine(SharedResources.GetDataLocationRoot(), "Sessions", "SessionID_" + SessionID.ToString() + ".plf");
            if (File.Exists(path))
                File.Delete(path);

            SaveStateData(null);

            var resp = this.CommModule.getCommResponse(LoggerCommands.SetSessionId, BitConverter.GetBytes(0), 2000);
            if (resp == null)
                throw new Exception("Could not set a session id");
        }
        /// <summary>
        /// A device already in the list (by Contains) is ignored. Its quantities are appended after
        /// the existing ones with property forwarding wired, then the device itself is appended.
        /// </summary>
        internal void AddNewDevice(PhysInstrumentDevice device)
        {
            if (Devices.Contains(device))
                return;

            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Add new device");

            foreach (var q in device.Quantities)
            {
                q.OnPropertyChangedHW += (p, o, n) =>
                {
                    this.OnPropertyChanged.NotifyPropertyChange(q, p, o, n);
                };

                // The logger holds a new device's quantities after its last one.
                q.RemoteIndex = quantities.Qs.Count;
                quantities.Qs.Add(q);
                q.NotifyAddedToHW();
            }

            Devices.Add(device);
            NotifyUIStateChanged();
        }

        /// <summary>
        /// Returns true at once after a first success unless forceSync is set. _hasBegun is set as
        /// soon as the bus rescan succeeds, before quantities and devices are read.
        /// </summary>
        internal bool begin(bool forceSync = false)
        {
            if (_hasBegun && !forceSync)
                return true;

            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Begin without data");

            if (!RescanTheBus())
            {
                return false;
            }

            _hasBegun = true;

            List<LoggerTerminalQuantity> qs = GetHWQuantities();
            List<PhysInstrumentDevice> devs = GetHWDevices();

            // The sync notice is sent after both tables have been read; its reply is not checked.
            var resp = this.CommModule.getStringResponse(LoggerCommands.NotifyAppSync, null, 1000);
            foreach (var q in qs)
                q.OnPropertyChangedHW += (p, o, n) =>
                {
                    this.OnPropertyChanged.NotifyPropertyChange(q, p, o, n);
                };

            PopulateDevices(qs, devs);


            // A fresh collection starts with empty firing and output lists. quantitiesToReceive is
            // set to 0 between StopTick and StartTick to match the empty firing list.
            quantities = new TerminalQuantitiesCollection();
            quantities.Qs = qs;

            foreach (var q in quantities.Qs)
                q.NotifyAddedToHW();

            Devices = devs;

            this.CommModule.StopTick();

            this.CommModule.quantitiesToReceive = 0;

            this.CommModule.StartTick();

            return true;
        }

        /// <summary>
        /// Rebuilds the mirror from a saved tree without querying the logger. Pass one creates
        /// every quantity, and pass two links dependencies, properties and visuals, which may refer
        /// to quantities saved later in the list. Output indices are restored, while the firing
        /// list starts empty.
        /// </summary>
        internal void begin(DataSaver ds, bool forceBegin = false)
        {
            if (_hasBegun && !forceBegin)
                return;

            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Begin with data started");

            SessionID = UInt32.Parse(ds.Args["session id"]);

            DataSaver hw = ds.FindNode("hw");
            DataSaver quantityIndices = hw.FindNode("quantity indices");
            int enabledCount = int.Parse(quantityIndices.Args["enabled quantities count"]);

            quantities = new TerminalQuantitiesCollection();
            Devices = new List<PhysInstrumentDevice>();
            for (int i = 0; i < enabledCount; i++)
                quantities.OutputQIndices.Add(int.Parse(quantityIndices.Args["enabled " + i + " ind"]));

            DataSaver qdef = hw.FindNode("quantity definitions");
            // Reads "quantity 0" up to the node count, so quantity names must be consecutive from
            // 0.
            for (int i = 0; i < qdef.Nodes.Count; i++)
            {
                DataSaver qd = qdef.FindNode("quantity " + i);
                ClassIDs id = null;
                if (qd.Args["id type"] == "defined")
                    id = new ClassIDs((ClassIDs.Defined)byte.Parse(qd.Args["id num"]));
                else
                    id = new GenericClassIDs(byte.Parse(qd.Args["id num"]), qd.Args["id name"]);

                LoggerTerminalQuantity q = new LoggerTerminalQuantity(SharedResources,
                    id,
                    this,
                    i,
                    bool.Parse(qd.Args["is multiserial"]),
                    Color.FromArgb(int.Parse(qd.Args["color"], System.Globalization.NumberStyles.HexNumber)),
                    false);

                // When the hw id args are absent or do not parse, HWClassID keeps the value the
                // constructor gave it.
                try
                {
                    ClassIDs hw_id = null;
                    if (qd.Args["hw id type"] == "defined")
                        hw_id = new ClassIDs((ClassIDs.Defined)byte.Parse(qd.Args["hw id num"]));
                    else
                        hw_id = new GenericClassIDs(byte.Parse(qd.Args["hw id num"]), qd.Args["hw id name"]);

                    q.HWClassID = hw_id;
                }
                catch { }
                q.Title = MultilingualText.Parse(this.SharedResources, qd.Args["title"]);
                q.Symbol = qd.Args["symbol"];

                DataSaver uDs = qd.FindNode("unit collection");
                q.Unit = JalnoNor.PhysLoggerMath.Quantity.UnitCollection.Create((JalnoNor.PhysLoggerMath.Quantity.UnitCollection.UnitTypesEnum)Enum.Parse(typeof(UnitCollection.UnitTypesEnum), uDs.Args["type"]), null);
                q.Unit.Selected = q.Unit.Units.Find(u => u.Symbol == uDs.Args["selected"]);

                if (bool.Parse(qd.Args["VisualIsNull"]))
                    q.Visual = JalnoNor.Controls.Quantity.QuantityVisualGenerator.Null;
                else
                    q.Visual = JalnoNor.Controls.Quantity.QuantityVisualGenerator.Create(this.SharedResources, q);

                DataSaver usages = qd.FindNode("usages");
                foreach (KeyValuePair<string, string> kvp in usages.Args)
                    q.Usages.Add(kvp.Value);

                quantities.Qs.Add(q);
            }


            for (int i = 0; i < qdef.Nodes.Count; i++)
            {
                DataSaver qd = qdef.FindNode("quantity " + i);
                LoggerTerminalQuantity q = quantities.Qs[i];

                DataSaver cd = qd.FindNode("constant deps");
                for (int d = 0; d < int.Parse(cd.Args["count"]); d++)
                {
                    q.ConstantDependencyCache.Add(int.Parse(cd.Args["d" + d + "dInd"]), float.Parse(cd.Args["d" + d + "value"]));
                }

                DataSaver dd = qd.FindNode("dynamic deps");
                for (int d = 0; d < int.Parse(dd.Args["count"]); d++)
                {
                    q.DynamicDependencyCache.Add(int.Parse(dd.Args["d" + d + "dInd"]), quantities.Qs[int.Parse(dd.Args["d" + d + "qInd"])]);
                }

                DataSaver props = qd.FindNode("props cache");
                foreach (KeyValuePair<string, string> kvp in props.Args)
                {
                    // Only properties whose key starts with "{soft}" are restored here; all others
                    // in the saved cache are skipped.
                    if (kvp.Key.StartsWith("{soft}"))
                        q.PropertiesCache[kvp.Key] = kvp.Value;
                }

                DataSaver qvis = qd.FindNode("quantity visual generator");

                if (qvis.Args["type"] != "null")
                {
                    // Type.GetType gives null for a name it cannot resolve. IsVisualGeneratorType
                    // rejects null, abstract and unrelated types before anything is instantiated,
                    // and a failure in creating or resuming the visual leaves the one set in pass
                    // one.
                    Type t = Type.GetType(qvis.Args["type"]);

                    if (IsVisualGeneratorType(t))
                    {
                        try
                        {
                            LoggerTerminalQuantity vq = quantities.Qs[int.Parse(qvis.Args["q index"])];
                            q.Visual = (JalnoNor.Controls.Quantity.QuantityVisualGenerator)Activator.CreateInstance(t, this.SharedResources, vq);
                            ((JalnoNor.Controls.Quantity.ICompoundQuantityVisualGenerator)q.Visual).ResumeState(qvis);
                        }
                        catch (Exception ex)
                        {

                        }
                    }
                }
            }

            DataSaver devs = hw.FindNode("devices");
            foreach (var d in devs.Nodes)
            {
                PhysInstrumentDevice ns = new PhysInstrumentDevice();
                ns.Address = byte.Parse(d.Args["address"]);
                ns.Signature = byte.Parse(d.Args["signature"]);
                ns.Quantities = new List<LoggerTerminalQuantity>();

                // Device quantity keys are read from q0 up to the first missing key, at most 254
                // of them.
                for (int i = 0; i < 254; i++)
                {
                    if (!d.Args.ContainsKey("q" + i))
                        break;

                    LoggerTerminalQuantity q = quantities.Qs[int.Parse(d.Args["q" + i])];

                    ns.Quantities.Add(q);
                    q.ParentDevice = ns;
                }
                if (this is VirtualPhysLoggerHW)
                    ns.LinkVirtualDevice(((VirtualPhysLoggerHW)this).Machine.AttachedEmulatedDevices);

                Devices.Add(ns);
            }

            foreach (LoggerTerminalQuantity q in quantities.Qs)
                q.NotifyAddedToHW();

            foreach (var q in quantities.Qs)
            {
                q.OnPropertyChangedHW += (p, o, n) =>
                {
                    this.OnPropertyChanged.NotifyPropertyChange(q, p, o, n);
                };
            }

            _hasBegun = true;

            this.CommModule.StopTick();

            this.CommModule.quantitiesToReceive = 0;

            this.CommModule.StartTick();

            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "Begin with data finished");
        }
        /// <summary>
        /// Loads the template's quantities and devices into a detached instance. For every template
        /// device it compares how many devices of that class id exist locally and in the template,
        /// and maps each mismatching template device to the template's count. Example: the template
        /// has two devices of one class and the logger has one, so both template devices map to 2.
        /// An empty result means every template class count matches.
        /// </summary>
        public Dictionary<PhysInstrumentDevice, int> CheckTemplateCompatibleWithDevices(DataSaver ds)
        {
            PhysLoggerHW otherHW = new PhysLoggerHW(SharedResources, null, null);

            DataSaver hw = ds.FindNode("hw");
            DataSaver qdef = hw.FindNode("quantity definitions");
            for (int i = 0; i < qdef.Nodes.Count; i++)
            {
                DataSaver qd = qdef.FindNode("quantity " + i);
                ClassIDs id = null;
                if (qd.Args["id type"] == "defined")
                    id = new ClassIDs((ClassIDs.Defined)byte.Parse(qd.Args["id num"]));
                else
                    id = new GenericClassIDs(byte.Parse(qd.Args["id num"]), qd.Args["id name"]);

                LoggerTerminalQuantity q = new LoggerTerminalQuantity(SharedResources,
                    id,
                    null,
                    i,
                    bool.Parse(qd.Args["is multiserial"]),
                    Color.FromArgb(int.Parse(qd.Args["color"], System.Globalization.NumberStyles.HexNumber)),
                    false);


                q.Title = MultilingualText.Parse(this.SharedResources, qd.Args["title"]);
                q.Symbol = qd.Args["symbol"];


                if (bool.Parse(qd.Args["VisualIsNull"]))
                    q.Visual = JalnoNor.Controls.Quantity.QuantityVisualGenerator.Null;
                else
                    q.Visual = JalnoNor.Controls.Quantity.QuantityVisualGenerator.Create(this.SharedResources, q);

                DataSaver usages = qd.FindNode("usages");
                foreach (KeyValuePair<string, string> kvp in usages.Args)
                    q.Usages.Add(kvp.Value);

                otherHW.quantities.Qs.Add(q);
            }




            DataSaver devs = hw.FindNode("devices");
            foreach (var d in devs.Nodes)
            {
                PhysInstrumentDevice ns = new PhysInstrumentDevice();
                ns.Address = byte.Parse(d.Args["address"]);
                ns.Signature = byte.Parse(d.Args["signature"]);
                ns.Quantities = new List<LoggerTerminalQuantity>();

                for (int i = 0; i < 254; i++)
                {
                    if (!d.Args.ContainsKey("q" + i))
                        break;

                    LoggerTerminalQuantity q = otherHW.quantities.Qs[int.Parse(d.Args["q" + i])];

                    ns.Quantities.Add(q);
                    q.ParentDevice = ns;
                }
                if (this is VirtualPhysLoggerHW)
                    ns.LinkVirtualDevice(((VirtualPhysLoggerHW)this).Machine.AttachedEmulatedDevices);

                otherHW.Devices.Add(ns);
            }

            Dictionary<PhysInstrumentDevice, int> deviceCountToAdd = new Dictionary<PhysInstrumentDevice, int>();


            foreach (var dev in otherHW.Devices)
                if (this.Devices.Count(d => d.TryGetClassID().ID == dev.TryGetClassID().ID) != otherHW.Devices.Count(d => d.TryGetClassID().ID == dev.TryGetClassID().ID))
                    deviceCountToAdd[dev] = otherHW.Devices.Count(d => d.TryGetClassID().ID == dev.TryGetClassID().ID);


            return deviceCountToAdd;
        }
        /// <summary>
        /// Applies a saved template to the connected logger. Current outputs are switched off, the
        /// template is loaded into a detached instance, and the method returns false when per-class
        /// device counts differ. Template quantities are then mapped or created locally, their
        /// settings copied, outputs re-enabled, and indices in ds rewritten to local values before
        /// visual states resume.
        /// </summary>
        internal bool ApplyUserTemplate(DataSaver ds)
        {
            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "HW apply user tempalte started");

            #region Stop all existing quantities
            // The list is copied first, because DisableQuantityOutput removes entries from
            // OutputQIndices inside this loop.
            List<int> enbInds = quantities.OutputQIndices.ToList();
            foreach (var ind in enbInds)
                DisableQuantityOutput(quantities.Qs[ind]);
            #endregion


            #region Make new virtual Sessioonaneh

            PhysLoggerHW sessionHW = new PhysLoggerHW(this.SharedResources, null, null);

            DataSaver hw = ds.FindNode("hw");
            DataSaver quantityIndices = hw.FindNode("quantity indices");
            int enabledCount = int.Parse(quantityIndices.Args["enabled quantities count"]);

            for (int i = 0; i < enabledCount; i++)
                sessionHW.quantities.OutputQIndices.Add(int.Parse(quantityIndices.Args["enabled " + i + " ind"]));

            DataSaver qdef = hw.FindNode("quantity definitions");
            for (int i = 0; i < qdef.Nodes.Count; i++)
            {
                DataSaver qd = qdef.FindNode("quantity " + i);
                ClassIDs id = null;
                if (qd.Args["id type"] == "defined")
                    id = new ClassIDs((ClassIDs.Defined)byte.Parse(qd.Args["id num"]));
                else
                    id = new GenericClassIDs(byte.Parse(qd.Args["id num"]), qd.Args["id name"]);

                LoggerTerminalQuantity q = new LoggerTerminalQuantity(SharedResources,
                    id,
                    null,
                    i,
                    bool.Parse(qd.Args["is multiserial"]),
                    Color.FromArgb(int.Parse(qd.Args["color"], System.Globalization.NumberStyles.HexNumber)),
                    false);

                ClassIDs hw_id = null;
                if (qd.Args["hw id type"] == "defined")
                    hw_id = new ClassIDs((ClassIDs.Defined)byte.Parse(qd.Args["hw id num"]));
                else
                    hw_id = new GenericClassIDs(byte.Parse(qd.Args["hw id num"]), qd.Args["hw id name"]);

                q.HWClassID = hw_id;
                q.Title = MultilingualText.Parse(this.SharedResources, qd.Args["title"]);
                q.Symbol = qd.Args["symbol"];

                DataSaver uDs = qd.FindNode("unit collection");
                q.Unit = JalnoNor.PhysLoggerMath.Quantity.UnitCollection.Create((JalnoNor.PhysLoggerMath.Quantity.UnitCollection.UnitTypesEnum)Enum.Parse(typeof(UnitCollection.UnitTypesEnum), uDs.Args["type"]), null);
                q.Unit.Selected = q.Unit.Units.Find(u => u.Symbol == uDs.Args["selected"]);

                if (bool.Parse(qd.Args["VisualIsNull"]))
                    q.Visual = JalnoNor.Controls.Quantity.QuantityVisualGenerator.Null;
                else
                    q.Visual = JalnoNor.Controls.Quantity.QuantityVisualGenerator.Create(this.SharedResources, q);

                DataSaver usages = qd.FindNode("usages");
                foreach (KeyValuePair<string, string> kvp in usages.Args)
                    q.Usages.Add(kvp.Value);

                sessionHW.quantities.Qs.Add(q);
            }


            for (int i = 0; i < qdef.Nodes.Count; i++)
            {
                DataSaver qd = qdef.FindNode("quantity " + i);

                LoggerTerminalQuantity q = sessionHW.quantities.Qs[i];

                DataSaver cd = qd.FindNode("constant deps");
                for (int d = 0; d < int.Parse(cd.Args["count"]); d++)
                {
                    q.ConstantDependencyCache.Add(int.Parse(cd.Args["d" + d + "dInd"]), float.Parse(cd.Args["d" + d + "value"]));
                }

                DataSaver dd = qd.FindNode("dynamic deps");
                for (int d = 0; d < int.Parse(dd.Args["count"]); d++)
                {
                    q.DynamicDependencyCache.Add(int.Parse(dd.Args["d" + d + "dInd"]), sessionHW.quantities.Qs[int.Parse(dd.Args["d" + d + "qInd"])]);
                }

                DataSaver props = qd.FindNode("props cache");
                foreach (KeyValuePair<string, string> kvp in props.Args)
                {
                    // Unlike the begin overload, every cached property is kept, since the copy
                    // step below filters which keys are applied.
                    q.PropertiesCache[kvp.Key] = kvp.Value;
                }

                DataSaver qvis = qd.FindNode("quantity visual generator");

                if (qvis.Args["type"] != "null")
                {
                    Type t = Type.GetType(qvis.Args["type"]);

                    if (IsVisualGeneratorType(t))
                    {
                        try
                        {
                            LoggerTerminalQuantity vq = sessionHW.quantities.Qs[int.Parse(qvis.Args["q index"])];
                            // Only the generator is created here; the template's visual state is
                            // resumed later on the local quantities.
                            q.Visual = (JalnoNor.Controls.Quantity.QuantityVisualGenerator)Activator.CreateInstance(t, this.SharedResources, vq);
                        }
                        catch (Exception ex)
                        {

                        }
                    }
                }
            }

            DataSaver devs = hw.FindNode("devices");
            foreach (var d in devs.Nodes)
            {
                PhysInstrumentDevice ns = new PhysInstrumentDevice();
                ns.Address = byte.Parse(d.Args["address"]);
                ns.Signature = byte.Parse(d.Args["signature"]);
                ns.Quantities = new List<LoggerTerminalQuantity>();

                for (int i = 0; i < 254; i++)
                {
                    if (!d.Args.ContainsKey("q" + i))
                        break;

                    LoggerTerminalQuantity q = sessionHW.quantities.Qs[int.Parse(d.Args["q" + i])];

                    ns.Quantities.Add(q);
                    q.ParentDevice = ns;
                }

                if (this is VirtualPhysLoggerHW)
                    ns.LinkVirtualDevice(((VirtualPhysLoggerHW)this).Machine.AttachedEmulatedDevices);

                sessionHW.Devices.Add(ns);
            }
            #endregion


            #region Check devices
            // Any class whose device count differs ends the method before any quantity is created
            // or changed.
            foreach (var dev in sessionHW.Devices)
            {
                if (this.Devices.Count(d => d.TryGetClassID().ID == dev.TryGetClassID().ID) != sessionHW.Devices.Count(d => d.TryGetClassID().ID == dev.TryGetClassID().ID))
                {
                    return false;
                }
            }
            #endregion

            #region Convert the template to local HW
            Dictionary<LoggerTerminalQuantity, LoggerTerminalQuantity> newToExistingQMap = new Dictionary<JalnoNor.PhysLoggerMath.Quantity.LoggerTerminalQuantity, JalnoNor.PhysLoggerMath.Quantity.LoggerTerminalQuantity>();

            for (int i = 0; i < sessionHW.quantities.Qs.Count; i++)
            {
                // Template positions 0–6 map to the same local positions. A multiserial quantity
                // maps to the quantity at the same position within the first local device of its
                // parent's class, or to null when no such device exists. Any other quantity maps
                // to itself, which marks it for creation below.
                if (i < 7)
                    newToExistingQMap[sessionHW.quantities.Qs[i]] = quantities.Qs[i];
                else
                    if (sessionHW.quantities.Qs[i].IsMultiSerial)
                {
                    var hwDev = Devices.Find(dev => dev.TryGetClassID().ID == sessionHW.quantities.Qs[i].ParentDevice.TryGetClassID().ID);

                    var otherdev = sessionHW.quantities.Qs[i].ParentDevice;

                    if (hwDev == null)
                        newToExistingQMap[sessionHW.quantities.Qs[i]] = null;
                    else
                        newToExistingQMap[sessionHW.quantities.Qs[i]] = hwDev.Quantities[otherdev.Quantities.IndexOf(sessionHW.quantities.Qs[i])];

                }
                else
                    newToExistingQMap[sessionHW.quantities.Qs[i]] = sessionHW.quantities.Qs[i];
            }

            Dictionary<LoggerTerminalQuantity, DataSaver> visualStates = new Dictionary<LoggerTerminalQuantity, DataSaver>();
            // A key mapped to itself is a template-only quantity. It is created locally through
            // MakeNewQuantity with its HWClassID and auto-configuration off, and then given the
            // template's class id, colour, title, symbol, unit and visual. Keys and Values are
            // read pairwise, which relies on Dictionary listing both in the same order.
            for (int i = 0; i < newToExistingQMap.Count; i++)
                if (newToExistingQMap.Keys.ToList()[i] == newToExistingQMap.Values.ToList()[i])
                {
                    LoggerTerminalQuantity otherQ = newToExistingQMap.Keys.ToList()[i];
                    LoggerTerminalQuantity ourQ = this.MakeNewQuantity(otherQ.HWClassID, true);

                    newToExistingQMap[otherQ] = ourQ;
                    ourQ.ClassID = otherQ.ClassID;
                    ClassIDs retClassId = null;
                    DataSaver qd = qdef.FindNode("quantity " + sessionHW.quantities.Qs.IndexOf(otherQ));
                    if (qd.Args["id type"] == "defined")
                        retClassId = new ClassIDs((ClassIDs.Defined)byte.Parse(qd.Args["id num"]));
                    else
                        retClassId = new GenericClassIDs(byte.Parse(qd.Args["id num"]), qd.Args["id name"]);
                    ourQ.Color = Color.FromArgb(int.Parse(qd.Args["color"], System.Globalization.NumberStyles.HexNumber));
                    ourQ.Title = MultilingualText.Parse(this.SharedResources, qd.Args["title"]);
                    ourQ.Symbol = qd.Args["symbol"];

                    DataSaver uDs = qd.FindNode("unit collection");
                    ourQ.Unit = JalnoNor.PhysLoggerMath.Quantity.UnitCollection.Create((JalnoNor.PhysLoggerMath.Quantity.UnitCollection.UnitTypesEnum)Enum.Parse(typeof(UnitCollection.UnitTypesEnum), uDs.Args["type"]), null);
                    ourQ.Unit.Selected = ourQ.Unit.Units.Find(u => u.Symbol == uDs.Args["selected"]);

                    if (bool.Parse(qd.Args["VisualIsNull"]))
                        ourQ.Visual = JalnoNor.Controls.Quantity.QuantityVisualGenerator.Null;
                    else
                        ourQ.Visual = JalnoNor.Controls.Quantity.QuantityVisualGenerator.Create(this.SharedResources, ourQ);

                    var qvis = qd.FindNode("quantity visual generator");

                    if (qvis.Args["type"] != "null")
                    {
                        Type t = Type.GetType(qvis.Args["type"]);

                        if (IsVisualGeneratorType(t))
                        {
                            try
                            {

                                ourQ.Visual = (JalnoNor.Controls.Quantity.QuantityVisualGenerator)Activator.CreateInstance(t, this.SharedResources, ourQ);
                                // The template's visual state is kept aside and resumed only after
                                // RemapIndices has rewritten its indices.
                                visualStates[ourQ] = qvis;
                            }
                            catch (Exception ex)
                            {

                            }
                        }
                    }
                }

            // Starts at 1, so Qs[0]'s template properties are not copied here; its "p" value is
            // set separately below.
            for (int i = 1; i < newToExistingQMap.Count; i++)
            {
                LoggerTerminalQuantity Q1 = newToExistingQMap.Keys.ToList()[i];
                LoggerTerminalQuantity Q2 = newToExistingQMap[Q1];
                if (Q2 != null)
                {
                    foreach (KeyValuePair<string, string> prop in Q1.PropertiesCache)
                    {
                        // These keys are not copied. Output state is reproduced by
                        // EnableQuantityOutput below, and colour, title and symbol were set
                        // directly on newly created quantities.
                        if (prop.Key == "en" || prop.Key == "active" || prop.Key == "fire" || prop.Key == "color" || prop.Key == "title" || prop.Key == "symbol")
                            continue;

                        Q2.setPropertyValue(prop.Key, prop.Value);
                    }
                }
                else
                {
                    //Do nothin, the device's quantities arent here bc the device is not pluged in.
                }
            }
            for (int i = 0; i < newToExistingQMap.Count; i++)
            {
                LoggerTerminalQuantity Q1 = newToExistingQMap.Keys.ToList()[i];
                LoggerTerminalQuantity Q2 = newToExistingQMap[Q1];
                if (Q2 != null)
                {
                    foreach (KeyValuePair<int, float> kvp in Q1.ConstantDependencyCache)
                        Q2.setDependency(kvp.Key, kvp.Value);

                    // Dynamic links are translated through the map, so they point to local
                    // quantities, not template ones.
                    foreach (KeyValuePair<int, LoggerTerminalQuantity> kvp in Q1.DynamicDependencyCache)
                        Q2.setDependency(kvp.Key, newToExistingQMap[kvp.Value]);
                }
                else
                {
                    //Do nothin, the device's quantities arent here bc the device is not pluged in.
                }
            }

            for (int i = 0; i < newToExistingQMap.Count; i++)
            {
                LoggerTerminalQuantity Q1 = newToExistingQMap.Keys.ToList()[i];
                LoggerTerminalQuantity Q2 = newToExistingQMap[Q1];

                if (Q2 != null)
                {
                    foreach (string u in Q1.Usages)
                        Q2.Usages.Add(u);
                }
                else
                {
                    //Do nothin, the device's quantities arent here bc the device is not pluged in.
                }
            }


            Dictionary<PhysInstrumentDevice, PhysInstrumentDevice> newToOldDevicesMap = new Dictionary<PhysInstrumentDevice, PhysInstrumentDevice>();
            foreach (var dev in sessionHW.Devices)
            {
                // Each template device maps to the first local device with the same class id, or
                // to null.
                newToOldDevicesMap[dev] = Devices.Find(dd => dd.TryGetClassID().ID == dev.TryGetClassID().ID);
            }

            // Qs[0]'s "p" comes from the template, or defaults to "10" when the template has none.
            if (sessionHW.quantities.Qs[0].PropertiesCache.ContainsKey("p"))
                quantities.Qs[0].setPropertyValue("p", sessionHW.quantities.Qs[0].PropertiesCache["p"]);
            else
                quantities.Qs[0].setPropertyValue("p", "10");

            // Outputs that were on before are switched on again first, then the template's
            // outputs. EnableQuantityOutput returns early for an index already enabled, so
            // overlapping entries cause only one command.
            foreach (var ind in enbInds)
                EnableQuantityOutput(quantities.Qs[ind]);

            foreach (var q in sessionHW.quantities.OutputQIndices)
                EnableQuantityOutput(newToExistingQMap[sessionHW.quantities.Qs[q]]);
            #endregion

            // Rewrites ds itself, the whole tree under the template's root, so later readers see
            // local indices.
            RemapIndices(ds);
            // The visuals' quantities are read once every quantity exists and their indices are
            // local.
            foreach (KeyValuePair<LoggerTerminalQuantity, DataSaver> vs in visualStates)
                try { ((JalnoNor.Controls.Quantity.ICompoundQuantityVisualGenerator)vs.Key.Visual).ResumeState(vs.Value); } catch { }


            EventLogs.LogEvent(EventLogs.LogType.Debug, tag, "HW apply user tempalte finished");

            return true;

            // Every arg ending in "q index", "q N index" (a plot's y sources), "surrogate index", a
            // compound visual's quantity index or "d index", and a compound visual's "q1" to "q5"
            // and "adc", is read as a position in the template and replaced by the local index, or
            // by -1 when the target has no local counterpart.
            // Negative quantity indices are left unchanged. Args are copied with ToList because
            // they are rewritten during the loop.
            void RemapIndices(DataSaver node)
            {
                foreach (KeyValuePair<string, string> arg in node.Args.ToList())
                {
                    if (System.Text.RegularExpressions.Regex.IsMatch((node.TagHead + "/" + arg.Key).ToLower(), "(q( \\d+)?|surrogate|quantity|angvinsi|linvinsi_flowrateinsibyareainsi|interpolator|adc channel) index$|^quantity visual generator/(q[1-5]|adc)$"))
                    {
                        int qInd = int.Parse(arg.Value);
                        if (qInd >= 0)
                        {
                            // Key i of the map is taken as template quantity i, so a value beyond
                            // the template's quantity count throws.
                            LoggerTerminalQuantity templateQ = newToExistingQMap.Keys.ToList()[qInd];
                            if (newToExistingQMap[templateQ] != null)
                                node.Args[arg.Key] = newToExistingQMap[templateQ].QIndex.ToString();
                            else
                                node.Args[arg.Key] = "-1";
                        }
                    }
                    // Device indices are replaced by the first position in the map's value list
                    // holding the matched local device. For example, if template devices 0 and 1
                    // both map to the same local device, both are written as 0.
                    if (arg.Key.ToLower().EndsWith("d index"))
                    {
                        int dInd = int.Parse(arg.Value);
                        PhysInstrumentDevice templateDev = newToOldDevicesMap.Keys.ToList()[dInd];
                        if (newToOldDevicesMap[templateDev] != null)
                            node.Args[arg.Key] = newToOldDevicesMap.Values.ToList().IndexOf(newToOldDevicesMap[templateDev]).ToString();
                        else
                            node.Args[arg.Key] = "-1";
                    }
                }

                // Children are visited after the node's own args, so the whole subtree is
                // rewritten.
                foreach (DataSaver child in node.Nodes)
                    RemapIndices(child);
            }
        }

        /// <summary>
        /// Accepts only non-null, concrete types assignable to QuantityVisualGenerator, which gates
        /// every reflective creation in this class.
        /// </summary>
        private static bool IsVisualGeneratorType(Type t)
        {
            return t != null && !t.IsAbstract && typeof(JalnoNor.Controls.Quantity.QuantityVisualGenerator).IsAssignableFrom(t);
        }

        /// <summary>
        /// Clears CanFire without sending any command and leaves acceptsFeed as it was. Subclasses
        /// can override it to add their own handling.
        /// </summary>
        public virtual void NotifyLoggerDisconnected(bool canResume)
        {
            CanFire = false;
            OnHWDisconnected?.Invoke(canResume);
        }

        #endregion
    }
}
