/*
 * Runs a logger connection on a background polling thread. The thread reads framed data from the
 * stream, queues command responses in responseBuffer and queues notifications for a short-lived
 * drain thread. Quantity samples are checksum-checked, converted to floats and raised through
 * onQuantityDataReceived. getCommResponse sends a command with an incrementing sequence token and
 * waits on responseBuffer for the matching reply. The constructor starts polling, and StartTick
 * always stops the previous thread first because the thread field is static.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace JalnoNor.Hardware
{
    public class CommModule
    {       
        public delegate void QuantityDataReceivedHandler(float[] quantities);
        public delegate void NotificationHandler(string notification);

        public PhysLoggerHW HW { get; set; }
        public event QuantityDataReceivedHandler onQuantityDataReceived;
        public event NotificationHandler OnNotificationReceived;


        public ArduinoStream Stream { get; private set; }
        public int quantitiesToReceive { get; set; } = 0;
        public bool CanReceiveQuantities = false;

        /// <summary>
        /// Static, so starting a tick from any instance replaces the polling thread of every other
        /// instance.
        /// </summary>
        private static Thread IOTickThread;
        private Thread NotificationThread;

        /// <summary>
        /// Count quantity frames accepted and frames rejected by checksum.
        /// </summary>
        private int correct = 0, wrong = 0;
        /// <summary>
        /// Together with timeCycles, tracks the device's 32-bit tick counter so that wraparounds
        /// can be added back in IOTick.
        /// </summary>
        private uint lastTickTime = 0;
        private long lastDiff = 0;

        private static bool inIOTick;
        private double timeCycles = 0;
        private StringBuilder junkData = new StringBuilder();

        /// <summary>
        /// Each entry is keyed by responseToken as it stands when IOTick parses the response.
        /// _getCommResponse matches on the response's own SequenceToken instead.
        /// </summary>
        public BlockingCollection<KeyValuePair<int, MultiSerialResponse>> responseBuffer = new BlockingCollection<KeyValuePair<int, MultiSerialResponse>>();
        public BlockingCollection<string> notifications = new BlockingCollection<string>();
        /// <summary>
        /// Set whenever IOTick queues a response, so a waiting _getCommResponse wakes before its
        /// timeout.
        /// </summary>
        private ManualResetEvent responseAddedMRE = new ManualResetEvent(false);
        public List<Dictionary<string, int>> Stats = new List<Dictionary<string, int>>();


        public int getPropsCount = 0, setPropsCount = 0, comCount = 0,respCount = 0;

        private List<string> getResponseHistory = new List<string>();
        /// <summary>
        /// Serializes whole retry loops in getCommResponse. inGetResponse serializes single
        /// send-and-wait attempts. Both are plain flags that callers poll every 30 ms.
        /// </summary>
        private bool gettingResponse = false;

        /// <summary>
        /// Byte counter that advances once per sent command and wraps from 255 to 0.
        /// </summary>
        private byte responseToken = 1;
        private bool inGetResponse = false;


        public CommModule(ArduinoStream stream, PhysLoggerHW HW)
        {
            this.HW = HW;
            this.Stream = stream;
            this.StartTick();
        }

        internal void ResetTime()
        {
            lastTickTime = 0;
            timeCycles = 0;
        }

        /// <summary>
        /// Reconnects the stream, restarts polling and requests session info with a 4 s timeout. A
        /// non-fresh session resumes only if the device reports the same id: firing quantities are
        /// re-activated, time resumes and firing restarts. A fresh session succeeds only when the
        /// device reports id 0. Throws if the stream cannot reconnect or no session info arrives.
        /// </summary>
        public bool RetryConnection()
        {
            if (Stream.RetryConnection())
            {
                this.StartTick();

                string ret = this.getStringResponse(LoggerCommands.GetSessionInfo, null, 4000);
                if (ret == null)
                    throw new Exception("Logger didn't send a session type");
                // If the reply lacks a "type" or "id" pair, GetArg returns "" and Parse throws
                // FormatException.
                byte type = byte.Parse(GetArg(ret, "type"));
                uint sessid = uint.Parse(GetArg(ret, "id"));
                if (!HW.GetSession().IsFresh)
                {
                    if (sessid != HW.SessionID)
                        return false;
                    // The indices are copied before the list is cleared, so the loop does not
                    // iterate the collection it just emptied.
                    var FiringQIndices = HW.quantities.FiringQIndices.ToList();
                    HW.quantities.FiringQIndices.Clear();
                    foreach (var i in FiringQIndices)
                    {
                        HW.ActivateQuantityFire(HW.quantities.Qs[i]);
                    }
                    HW.ResumeTimeAfterDisconnection();

                    HW.beginFire();

                    return true;
                }
                return sessid == 0;
            }
            else
                throw new Exception();
        }


        /// <summary>
        /// Returns false to end the polling loop in two cases: the stream is no longer alive (after
        /// raising the disconnection alert), or StopTick interrupted the thread, typically during a
        /// sleep. Any other exception is swallowed after a 30 ms pause, and polling continues while
        /// the stream lives.
        /// </summary>
        private bool IOTick_Safe()
        {
            try
            {
                if(!Stream.IsAlive())
                {
                    alertOnDisconnection();
                    return false;
                }
                IOTick();
            }
            catch (ThreadInterruptedException tie)
            {
                inIOTick = false;
                Thread.Sleep(30);
                return false;
            }
            catch (Exception e)
            {
                inIOTick = false;
                if(!Stream.IsAlive())
                {
                    alertOnDisconnection();
                    Thread.Sleep(30);
                    return false;
                }
                Thread.Sleep(30);
            }
            return true;
        }

        /// <summary>
        /// Handles bytes until none are available, then sleeps 30 ms so the polling loop does not
        /// spin.
        /// </summary>
        public void IOTick()
        {
            inIOTick = true;

            while (Stream.available() >= 1)
            {
                DateTime ts = DateTime.Now;
                int data = Stream.read(30);

                // Every frame starts with a marker whose top seven bits are 1010101, which means
                // 0xAA or 0xAB. Any other byte is kept in junkData and skipped.
                if (data >> 1 != 0b01010101)
                {
                    junkData.Append(((char)data).ToString());               
                    continue;
                }
                

                // An even marker (0xAA) introduces a response frame, and an odd marker (0xAB)
                // introduces a quantity frame.
                if (data % 2 == 0)
                {
                    MultiSerialResponse resp = new MultiSerialResponse();

                    // Parse returns 1 on success, 0 or -1 on a short read and -2 on a checksum
                    // mismatch. Any result other than 1 drops the frame.
                    int charsRead = resp.Parse(Stream, 300);


                    if (charsRead != 1)
                        continue;

                    respCount++;
                    if(resp.CommandID == LoggerCommands.Notification)
                    {
                        // Notifications are decoded as UTF-8 text and queued here instead of going
                        // to responseBuffer.
                        notifications.Add(resp.MakeString(0,resp.DataLength));
                    }
                    else
                    {
                        responseBuffer.Add(new KeyValuePair<int, MultiSerialResponse>(responseToken, resp));
                        responseAddedMRE.Set();
                    }
                }
                else
                {
                    // A quantity frame is a count byte y, then y four-byte values, then one XOR
                    // checksum byte. The first value is the device tick as a uint, and the rest
                    // are floats.
                    int y = Stream.read(30);
                    if (y < 0)
                        continue;

                    float[] quantities = new float[y];

                    // For y = 3 the buffer is 13 bytes, and the read timeout is 50 + 100*3 = 350
                    // ms. For y = 0 the 1-byte buffer passes a zero checksum, but ToUInt32 throws
                    // ArgumentException, which is caught below.
                    byte[] QBuff = new byte[(y) * sizeof(float) + 1];

                    int read = Stream.readBytes(QBuff, QBuff.Length, 50 + 100 * y);
                    // A short read ends the whole pass rather than just this frame. Leftover bytes
                    // are handled on the next tick.
                    if (read != QBuff.Length)
                        return;


                    byte checksum = 0;
                    for (int i = 0; i < QBuff.Length - 1; i++)
                        checksum ^= QBuff[i];
                    if (checksum != QBuff[QBuff.Length - 1])
                    {
                        wrong++;
                        continue;
                    }
                    try
                    {
                        uint TickTime = BitConverter.ToUInt32(QBuff, 0);

                        // A tick lower than the previous one is treated as a 32-bit wraparound and
                        // counted in timeCycles.
                        if (TickTime < lastTickTime)
                            timeCycles++;

                        lastTickTime = TickTime;


                        lastDiff = TickTime - lastTickTime;
                        // A tick of 2,000,000 gives 2.0 * 50 = 100. Each counted wraparound then
                        // adds 2^32 / 1e6, about 4294.97.
                        quantities[0] = (float)((TickTime / 1000000.0) )* 50;
                        quantities[0] += (float)(Math.Pow(2, 32) / 1e6 * timeCycles);

                        for (int i = 1; i < y; i++)
                            quantities[i] = BitConverter.ToSingle(QBuff, i * sizeof(float));
                        onQuantityDataReceived?.Invoke(quantities);
                        correct++;
                    }
                    catch (ArgumentException argex)
                    {
                        continue;
                    }
                }


                // Only one drain thread runs at a time. It clears the field once the queue
                // empties, so a later notification starts a new thread. Within one drain run,
                // duplicate texts are delivered once.
                if (notifications.Count > 0 && NotificationThread == null)
                {
                    NotificationThread = new Thread(() =>
                    {
                        var sentyet = new List<string>();
                        while (notifications.Count > 0)
                        {
                            string notification = notifications.Take();
                            if (sentyet.Contains(notification))
                                continue;
                           
                            OnNotificationReceived?.Invoke(notification);
                            sentyet.Add(notification);
                        }
                        NotificationThread = null;
                    });
                    NotificationThread.Start();
                }
            }
            Thread.Sleep(30);
            inIOTick = false;
        }
        /// <summary>
        /// Interrupts the polling thread and gives it 100 ms to exit. It then discards unread
        /// stream bytes and queued responses, so stale data cannot be matched to the next command.
        /// </summary>
        internal void StopTick()
        {
            if (IOTickThread == null)
                return;
            IOTickThread.Interrupt();
            Thread.Sleep(100);
            while (Stream.available() > 0)
                Stream.read(1000);
            while (responseBuffer.Count > 0)
                responseBuffer.Take() ;

            IOTickThread = null;
        }
        /// <summary>
        /// Calling StopTick first keeps a single polling thread across all instances.
        /// </summary>
        internal void StartTick()
        {
            StopTick();

            IOTickThread = new Thread(new ThreadStart(() =>
            {
                while (IOTick_Safe()) { }
            }));
            IOTickThread.Start();


        }


        /// <summary>
        /// Parses text shaped like "prefix:key=value,key2=value2". Everything up to the first colon
        /// is dropped, while the sequence "&lt;:&gt;" is shielded from that split and restored in
        /// the result. Returns the trimmed value of the first pair whose trimmed text starts with
        /// the key and holds exactly one '='. A null input or no match gives "". Matching is by
        /// prefix, so "ty" matches "type=2". GetArg("info:type=2, id=17", "id") returns "17".
        /// </summary>
        public static string GetArg(string completeString, string argToLookFor)
        {
            if (completeString == null)
                return "";
            completeString = completeString.Replace("<:>", "<<colon>>");
            if (completeString.Contains(":"))
                completeString = completeString.Substring(completeString.IndexOf(":") + 1);
            
            Dictionary<string, string> dict = new Dictionary<string, string>();

            string found = completeString.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList().Find((string pairStr) =>
            {
                return (pairStr.Trim().StartsWith(argToLookFor) && pairStr.Contains("=") && pairStr.IndexOf("=") == pairStr.LastIndexOf("="));
            });

            return ((found == null) ? "" : found.Split(new char[] { '=' }, 2)[1].Trim()).Replace("<<colon>>", "<:>");
        }

        public string getStringResponse(MultiSerialCommand comm, int timeout = 1000, int retries = 3, List<string> t = null)
        {
            return getStringResponse((LoggerCommands)comm.CommandID, comm.Data.ToArray(), timeout, retries, t);
        }
        public string getStringResponse(LoggerCommands com, byte[] args = null, int timeout = 1000, int retries = 3, List<string> t = null)
        {
            MultiSerialResponse resp = getCommResponse(com, args, timeout, retries, t);
            if (resp != null)
                return new System.Text.UTF8Encoding().GetString(resp.Data.ToArray());
            return null;
        }

        public MultiSerialResponse getCommResponse(MultiSerialCommand comm, int timeout = 1000, int retries = 3, List<string> t = null)
        {
            return getCommResponse((LoggerCommands)comm.CommandID, comm.Data.ToArray(), timeout, retries, t);
        }
        /// <summary>
        /// Waits for any other caller's retry loop, then makes up to retries attempts 50 ms apart
        /// and returns the first matched response or null. Passing t appends an empty entry to
        /// Stats. This overload defaults to 5 retries, while the MultiSerialCommand overload and
        /// getStringResponse default to 3.
        /// </summary>
        public MultiSerialResponse getCommResponse(LoggerCommands com, byte[] args = null, int timeout = 1000, int retries = 5, List<string> t = null)
        {      
            while (gettingResponse)
                Thread.Sleep(30);
            gettingResponse = true;

            if (t != null)
            {

                Stats.Add(new Dictionary<string, int>());

            }
            if (args == null)
                args = new byte[0];
            for (int i = 0; i < retries; i++)
            {

                MultiSerialResponse ret = _getCommResponse(com, args, timeout);
                if (ret != null)
                {
                    gettingResponse = false;
                    return ret;
                }
                Thread.Sleep(50);
            }
            gettingResponse = false;
            return null;
        }

        /// <summary>
        /// One attempt: sends the command with the current token, then drains responseBuffer until
        /// a response has both that token and the same command id, or until timeout ms have passed
        /// since the call began. Other responses are discarded, and notifications found in the
        /// buffer go to the notifications queue.
        /// </summary>
        public MultiSerialResponse _getCommResponse(LoggerCommands command, byte[] args = null, int timeout = 1000)
        {
            DateTime startTime = DateTime.Now;
            while (inGetResponse)
                Thread.Sleep(30);
            inGetResponse = true;
            if (args == null)
                args = new byte[] {};
            comCount++;
            if (command == LoggerCommands.SetPropertyValue)
                setPropsCount++;
            else if (command == LoggerCommands.GetPropertyValue)
                getPropsCount++;

            string argsAsString = string.Join("", args.Select((a) => "[" + a + "]"));
            getResponseHistory.Add(command.ToString() + " (" + (byte)command + ")" + (argsAsString == "" ? "" : ":" + argsAsString));

            byte token = responseToken;
            // Target address and device signature are always sent as 0.
            MultiSerialCommand comm = new MultiSerialCommand(0, 0, (byte)command, responseToken);
            comm.AddData(args);
            responseToken++;
            comm.Send(Stream);
            while (true)
            {
                if (responseBuffer.Count == 0)
                {
                    // The event is reset before waiting, so a signal left over from an earlier
                    // response cannot end this wait at once.
                    responseAddedMRE.Reset();
                    responseAddedMRE.WaitOne(timeout);
                }
                if (responseBuffer.Count == 0)
                { //it problably timedout
                    // The attempt gives up only when the total elapsed time exceeds timeout. An
                    // earlier wake-up with an empty buffer loops back to wait again.
                    if ((DateTime.Now - startTime).TotalMilliseconds > timeout)
                    {
                        gettingResponse = false;
                        inGetResponse = false;
                        return null;
                    }

                }
                else
                {
                    int readCount = 0;
                    while (responseBuffer.Count > 0)
                    {
                        var fromBuffer = responseBuffer.Take();
                        if (fromBuffer.Value.CommandID == LoggerCommands.Notification)
                        {
                            notifications.Add(new System.Text.UTF8Encoding().GetString(fromBuffer.Value.Data.ToArray()));
                            continue;
                        }

                        if (fromBuffer.Value.SequenceToken == token)
                        {
                            if (fromBuffer.Value.CommandID == command)
                            {
                                inGetResponse = false;
                                return fromBuffer.Value;
                            }
                        }

                        readCount++;
                    }

                    if ((DateTime.Now - startTime).TotalMilliseconds > timeout)
                    {
                        inGetResponse = false;
                        return null;
                    }

                }

            }

        }

        public virtual void Close()
        {
            Stream.Close();
        }



        /// <summary>
        /// Acts only while the stream is open and closes it first, so repeated failures raise one
        /// notification per connection. HW receives false if a command was awaiting a response when
        /// the link dropped, and true otherwise.
        /// </summary>
        private void alertOnDisconnection()
        {
            if (Stream.IsOpen())
            {
                Stream.Close();
                if (inGetResponse)
                    HW.NotifyLoggerDisconnected(false);
                else
                    HW.NotifyLoggerDisconnected(true);
            }
        }


    }
}
