/*
 * Implements the stream over an in-process bridge. Bytes that the ArduinoHardwareSerial end writes
 * arrive through its OnWriteAByte event in a blocking queue, reads take from that queue, and
 * writes are fed straight into the bridge end. A reset event wakes a waiting reader when a byte
 * arrives.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

namespace JalnoNor.Hardware
{
    public class ListenerStream : ArduinoStream
    {
        ArduinoHardwareSerial BridgeEnd;
        BlockingCollection<byte> InBuffer = new BlockingCollection<byte>();
        ManualResetEvent InMRE = new ManualResetEvent(false);
        public ListenerStream(ArduinoHardwareSerial endToTunnelTo)
        {
            this.BridgeEnd = endToTunnelTo;
            endToTunnelTo.OnWriteAByte += EndToTunnelTo_OnWriteAByte;
        }

        private void EndToTunnelTo_OnWriteAByte(byte b)
        {
            InBuffer.Add(b);
            InMRE.Set();
        }
        public override int available()
        {
            return InBuffer.Count();
        }
        /// <summary>
        /// Returns the next byte or -1. With an empty queue it waits on the event first. If that
        /// wait ends in under 1800 ms and nothing is queued, it polls 66 more times at 30 ms (about
        /// 2 s) before giving up, so a call can outlast timeout.
        /// </summary>
        public override int read(int timeout)
        {
            if (available() == 0)
            {
                DateTime D = DateTime.Now;
                InMRE.WaitOne(timeout);

                //if li me joubi lel windows scheduler w o 1ersa
                if ((DateTime.Now - D).TotalMilliseconds < 1800 && available() == 0)
                {
                    int f;
                    for (f = 0; f < 66; f++)
                    {
                        if (this.available() > 0)
                        {
                            break;
                        }
                        System.Threading.Thread.Sleep(30);
                    }
                }

                if (available() == 0)
                    return -1;
            }

            int ret = readAByteRaw();
            
            return ret;
        }

        public override int readAByteRaw()
        {
            if (InBuffer.Count() == 0)
                return -1;
            // The event is reset when the last queued byte is taken, so the next read waits again.
            if (InBuffer.Count() == 1)
                InMRE.Reset();

            byte fromBuffer = InBuffer.Take();
            return fromBuffer;            
        }

        public override void write(byte b)
        {
            this.BridgeEnd.FeedInByte(b);
        }
    }
}
