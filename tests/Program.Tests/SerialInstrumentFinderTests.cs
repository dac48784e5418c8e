/*
 * Runs SerialInstrumentFinder against pseudo-terminal pairs joined by socat. On two of the pairs a
 * thread answers the name request as the logger's firmware does; a third pair never answers, and a
 * fourth port does not exist. The finder's events fill blocking collections that the test waits
 * on. Only the port that answers PhysLogger should become ready, the other three should be
 * rejected, and a handler added later should still learn of the find.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using JalnoNor;
using Xunit;

namespace Program.Tests
{
    public class SerialInstrumentFinderTests
    {
        /// <summary>Two joined pseudo-terminals made by socat (Debian package socat).</summary>
        sealed class PtyPair : IDisposable
        {
            readonly Process socat;
            public string Port { get; }
            public string Instrument { get; }

            public PtyPair()
            {
                socat = Process.Start(new ProcessStartInfo("socat", "-d -d pty,raw,echo=0 pty,raw,echo=0")
                {
                    RedirectStandardError = true,
                    UseShellExecute = false,
                });
                // With -d -d, socat writes each pseudo-terminal it makes to stderr in a line
                // holding "PTY is " and the path. at + 7 skips those seven characters, and reading
                // stops once both paths are known.
                var names = new List<string>();
                while (names.Count < 2)
                {
                    string line = socat.StandardError.ReadLine() ?? throw new Exception("socat made no pseudo-terminals");
                    int at = line.IndexOf("PTY is ");
                    if (at >= 0) names.Add(line.Substring(at + 7).Trim());
                }
                Port = names[0];
                Instrument = names[1];
            }

            public void Dispose()
            {
                // Kill throws InvalidOperationException if socat has already exited, and the
                // process is disposed either way.
                try { socat.Kill(); socat.WaitForExit(); } catch (InvalidOperationException) { }
                socat.Dispose();
            }
        }

        /// <summary>
        /// On the instrument's end: answers the name request (0xAA, address, signature, command 25,
        /// token, length, payload, XOR of all) with 0xAA, token, command, length, name, XOR of the
        /// four fields after 0xAA, after some unrelated bytes, as the logger's firmware does.
        /// </summary>
        static void AnswerName(string pty, string name)
        {
            new Thread(() =>
            {
                try
                {
                    using var s = new FileStream(pty, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
                    while (true)
                    {
                        int b;
                        // Skips bytes up to the 0xAA start byte; the thread ends when the stream
                        // ends.
                        while ((b = s.ReadByte()) != 0xAA)
                            if (b < 0) return;
                        // The five bytes after 0xAA are address, signature, command, token and
                        // payload length.
                        var f = new byte[5];
                        s.ReadExactly(f);
                        var payload = new byte[f[4]];
                        s.ReadExactly(payload);
                        int check = s.ReadByte();
                        // The checksum is the XOR of 0xAA, those five bytes and the payload. A
                        // frame for another command or with a wrong checksum is skipped.
                        if (f[2] != 25 || check != payload.Aggregate(0xAA ^ f[0] ^ f[1] ^ f[2] ^ f[3] ^ f[4], (x, y) => x ^ y))
                            continue;
                        byte token = f[3];
                        var text = Encoding.ASCII.GetBytes(name);
                        // 0x55 and 0x01 are the unrelated bytes in front of the frame, and the
                        // finder has to skip past them to reach 0xAA.
                        var reply = new List<byte> { 0x55, 0x01, 0xAA, token, 25, (byte)text.Length };
                        reply.AddRange(text);
                        // For PhysLogger, which is 10 bytes long, the checksum is token ^ 25 ^ 10,
                        // XORed with each ASCII byte of the name.
                        reply.Add((byte)text.Aggregate(token ^ 25 ^ text.Length, (x, y) => x ^ y));
                        s.Write(reply.ToArray());
                        s.Flush();
                    }
                }
                catch (IOException) { } // socat ended, or closed the other side
            }) { IsBackground = true }.Start();
        }

        [Fact]
        public void OnlyThePortWhoseInstrumentAnswersTheNameLookedForIsReady()
        {
            using var logger = new PtyPair();
            using var other = new PtyPair();
            using var silent = new PtyPair();
            // A device path that cannot exist, made unique by the process id, so opening it fails.
            string missing = "/dev/ttyNoSuchPort" + Environment.ProcessId;
            AnswerName(logger.Instrument, "PhysLogger");
            AnswerName(other.Instrument, "virtual");

            var added = new ConcurrentBag<string>();
            var ready = new BlockingCollection<SerialInstrumentFinder.SerialDevice>();
            var rejected = new BlockingCollection<SerialInstrumentFinder.SerialDevice>();
            // The baud rate and name the program looks for the logger with (MainForm.Startup.cs).
            var finder = SerialInstrumentFinder.BeginGet("PhysLogger", 2000000, false, 1000,
                portNames: new[] { logger.Port, other.Port, silent.Port, missing });
            try
            {
                // These handlers are added after BeginGet has started. The counts below therefore
                // expect events raised before subscription to reach them too, which the late
                // subscription at the end checks for OnOptionReady.
                finder.OnOptionAdded += (s, d) => added.Add(d.ComPortName);
                finder.OnOptionReady += (s, d) => ready.Add(d);
                finder.OnOptionRejected += (s, d) => rejected.Add(d);

                Assert.True(ready.TryTake(out var found, 10000), "the logger was not found");
                var turnedDown = new List<SerialInstrumentFinder.SerialDevice>();
                // The three rejected ports: other gives the wrong name, silent never answers, and
                // missing cannot be opened.
                for (int i = 0; i < 3; i++)
                {
                    Assert.True(rejected.TryTake(out var d, 10000), "a port was neither found nor rejected");
                    turnedDown.Add(d);
                }

                Assert.Equal(logger.Port, found.ComPortName);
                Assert.Equal("PhysLogger", found.CurrentName);
                // The finder leaves the port it found closed after probing it.
                Assert.False(found.SerialPort.IsOpen);
                Assert.Equal(new[] { missing, other.Port, silent.Port }.OrderBy(p => p), turnedDown.Select(d => d.ComPortName).OrderBy(p => p));
                Assert.Equal("virtual", turnedDown.Single(d => d.ComPortName == other.Port).CurrentName);
                // When nothing answers, a device's CurrentName is its port name.
                Assert.Equal(silent.Port, turnedDown.Single(d => d.ComPortName == silent.Port).CurrentName);
                Assert.Equal(4, added.Count);

                // A handler subscribed after the search is told of the device already found.
                var late = new BlockingCollection<SerialInstrumentFinder.SerialDevice>();
                finder.OnOptionReady += (s, d) => late.Add(d);
                Assert.True(late.TryTake(out var told, 5000));
                Assert.Same(found, told);
            }
            finally
            {
                // Stop runs in finally, so the search ends even when an assertion fails.
                finder.Stop();
            }
        }
    }
}
