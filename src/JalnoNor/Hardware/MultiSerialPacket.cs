/*
 * Defines the framed packets exchanged with the logger. A command is a 6-byte header (0xAA, target
 * address, device signature, command id, sequence token, data length), then the data, then an XOR
 * checksum of every preceding byte. A response is token, command id, length, data and XOR
 * checksum, and can also be read from a serial port. CommandData holds the shared token, length
 * and payload, plus timed reads that subtract elapsed time from a ref timeout, so all reads in one
 * Parse share a single budget.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

using RJCP.IO.Ports;


namespace JalnoNor.Hardware
{
    public class CommandData
    {
        /// <summary>
        /// Stored as a byte, so AddData keeps the list count modulo 256: a 300-byte payload records
        /// DataLength 44.
        /// </summary>
        public byte DataLength { get; set; }
        public byte SequenceToken { get; set; }


        /// <summary>
        /// Reads one byte within the remaining budget and returns it, or -1 if none arrives.
        /// timeout is reduced by the time spent.
        /// </summary>
        public int StreamRead(ArduinoStream channel, ref int timeout)
        {
            byte[] Buff = new byte[1];
            return StreamRead(channel, Buff, 1, ref timeout) == 1 ? Buff[0] : -1;
        }
        public int StreamRead(SerialPortW port, ref int timeout)
        {
            byte[] Buff = new byte[1];
            return PortRead(port, Buff, 1, ref timeout) == 1 ? Buff[0] : -1;
        }
        /// <summary>
        /// Busy-waits without sleeping until a byte is available or timeout ms have passed since
        /// the call began, so the budget covers all count bytes together. Returns how many bytes
        /// were stored. timeout comes back reduced by the elapsed time and can go negative.
        /// </summary>
        public int StreamRead(ArduinoStream channel, byte[] bytes, int count, ref int timeout)
        {
            DateTime S = DateTime.Now;
            int i;
            for (i = 0; i < count; i++)
            {
                while (((DateTime.Now - S).TotalMilliseconds <= timeout) && !(channel.available() > 0)) ;
                if (channel.available() > 0)
                    bytes[i] = (byte)channel.read(1000);
                else break;
            }
            timeout = timeout - (int)((DateTime.Now - S).TotalMilliseconds);
            return i;
        }
        /// <summary>
        /// Works like the stream variant but sleeps 30 ms between polls of BytesToRead and reads
        /// through the port's Stream base.
        /// </summary>
        public int PortRead(SerialPortW port, byte[] bytes, int count, ref int timeout)
        {

            DateTime S = DateTime.Now;
            int i;
            for (i = 0; i < count; i++)
            {
                while (((DateTime.Now - S).TotalMilliseconds <= timeout) && !(port.BytesToRead > 0)) Thread.Sleep(30);
                if (port.BytesToRead > 0)
                    bytes[i] = (byte)((System.IO.Stream)port).ReadByte();
                else break;

            }
            timeout = timeout - (int)((DateTime.Now - S).TotalMilliseconds);
            return i;
        }
        /// <summary>
        /// Decodes length payload bytes starting at startIndex as UTF-8. A range past the end of
        /// Data throws.
        /// </summary>
        public string MakeString(byte startIndex, byte length)
        {
            byte[] bytes = new byte[length];

            for (int i = 0; i < length; i++)
                bytes[i] = Data[startIndex + i];
            

            string str = new System.Text.UTF8Encoding().GetString(bytes);

            return str;
        }

        public void AddData(byte data) {
            Data.Add(data);
            DataLength = (byte)Data.Count;
        }

        /// <summary>
        /// Each char is cast to a byte, so only its low 8 bits are kept and this is not UTF-8
        /// encoding.
        /// </summary>
        public void AddData(string str) {
            Data.AddRange(str.ToList().Select((char c) => (byte)c));
            DataLength = (byte)Data.Count;
        }
        public void AddData(byte[] data) {
            Data.AddRange(data);
            DataLength = (byte)Data.Count;
        }

        /// <summary>
        /// Subclass constructors set this to an empty list. Until one does, AddData would throw.
        /// </summary>
        public List<byte> Data = null;
    }

    public class MultiSerialCommand : CommandData
    {
        /// <summary>
        /// Writes the header, the payload and then the checksum. The bulk writes go through the
        /// base class, which pauses every 16 bytes.
        /// </summary>
        public void Send(ArduinoStream stream)
        {   
            byte[] header = new byte[6];
            CompileHeader(header);
            stream.write(header, 6);
            if (DataLength > 0)
                stream.write(Data.ToArray(), DataLength);
            stream.write(CalculateChecksum());
        }

        public void Send(SerialPortW port)
        {
            byte[] header = new byte[6];
            CompileHeader(header);
            ((System.IO.Stream)port).Write(header, 0, 6);
            if (DataLength > 0)
                ((System.IO.Stream)port).Write(Data.ToArray(), 0, DataLength);
            ((System.IO.Stream)port).Write(new byte[] { CalculateChecksum() }, 0, 1);
        }




        public byte TargetAddress { get; set; }
        public byte DeviceSignature { get; set; }
        public byte CommandID { get; set; }
    
        public override string ToString() {
            return (LoggerCommands)CommandID + ",  String = [" + MakeString(0, this.DataLength) + "], data = [" + string.Join(",", Data) + "]";
        }



        /// <summary>
        /// Leaves the address, signature, token and DataLength at 0.
        /// </summary>
        public MultiSerialCommand(LoggerCommands command)
        {
            this.CommandID = (byte)command;
            Data = new List<byte>(); ;
        }
        public MultiSerialCommand(byte tAddress, byte dSignature, byte commandID, byte commandToken)
        {
            this.TargetAddress = tAddress;
            this.DeviceSignature = dSignature;
            this.CommandID = commandID;
            this.SequenceToken = commandToken;
            this.DataLength = 0;
            this.Data = new List<byte>(); ;
        }

        public void CompileHeader(byte[] header) {
            header[0] = 0xaa;
            header[1] = TargetAddress;
            header[2] = DeviceSignature;
            header[3] = CommandID;
            header[4] = SequenceToken;
            header[5] = DataLength;               
        }

        /// <summary>
        /// A header AA 00 00 05 01 00 with no data gives 0xAA ^ 0x05 ^ 0x01 = 0xAE.
        /// </summary>
        public byte CalculateChecksum()
        {
            byte[] header = new byte[6];
            this.CompileHeader(header);

            byte checksum = 0;
            for (int i = 0; i < 6; i++)
                checksum ^= header[i];
            for (int i = 0; i < DataLength; i++)
                checksum ^= this.Data[i];
            return checksum;
        }



        /// <summary>
        /// Skips bytes until 0xAA, reads the five remaining header bytes and the payload, then
        /// verifies the XOR checksum. Returns 1 on success, 0 if the header runs out of bytes, -1
        /// if the payload or checksum byte is short, and -2 on a mismatch. Header fields are set
        /// before the check, but Data is replaced only on success.
        /// </summary>
        public int Parse(ArduinoStream multiSerialChannel, int timeout)
        {
            int data = StreamRead(multiSerialChannel, ref timeout);
            while (true)
            {
                if (data == 0xaa)
                    break;
                if (data < 0)
                    return 0;
                data = StreamRead(multiSerialChannel, ref timeout);
            }

            int TA = StreamRead(multiSerialChannel, ref timeout);
            if (TA < 0)
                return 0;
            int DS = StreamRead(multiSerialChannel, ref timeout);
            if (DS < 0)
                return 0;
            int ID = StreamRead(multiSerialChannel, ref timeout);
            if (ID < 0)
                return 0;
            int ST = StreamRead(multiSerialChannel, ref timeout);
            if (ST < 0)
                return 0;
            int DL = StreamRead(multiSerialChannel, ref timeout);
            if (DL < 0)
                return 0;


            byte checksum = (byte)(0xaa ^ (byte)TA ^ (byte)DS ^ (byte)ID ^ (byte)ST ^ (byte)DL);

            this.TargetAddress = (byte)TA;
            this.DeviceSignature = (byte)DS;
            this.CommandID = (byte)ID;
            this.SequenceToken = (byte)ST;
            this.DataLength = (byte)DL;
            byte[] dataArr = null;
            int actlRead;
            // With DL 0 the array is empty, so Data becomes an empty list.
            dataArr = new byte[DL];
            if (DL > 0)
            {
                actlRead = StreamRead(multiSerialChannel, dataArr, DL, ref timeout);
                if (actlRead != DL)
                    return -1;
                for (int i = 0; i < DL; i++)
                    checksum ^= dataArr[i];
            }

            int checksumCheck = StreamRead(multiSerialChannel, ref timeout);
            if (checksumCheck < 0)
                return -1;
            if (checksumCheck != checksum)
                return -2;

            this.Data = dataArr == null ? null : dataArr.ToList();

            return 1;
        }
    }

    public class MultiSerialResponse : CommandData
    {
        /// <summary>
        /// This LoggerCommands-typed property hides the byte CommandID in the base type, and Parse
        /// fills it from the second frame byte.
        /// </summary>
        public LoggerCommands CommandID { get; set; } = 0;
        public MultiSerialResponse()
        {
            this.DataLength = 0;

            this.Data = new List<byte>(); ;
        }

        /// <summary>
        /// Writes token, command id, length, payload and checksum, the same order Parse reads.
        /// </summary>
        public void Send(ArduinoStream stream) {
            stream.write(this.SequenceToken);
            if (CommandID >= 0)
                stream.write((byte)CommandID);
            stream.write(this.DataLength);
            if (DataLength > 0)
                stream.write(Data.ToArray(), DataLength);
            stream.write(CalculateChecksum());
        }

        public override string ToString() {
            return (LoggerCommands)CommandID + ",  String = [" + MakeString(0, this.DataLength) + "], data = [" + string.Join(",", Data) + "]";
        }


        /// <summary>
        /// XORs the token, the length, each payload byte and, when non-zero, the command id.
        /// Skipping a zero id gives the same result, because XOR with 0 changes nothing. Token 1,
        /// id 5 and no data give 1 ^ 0 ^ 5 = 4.
        /// </summary>
        public byte CalculateChecksum()
        {
            byte checksum = (byte)((SequenceToken) ^ (DataLength));
            for (int i = 0; i < DataLength; i++)
                checksum ^= this.Data[i];
            if(CommandID != 0)
                checksum ^= (byte)CommandID;
            return checksum;
        }

        /// <summary>
        /// Parses repeatedly until a response carries the given token. Starting SequenceToken at
        /// token + 1 forces at least one pass, and for token 255 that value wraps to 0. Checksum
        /// failures and other tokens are skipped. Short reads or an exhausted total timeout end the
        /// search.
        /// </summary>
        public int Parse(ArduinoStream stream,byte token, int timeout) {
            int tim = timeout;
            DateTime S = DateTime.Now;
            SequenceToken = (byte)(token + 1);
            while (this.SequenceToken != token)
            {
                int res = Parse(stream, timeout);
                timeout = tim - (int)((DateTime.Now - S).TotalMilliseconds);
                if (timeout < 0)
                    return -2;
                if (res == 0)
                    return 0;
                if (res == -1)
                    return -1;
                if (res == -2)
                {
                    SequenceToken = (byte)(token + 1);
                    continue;
                }
            }
            return 1;
        }

        /// <summary>
        /// Mirrors the ArduinoStream Parse below, except that bytes come through PortRead.
        /// </summary>
        public int Parse(SerialPortW port,  int _timeout)
        {
            int timeout = _timeout;
            DateTime S = DateTime.Now;
            int ST = StreamRead(port, ref timeout);
            if (ST < 0) {
                return 0;
            }
            else
                this.SequenceToken = (byte)ST;
            int ID = StreamRead(port, ref timeout);
            if (ID < 0) {
                return 0;
             }
            CommandID = (LoggerCommands)(byte)ID;


            // The length byte is folded in only when it is non-zero, which matches
            // CalculateChecksum because XOR with 0 has no effect.
            byte checksum = (byte)(SequenceToken ^ ID);

            int DL = StreamRead(port, ref timeout);
            if (DL < 0) {
                return -1;
            }
            DataLength = (byte)DL;
            if (DataLength > 0)
            {
                checksum ^= DataLength;
                byte[] data = new byte[DataLength];
                if (PortRead(port, data, DataLength, ref timeout) < DataLength) {
                    return -1;
                }
                for (int i = 0; i < DataLength; i++)
                    checksum ^= data[i];
                Data = data.ToList();
            }

            int checksumCheck = StreamRead(port, ref timeout);
            if (checksumCheck < 0) {
                return -1;
            }
            if (checksum != checksumCheck) {
                return -2;
            }

            return 1;
        }

        /// <summary>
        /// Reads token, id, length, payload and checksum within one shared timeout budget. Returns
        /// 1 on success, 0 if the token or id is missing, -1 if later bytes are short, and -2 on a
        /// mismatch. With length 0, Data keeps its previous contents, which for a new instance is
        /// an empty list.
        /// </summary>
        public int Parse(ArduinoStream stream, int _timeout) {
            int timeout = _timeout;
            DateTime S = DateTime.Now;
            int ST = StreamRead(stream, ref timeout);
            if (ST < 0)
            {
                return 0;
            }
            else
                this.SequenceToken = (byte)ST;
            int ID = StreamRead(stream, ref timeout);
            if (ID < 0)
            {
                return 0;
            }
            CommandID = (LoggerCommands)(byte)ID;


            // Token 3, id 5, length 2 and data 0x10 0x20 give 3 ^ 5 ^ 2 ^ 0x10 ^ 0x20 = 0x34, the
            // checksum byte expected.
            byte checksum = (byte)(SequenceToken ^ ID);

            int DL = StreamRead(stream, ref timeout);
            if (DL < 0)
            {
                return -1;
            }
            DataLength = (byte)DL;
            if (DataLength > 0)
            {
                checksum ^= DataLength;
                byte[] data = new byte[DataLength];
                if (StreamRead(stream, data, DataLength, ref timeout) < DataLength)
                {
                    return -1;
                }
                for (int i = 0; i < DataLength; i++)
                    checksum ^= data[i];
                Data = data.ToList();
            }

            int checksumCheck =StreamRead(stream, ref timeout);
            if (checksumCheck < 0)
            {
                return -1;
            }
            if (checksum != checksumCheck)
            {
                return -2;
            }

            return 1;
        }
    }
}
