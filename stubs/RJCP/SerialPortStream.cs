// Stand-in for RJCP.IO.Ports.SerialPortStream (the RJCP serial library, not served here):
// a Stream that hands on to System.IO.Ports.SerialPort. Only the members the program calls.
using System;
using System.IO;

namespace RJCP.IO.Ports
{
    /// <summary>
    /// In this stub the arguments carry nothing, whereas RJCP's SerialDataReceivedEventArgs also
    /// gives the EventType of the data received.
    /// </summary>
    public class SerialDataReceivedEventArgs : EventArgs
    {
    }

    public class SerialPortStream : Stream
    {
        readonly System.IO.Ports.SerialPort port;

        public SerialPortStream(string port, int baud)
        {
            this.port = new System.IO.Ports.SerialPort(port, baud);
            this.port.DataReceived += (s, e) => DataReceived?.Invoke(this, new SerialDataReceivedEventArgs());
        }

        public event EventHandler<SerialDataReceivedEventArgs> DataReceived;

        public string PortName => port.PortName;
        public int BaudRate => port.BaudRate;
        public bool IsOpen => port.IsOpen;
        public int BytesToRead => port.BytesToRead;
        public int ReadBufferSize { get => port.ReadBufferSize; set => port.ReadBufferSize = value; }
        public override int ReadTimeout { get => port.ReadTimeout; set => port.ReadTimeout = value; }
        public int ReceivedBytesThreshold { get => port.ReceivedBytesThreshold; set => port.ReceivedBytesThreshold = value; }

        public void Open() => port.Open();
        public override void Close() { port.Close(); base.Close(); }
        public string ReadExisting() => port.ReadExisting();

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override bool CanTimeout => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() => port.BaseStream.Flush();
        public override int Read(byte[] buffer, int offset, int count) => port.Read(buffer, offset, count);
        public override void Write(byte[] buffer, int offset, int count) => port.Write(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing) port.Dispose();
            base.Dispose(disposing);
        }
    }
}
