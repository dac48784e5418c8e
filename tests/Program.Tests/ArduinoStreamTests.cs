/*
 * Checks ArduinoStream's string and block reads against a subclass fed from an in-memory queue of
 * UTF-8 bytes. Its read ignores the timeout and returns -1 at once when the queue is empty.
 */
using System.Collections.Generic;
using JalnoNor.Hardware;
using Xunit;

namespace Program.Tests
{
    public class ArduinoStreamTests
    {
        /// <summary>Feeds the given bytes; read answers -1 once they run out, as a timed-out port does.</summary>
        class BytesStream : ArduinoStream
        {
            readonly Queue<byte> bytes;
            public BytesStream(string text) { bytes = new Queue<byte>(System.Text.Encoding.UTF8.GetBytes(text)); }
            public override int available() => bytes.Count;
            public override int readAByteRaw() => bytes.Count > 0 ? bytes.Dequeue() : -1;
            public override int read(int timeOut = 1000) => readAByteRaw();
            public override void write(byte b) { }
        }

        [Fact]
        public void ReadStringUntilConsumesTheDelimiterWithoutKeepingIt()
        {
            var s = new BytesStream("type=0\nnext");
            Assert.Equal("type=0", s.readStringUntil('\n'));
            Assert.Equal("next", s.readStringUntil('\n'));
        }

        [Fact]
        public void ReadBytesReturnsTheShortCountWhenAByteTimesOut()
        {
            var s = new BytesStream("ab");
            var buffer = new byte[4];
            // The reads give a and b, and the third gives -1, so readBytes stops early and reports
            // 2 of the 4 bytes asked for.
            Assert.Equal(2, s.readBytes(buffer, 4));
        }
    }
}
