using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using JalnoNor.Hardware;

namespace JalnoNor
{
    /// <summary>
    /// Looks for instruments on the serial ports. Each port is opened at the given baud rate and
    /// asked for its name (LoggerCommands.getHardwareType, in a MultiSerial frame); a port whose
    /// instrument answers the name looked for is reported ready, any other port rejected. The
    /// search runs on its own thread. A handler subscribed late is still told of the devices
    /// already reported to that event.
    /// </summary>
    public class SerialInstrumentFinder
    {
        public delegate void DeviceEventHandler(object sender, SerialDevice device);

        /// <summary>
        /// A place an instrument can be reached through.
        /// </summary>
        public abstract class Device
        {
            /// <summary>
            /// The name the instrument gave for itself, "" while it is unknown.
            /// </summary>
            public string InstrumentName { get; set; } = "";

            /// <summary>
            /// The name to show for the device now: its instrument name once known.
            /// </summary>
            public abstract string CurrentName { get; }
        }

        /// <summary>
        /// A logger that is emulated by the program itself.
        /// </summary>
        public class VirtualDevice : Device
        {
            public override string CurrentName { get { return InstrumentName; } }
        }

        public class SerialDevice : Device
        {
            public string ComPortName { get; private set; }
            private readonly int baudRate;
            public SerialPortW SerialPort { get; private set; }

            /// <summary>
            /// The hardware object opened on this device, kept so the device is opened only once.
            /// </summary>
            public object RealInstance { get; set; }

            public override string CurrentName { get { return InstrumentName == "" ? ComPortName : InstrumentName; } }

            internal SerialInstrumentFinder Finder { get; set; }

            public SerialDevice(string comPortName, int baudRate)
            {
                ComPortName = comPortName;
                this.baudRate = baudRate;
                SerialPort = new SerialPortW(comPortName, baudRate);
            }

            /// <summary>
            /// Closes the port and replaces it with a new, closed one on the same name and baud
            /// rate.
            /// </summary>
            public void ResetSerialPort()
            {
                try
                {
                    if (SerialPort.IsOpen)
                        SerialPort.Close();
                }
                catch { }
                SerialPort = new SerialPortW(ComPortName, baudRate);
            }

            /// <summary>
            /// Asks the instrument for its name again and reports the device ready or rejected.
            /// </summary>
            public void FindInstrumentName()
            {
                if (Finder != null)
                    new Thread(() => Finder.Identify(this)) { IsBackground = true }.Start();
            }

            /// <summary>
            /// Waits until the port is listed again (after the instrument restarted, e.g. once it
            /// was flashed). Returns false when it is not back within the timeout.
            /// </summary>
            public bool WaitToReenumerate(int timeout, bool resetSerialPort)
            {
                DateTime start = DateTime.Now;
                while (!System.IO.Ports.SerialPort.GetPortNames().Contains(ComPortName))
                {
                    if ((DateTime.Now - start).TotalMilliseconds > timeout)
                        return false;
                    Thread.Sleep(100);
                }
                if (resetSerialPort)
                    ResetSerialPort();
                return true;
            }
        }

        private readonly string InstrumentName;
        private readonly int BaudRate;
        private readonly int Timeout;
        private readonly bool KeepPortsOpen;
        private readonly bool RetryRejected;
        private readonly bool KeepWatching;

        private readonly List<SerialDevice> Devices = new List<SerialDevice>();
        private readonly List<SerialDevice> ReadyDevices = new List<SerialDevice>();
        private readonly List<SerialDevice> RejectedDevices = new List<SerialDevice>();

        private readonly string[] portNames;
        private readonly string[] excludedPorts;
        private readonly object sync = new object();
        private volatile bool stopRequest = false;

        private DeviceEventHandler onOptionAdded, onOptionReady, onOptionRejected, onOptionRemoved;

        /// <summary>
        /// A port was found; its instrument is being asked for its name.
        /// </summary>
        public event DeviceEventHandler OnOptionAdded
        {
            add { Subscribe(ref onOptionAdded, value, Devices); }
            remove { lock (sync) onOptionAdded -= value; }
        }
        /// <summary>
        /// The instrument on the port answered with the name looked for.
        /// </summary>
        public event DeviceEventHandler OnOptionReady
        {
            add { Subscribe(ref onOptionReady, value, ReadyDevices); }
            remove { lock (sync) onOptionReady -= value; }
        }
        /// <summary>
        /// Nothing answered on the port, or something that is not the instrument looked for.
        /// </summary>
        public event DeviceEventHandler OnOptionRejected
        {
            add { Subscribe(ref onOptionRejected, value, RejectedDevices); }
            remove { lock (sync) onOptionRejected -= value; }
        }
        /// <summary>
        /// The port is gone.
        /// </summary>
        public event DeviceEventHandler OnOptionRemoved
        {
            add { lock (sync) onOptionRemoved += value; }
            remove { lock (sync) onOptionRemoved -= value; }
        }

        /// <summary>
        /// Events are delivered one after another on the finder's own delivery thread, in the
        /// order they happened, so a handler may wait there (e.g. for its list to exist) without
        /// holding up the search.
        /// </summary>
        private readonly BlockingCollection<Action> deliveries = new BlockingCollection<Action>();

        private void Subscribe(ref DeviceEventHandler handlers, DeviceEventHandler value, List<SerialDevice> reported)
        {
            lock (sync)
            {
                handlers += value;
                foreach (var d in reported)
                    Deliver(value, d);
            }
        }

        /// <summary>
        /// Records the device as reported and hands it to the handlers subscribed now.
        /// </summary>
        private void Raise(Func<DeviceEventHandler> handlers, List<SerialDevice> reported, SerialDevice d)
        {
            lock (sync)
            {
                if (reported != null)
                    reported.Add(d);
                Deliver(handlers(), d);
            }
        }

        private void Deliver(DeviceEventHandler handlers, SerialDevice d)
        {
            if (handlers == null)
                return;
            deliveries.Add(() => handlers.Invoke(this, d));
        }

        private void DeliveryLoop()
        {
            foreach (var delivery in deliveries.GetConsumingEnumerable())
            {
                try
                {
                    delivery();
                }
                catch (Exception e)
                {
                    System.Diagnostics.Debug.WriteLine("SerialInstrumentFinder: an event handler failed: " + e.Message);
                }
            }
        }

        private SerialInstrumentFinder(string instrumentName, int baudRate, bool keepPortsOpen, int timeout, bool retryRejected, string[] portNames, string[] excludedPorts, bool keepWatching)
        {
            InstrumentName = instrumentName;
            BaudRate = baudRate;
            KeepPortsOpen = keepPortsOpen;
            Timeout = timeout;
            RetryRejected = retryRejected;
            this.portNames = portNames;
            this.excludedPorts = excludedPorts;
            KeepWatching = keepWatching;
        }

        /// <summary>
        /// Starts looking for the instrument named instrumentName on the serial ports at the given
        /// baud rate, giving each port timeout ms to answer. keepPortsOpen leaves the ports open
        /// after they were asked (otherwise they are closed, ready to be opened by their user).
        /// The ports are looked at again every second, so instruments plugged in later are found
        /// too: until Stop is called when keepWatching is set, otherwise until the instrument is
        /// found. retryRejected asks the rejected ports again on every look; portNames limits the
        /// search to those ports, excludedPorts leaves those out.
        /// </summary>
        public static SerialInstrumentFinder BeginGet(string instrumentName, int baudRate, bool keepPortsOpen, int timeout, bool retryRejected = false, string[] portNames = null, string[] excludedPorts = null, bool keepWatching = false)
        {
            var finder = new SerialInstrumentFinder(instrumentName, baudRate, keepPortsOpen, timeout, retryRejected, portNames, excludedPorts, keepWatching);
            new Thread(finder.DeliveryLoop) { IsBackground = true, Name = "SerialInstrumentFinder events" }.Start();
            new Thread(finder.Run) { IsBackground = true, Name = "SerialInstrumentFinder" }.Start();
            return finder;
        }

        public void Stop()
        {
            stopRequest = true;
        }

        private string[] ListPorts()
        {
            IEnumerable<string> ports;
            try
            {
                ports = portNames ?? System.IO.Ports.SerialPort.GetPortNames();
            }
            catch
            {
                ports = new string[0];
            }
            if (excludedPorts != null)
                ports = ports.Where(p => !excludedPorts.Contains(p));
            return ports.Distinct().ToArray();
        }

        private void Run()
        {
            do
            {
                string[] ports = ListPorts();
                List<SerialDevice> known, rejected;
                lock (sync)
                {
                    known = Devices.ToList();
                    rejected = RejectedDevices.ToList();
                }

                foreach (var gone in known.FindAll(d => !ports.Contains(d.ComPortName)))
                {
                    lock (sync)
                    {
                        Devices.Remove(gone);
                        ReadyDevices.Remove(gone);
                        RejectedDevices.Remove(gone);
                    }
                    Raise(() => onOptionRemoved, null, gone);
                }

                // The ports are asked all at once, so a look takes about one timeout.
                var toAsk = new List<SerialDevice>();
                foreach (var port in ports)
                {
                    if (known.Any(d => d.ComPortName == port))
                        continue;
                    var device = new SerialDevice(port, BaudRate) { Finder = this };
                    Raise(() => onOptionAdded, Devices, device);
                    toAsk.Add(device);
                }
                if (RetryRejected)
                    toAsk.AddRange(rejected.FindAll(d => ports.Contains(d.ComPortName) && d.RealInstance == null));

                var askers = toAsk.Select(d => new Thread(() => Identify(d)) { IsBackground = true }).ToList();
                foreach (var asker in askers)
                    asker.Start();
                foreach (var asker in askers)
                    asker.Join();

                bool found;
                lock (sync)
                    found = ReadyDevices.Count > 0;
                if (!KeepWatching && found)
                    break;
                if (!stopRequest)
                    Thread.Sleep(1000);
            }
            while (!stopRequest);
        }

        /// <summary>
        /// Asks the instrument on the device's port for its name and reports the device ready when
        /// it is the one looked for, rejected otherwise.
        /// </summary>
        internal bool Identify(SerialDevice device)
        {
            string name = AskInstrumentName(device);
            device.InstrumentName = name ?? "";

            lock (sync)
            {
                ReadyDevices.Remove(device);
                RejectedDevices.Remove(device);
            }
            if (name == InstrumentName)
            {
                Raise(() => onOptionReady, ReadyDevices, device);
                return true;
            }
            Raise(() => onOptionRejected, RejectedDevices, device);
            return false;
        }

        /// <summary>
        /// Returns the name the instrument answered with, or null when it gave no valid answer
        /// within the timeout (or the port could not be opened).
        /// </summary>
        private string AskInstrumentName(SerialDevice device)
        {
            var port = device.SerialPort;
            try
            {
                if (!port.IsOpen)
                    port.Open();

                // Whatever was waiting on the port is not the answer.
                while (port.BytesToRead > 0)
                    port.ReadExisting();

                byte token = (byte)new Random().Next(1, 255);
                var command = new MultiSerialCommand(0, 0, (byte)LoggerCommands.getHardwareType, token);
                command.Send(port);

                DateTime start = DateTime.Now;
                while (true)
                {
                    int left = Timeout - (int)(DateTime.Now - start).TotalMilliseconds;
                    if (left <= 0)
                        return null;

                    // A reply starts with 0xAA; any other byte (e.g. streamed packets) is skipped.
                    var first = new MultiSerialResponse();
                    int b = first.StreamRead(port, ref left);
                    if (b < 0)
                        return null;
                    if (b != 0xAA)
                        continue;

                    var response = new MultiSerialResponse();
                    left = Timeout - (int)(DateTime.Now - start).TotalMilliseconds;
                    if (left <= 0)
                        return null;
                    if (response.Parse(port, left) != 1)
                        continue;
                    if (response.SequenceToken != token || response.CommandID != LoggerCommands.getHardwareType)
                        continue;

                    return response.MakeString(0, response.DataLength).Trim('\0', ' ', '\r', '\n');
                }
            }
            catch
            {
                return null;
            }
            finally
            {
                if (!KeepPortsOpen)
                    device.ResetSerialPort();
            }
        }
    }
}
