/*
 * Serial port stream whose BaseStream returns the object itself, so port.BaseStream reads and
 * writes the same port.
 */
using RJCP.IO.Ports;

namespace System.IO.Ports
{
    public class SerialPortW : SerialPortStream
    {
        public SerialPortW(string comPort, int baudrate): base (comPort, baudrate)
        {
        }
       public SerialPortW BaseStream { get { return this; } }
    }
}
