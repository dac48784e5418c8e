/*
 * Wraps a serial port as an ArduinoStream whose reads come from an in-memory ring buffer that the
 * port's DataReceived handler fills. FromSerialPort builds the stream and runs SetupSerialPort,
 * which opens the port with fixed timeout and buffer settings and attaches that handler. Callers
 * then use available, read or readBytes, which poll the buffer in 30 ms steps, while write sends
 * bytes straight to the port. RetryConnection rebuilds the port with the same name and baud rate
 * and runs the same setup again.
 */
using System;
using System.IO.Ports;
using System.Threading;
using RJCP.IO.Ports;

namespace JalnoNor.Hardware;
public class SerialPortStream2 : ArduinoStream
{
    private SerialPortW sp;
    public SerialPortW SerialPort => sp;


    /// <summary>
    /// Hands bytes from the DataReceived handler to the read methods and holds up to 10,000,000 of
    /// them.
    /// </summary>
    public RingByteBuffer.ConcurrentRingBuffer Buffer { get; private set; } = new(10000000);

    private readonly object receiveLock = new();


    private SerialPortStream2(SerialPortW sp)
    {
        this.sp = sp;
    }

    /// <summary>
    /// Work happens only when the port is not yet open; an already open port comes back without a
    /// handler and without setting streamIsOpen.
    /// </summary>
    private static SerialPortStream2 SetupSerialPort(SerialPortStream2 stream)
    {
        if (stream.sp == null) throw new Exception("You must provide an SP to stream before setting it up.");

        var sp = stream.sp;
        if (!sp.IsOpen)
        {

            sp.ReadTimeout = 2000;
            sp.ReadBufferSize = 250000;
            sp.ReceivedBytesThreshold = 1;
            sp.Open();
            stream.streamIsOpen = true;

            // Each DataReceived event does one read of up to ReadBufferSize bytes, one event at a
            // time, and copies what arrives into Buffer. Read failures are dropped silently.
            sp.DataReceived += (s, e) =>
            {
                var buffer = new byte[sp.ReadBufferSize];
                lock (stream.receiveLock)
                {

                    try
                    {
                        if (sp == null) return;
                        int actualLength = sp.BaseStream.Read(buffer, 0, buffer.Length);

                        for (int i = 0; i < actualLength; i++)
                            stream.Buffer.Put(buffer[i]);

                    }
                    catch (Exception)
                    {

                    }
                }
            };
        }

        return stream;
    }

    public static SerialPortStream2 FromSerialPort(SerialPortW sp)
    {
        return SetupSerialPort(new(sp));
    }

    /// <summary>
    /// Defaults to 2,000,000 baud.
    /// </summary>
    public static SerialPortStream2 FromSerialPort(string comPort) => FromSerialPort(new SerialPortW(comPort, 2000000));

    [System.Diagnostics.DebuggerStepThrough]
    public override int available() => Buffer.CurrentLength;



    public long TotalWritten { get; private set; } = 0;

    public long TotalRead { get; private set; } = 0;

    public override bool IsAlive()
    {
        try
        {
            return sp.IsOpen;
        }
        catch
        {
            return false;
        }
    }

    public override bool RetryConnection()
    {
        if (IsAlive()) return true;

        // Name and baud rate are read before Close so the new port can be built from them.
        var oldPort = sp.PortName;
        var oldBaud = sp.BaudRate;
        Close();

        sp = new SerialPortW(oldPort, oldBaud);

        try
        {
            // Setup errors are ignored; the result comes from IsAlive.
            SetupSerialPort(this);
        }
        catch { }

        return IsAlive();
    }

    /// <summary>
    /// The timeout is a budget for the whole call, not for each byte. With timeout 1000 and a first
    /// byte after 300 ms, the next read waits about 700 ms. Returns the number of bytes stored,
    /// which is fewer than count on timeout.
    /// </summary>
    public override int readBytes(byte[] buffer, int count, int timeout = 1000)
    {
        var start = DateTime.Now;
        var remaining = timeout;

        for (int i = 0; i < count; i++)
        {
            var b = read(remaining);
            if (b == -1) return i;
            buffer[i] = (byte)b;
            remaining = timeout - (int)(DateTime.Now - start).TotalMilliseconds;
        }
        return count;
    }

    private bool inRead = false;

    private System.Action kickoffRead = null;

    /// <summary>
    /// Waits until no other read is running, then polls every 30 ms until a byte is buffered or
    /// timeout ms pass. Returns -1 if no byte arrives.
    /// </summary>
    public override int read(int timeout)
    {
        while (inRead) Thread.Sleep(30);
        inRead = true;
        var start = DateTime.Now;
        while (available() <= 0 && (DateTime.Now - start).TotalMilliseconds < timeout)
            Thread.Sleep(30);

        if (available() <= 0)
        {
            inRead = false;
            return -1;
        }

        inRead = false;

        var b = Buffer.Take();
        return b;
    }

    /// <summary>
    /// Takes the next buffered byte without waiting; -1 when none is buffered.
    /// </summary>
    public override int readAByteRaw()
    {
        if (available() <= 0) return -1;
        return Buffer.Take();
    }

    public override void write(byte[] buffer, int count)
    {
        // Counted even when the port is closed and nothing is sent.
        TotalWritten += count;
        if (sp.IsOpen) sp.Write(buffer, 0, count);
    }

    public override void write(byte b)
    {
        write(new byte[] { b }, 1);
    }

    private bool streamIsOpen = false;
    public override bool IsOpen()
    {
        return streamIsOpen;
    }

    public override void Close()
    {
        try
        {
            sp.Close();
        }
        catch { }
        // Set after the try so a failing close still marks the stream closed.
        streamIsOpen = false;
    }
}


#pragma warning restore CA1416 // Validate platform compatibility
