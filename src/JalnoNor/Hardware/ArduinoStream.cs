/*
 * Wraps a byte-level serial link in an abstract base class. Subclasses supply single-byte read,
 * write and a count of available bytes, and the base builds bulk reads, delimiter-terminated
 * reads, UTF-8 string reads and Arduino-style print helpers from those. Unless overridden, the
 * connection-state methods report an open, live link and a successful reconnect.
 */
using System;
using System.Text;

namespace JalnoNor.Hardware
{
    public abstract class ArduinoStream
    {
        /// <summary>
        /// Stops at the first byte for which read returns a negative value and returns how many
        /// bytes were stored. The timeout applies to each byte, so the whole call can take up to
        /// count times timeout.
        /// </summary>
        public virtual int readBytes(byte[] buffer, int count, int timeout = 1000)
        {
            for (int i = 0; i < count; i++)
            {
                int aByte = this.read(timeout);
                if (aByte >= 0)
                    buffer[i] = (byte)aByte;
                else
                    return i;
            }
            return count;
        }
        public virtual void write(byte[] buffer, int count)
        {
            for (int i = 0; i < count; i++)
            {
                this.write(buffer[i]);
                // Sleeps 1 ms after writing index 16, 32 and so on, so a 40-byte write pauses
                // twice.
                if (i > 0 && i % 16 == 0)
                    System.Threading.Thread.Sleep(1);
            }
        }
        public String readString(byte[] buffer, int length)
        {
            int read = readBytes(buffer, length);
            return new System.Text.UTF8Encoding().GetString(buffer, 0, read);
        }

        public string readStringUntil(char c, int length = 256)
        {
            byte[] buffer = new byte[length];
            int read = readBytesUntil(c, buffer, length);
            return new System.Text.UTF8Encoding().GetString(buffer, 0, read);
        }

        /// <summary>
        /// The delimiter is compared by its low byte and is consumed but never stored. The result
        /// is the number of bytes before it, or fewer if length is reached or a read returns -1.
        /// </summary>
        public int readBytesUntil(char c, byte[] buffer, int length = 256, int timeout = 1000)
        {
            int i = 0;
            while (true)
            {
                if (i >= length)
                    return i;
                int aByte = this.read(timeout);
                if (aByte == -1)
                    return i;
                if (aByte == (byte)c)
                    return i;
                buffer[i] = (byte)aByte;
                i++;
            }
        }

        public void print(string str)
        {
            if (str.Length == 0)
                return;
            byte[] bytes = new System.Text.UTF8Encoding().GetBytes(str);
            this.write(bytes, bytes.Length);
        }

        public void println(string str = "")
        {
            this.print((str + "\n"));
        }
        public void println(int num)
        {
            this.print((num.ToString() + "\n"));
        }

        public abstract int available();
        public abstract int readAByteRaw();
        public abstract int read(int timeOut = 1000);
        public abstract void write(byte b);

        public virtual void Close() { }

        public virtual bool IsAlive()
        {
            return true;
        }

        public virtual bool IsOpen()
        {
            return true;
        }

        public virtual bool RetryConnection()
        {
            return true;
        }
    }
}
