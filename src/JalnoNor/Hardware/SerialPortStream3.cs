using System;
using System.IO.Ports;
using System.Threading;

namespace JalnoNor.Hardware
{
    /// <summary>
    /// Stream that reads the serial port continuously in the background into a ring buffer; reads
    /// are served from that buffer.
    /// </summary>
    public class SerialPortStream3 : ArduinoStream
    {

        SerialPortW? sp = null;
        public SerialPortW? SerialPort
        {
            get => sp;
            set
            {
                // Clearing sp and kickoffRead makes the running read loop stop on its next callback
                // without adding what it read to the buffer.
                sp = null;

                // The old loop no longer owns kickoffRead, so two loops never fill the buffer at once.
                kickoffRead = null;

                sp = value;

                ContinuousRead();

            }
        }
        void ContinuousRead()
        { //Read without asks.
            // The same receive array is reused for every read; it is safe only because a new read
            // starts after the previous bytes have been copied out.
            byte[] incomingBuffer = new byte[200000];
            SerialPortW? port = sp;
            Action? loop = null;
            loop = kickoffRead = delegate
            {
                if (kickoffRead != loop || port == null || sp != port) { if (kickoffRead == loop) kickoffRead = null; return; }
                if (!port.IsOpen) { if (kickoffRead == loop) kickoffRead = null; return; }
                port.BaseStream.BeginRead(incomingBuffer, 0, incomingBuffer.Length, delegate (IAsyncResult ar)
                { //Runs async in the core and will not stop
                    try
                    {
                        if (sp == null || sp != port || kickoffRead != loop)
                        { //It's been aborted maybe from an async. Then, no kickoff so abort loop
                            if (kickoffRead == loop) kickoffRead = null;
                            return;
                        }
                        int Read = port.BaseStream.EndRead(ar);
                        for (int i = 0; i < Read; i++)
                            Buffer.Put(incomingBuffer[i]);
                    }
                    catch(Exception)
                    {
                        if (kickoffRead == loop) kickoffRead = null; //Device was disconnected?
                        return; //end loop
                    }
                    // Starts the next read only after this one has completed, so at most one
                    // BeginRead per loop is in flight.
                    loop!(); //go next read.
                }, null);
            };

            kickoffRead();
        }

        /// <summary>
        /// Holds up to 10,000,000 bytes received and not yet taken by read.
        /// </summary>
        public RingByteBuffer.ConcurrentRingBuffer Buffer { get; private set; } = new(10_000_000);

        Action? kickoffRead = null;

        bool inRead = false; //always confirm that there is no other read on progress beofe a continous read

        public long TotalWritten { get; private set; } = 0;
        public long TotalRead { get; private set; } = 0;
        SerialPortStream3(SerialPortW sp)
        {
            this.sp = sp;
            ContinuousRead();
        }
        /// <summary>
        /// Create a Stream from the serial port
        /// </summary>
        /// <param name="sp">Serial Port</param>
        /// <returns></returns>
        /// <remarks></remarks>
        public static SerialPortStream3 FromSerialPort(SerialPortW sp)
        {
            if (!sp.IsOpen)
            {
                // The buffer size and threshold apply only to a port that this method opens
                // itself.
                sp.ReadBufferSize = 250_000;
                //Rely on readbufferSize
                //Causes issues with the nRF and timing, With low_latency kernel
                //https://support.hologram.io/hc/en-us/articles/360022881953-Notes-on-USB-serial-communication-to-Nova-and-Nova-U201-
                sp.ReceivedBytesThreshold = 1;
                sp.Open();
            }
            SerialPortStream3 apc = new(sp);
            sp.ReadTimeout = 2000;
            return apc;
        }
        /// <summary>
        /// Create a Stream from the serial port
        /// </summary>
        /// <param name="comPort">COM port</param>
        /// <returns></returns>
        /// <remarks></remarks>
        public static SerialPortStream3 FromSerialPort(string comPort)
        {
            // Opens the named port at 2,000,000 baud.
            return FromSerialPort(new SerialPortW(comPort, 2000000));
        }
        /// <summary>
        /// Get Bytes Available on Serial Port (Overriden)
        /// </summary>
        /// <returns>The Bytes currently available on Serial Buffer</returns>
        /// <remarks></remarks>
        [System.Diagnostics.DebuggerStepThrough]
        public override int available()
        {
            return Buffer.CurrentLength;
        }
        /// <summary>
        /// Read X bytes from stream (blocking) (Overriden)
        /// </summary>
        /// <param name="buffer">Destination</param>
        /// <param name="count">bytes</param>
        /// <returns>Number of bytes read.</returns>
        /// <remarks></remarks>
        public override int readBytes(byte[] buffer, int count, int timeout = 1000)
        {
            DateTime init = DateTime.Now;
            int totalTimeout = timeout;
            for (int i = 0; i < count; i++)
            {
                int b = read(timeout);
                if (b == -1)  //Serial Port dying
                    return i;
                buffer[i] = (byte)b;
                // The timeout is shared across all bytes; for example with 1000 ms and 400 ms
                // already spent, the next byte may wait only 600 ms.
                timeout = totalTimeout - (int)(DateTime.Now - init).TotalMilliseconds;
            }
            return count;
        }
        /// <summary>
        /// Read a byte (blocking) (Overriden)
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns>One byte-long positive integer (0-255) , If there is a Timeout or Serial Port dies, -1</returns>
        /// <remarks></remarks>
        public override int read(int timeout)
        {
            // The flag is checked and then set without a lock; the buffer is polled every 30 ms.
            while (inRead) //Don't allow multireads. Block this call
                Thread.Sleep(30);
            inRead = true;
            DateTime init = DateTime.Now;
            while (available() <= 0 && (DateTime.Now - init).TotalMilliseconds < timeout)
                Thread.Sleep(30);
            if (available() <= 0)
            {
                inRead = false;
                return -1; //No local byte and no remote byte
            }

            // The byte is taken after the flag is cleared.
            inRead = false;
            byte fByte = Buffer.Take();
            return fByte;
        }
        public override int readAByteRaw()
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Write X bytes from stream (Overriden)
        /// </summary>
        /// <param name="buffer">Source</param>
        /// <param name="count">bytes</param>
        /// <remarks></remarks>
        public override void write(byte[] buffer, int count)
        {
            // The count grows even when the port is closed and nothing is sent.
            TotalWritten += count;
            if (sp.IsOpen)
                sp.BaseStream.Write(buffer, 0, count);

        }
        /// <summary>
        /// Write a byte into stream (Overriden)
        /// </summary>
        /// <param name="b">Byte to write</param>
        /// <remarks></remarks>
        public override void write(byte b)
        {
            write([b], 1);
        }

        public override void Close()
        {
            try
            {
                sp?.Close();
            }
            catch
            { }
        }
    }
}
