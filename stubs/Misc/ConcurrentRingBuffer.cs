// Stand-in for RingByteBuffer.ConcurrentRingBuffer (not served here): a thread-safe byte ring
// buffer of fixed capacity. Put blocks while the buffer is full, Take blocks while it is empty.
using System.Threading;

namespace RingByteBuffer
{
    public class ConcurrentRingBuffer
    {
        readonly byte[] data;
        int head, length;
        readonly object sync = new object();

        public ConcurrentRingBuffer(int capacity)
        {
            data = new byte[capacity];
        }

        public int CurrentLength { get { lock (sync) return length; } }

        public void Put(byte b)
        {
            lock (sync)
            {
                while (length == data.Length) Monitor.Wait(sync);
                data[(head + length) % data.Length] = b;
                length++;
                Monitor.PulseAll(sync);
            }
        }

        public byte Take()
        {
            lock (sync)
            {
                while (length == 0) Monitor.Wait(sync);
                byte b = data[head];
                head = (head + 1) % data.Length;
                length--;
                Monitor.PulseAll(sync);
                return b;
            }
        }
    }
}
