/*
 * Supporting code for a Modbus RTU slave simulator. MbServerStats keeps thread-safe counters of
 * requests, bytes and outcomes, MbClientInfo tracks one connection's activity, and MbPacketRecord
 * holds one captured packet for display. MbHex turns bytes into spaced hex text and back, and
 * MbCrc16 computes and checks the CRC16 carried in the last two bytes of an RTU frame. Serial
 * input goes to MbRtuFrame.TryExtractFrame until it reports a full frame length. That frame then
 * goes to MbRtuFrame.Handle, which checks the CRC, strips the address and CRC, passes the PDU to
 * MbProtocol.Handle and wraps any reply with the slave address and a new CRC.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace zenrelin.MbCore
{
    /// <summary>
    /// Every counter is changed and read only through Interlocked, so several threads can share one
    /// instance without a lock. Interlocked.Read also keeps 64-bit reads whole in a 32-bit process.
    /// </summary>
    public sealed class MbServerStats
    {
        private long _requests;
        private long _reads;
        private long _writes;
        private long _errors;
        private long _bytesIn;
        private long _bytesOut;
        private long _controls;
        private long _others;

        public long TotalRequests  { get { return Interlocked.Read(ref _requests); } }
        public long ReadRequests   { get { return Interlocked.Read(ref _reads); } }
        public long WriteRequests  { get { return Interlocked.Read(ref _writes); } }
        public long FailedRequests { get { return Interlocked.Read(ref _errors); } }
        public long BytesIn        { get { return Interlocked.Read(ref _bytesIn); } }
        public long BytesOut       { get { return Interlocked.Read(ref _bytesOut); } }
        public long ControlCount   { get { return Interlocked.Read(ref _controls); } }
        public long OtherCount     { get { return Interlocked.Read(ref _others); } }

        internal void AddRequest()               { Interlocked.Increment(ref _requests); }
        internal void AddRead()                  { Interlocked.Increment(ref _reads); }
        internal void AddWrite()                 { Interlocked.Increment(ref _writes); }
        internal void AddError()                 { Interlocked.Increment(ref _errors); }
        internal void AddControl()               { Interlocked.Increment(ref _controls); }
        internal void AddOther()                 { Interlocked.Increment(ref _others); }
        internal void AddBytes(int inbound, int outbound)
        {
            // Zero or negative counts are skipped, so the byte totals never go down.
            if (inbound > 0)  Interlocked.Add(ref _bytesIn,  inbound);
            if (outbound > 0) Interlocked.Add(ref _bytesOut, outbound);
        }

        /// <summary>
        /// Each counter is zeroed by its own exchange, so a reader running at the same time may see
        /// some counters already cleared and others not yet.
        /// </summary>
        public void Reset()
        {
            Interlocked.Exchange(ref _requests, 0);
            Interlocked.Exchange(ref _reads, 0);
            Interlocked.Exchange(ref _writes, 0);
            Interlocked.Exchange(ref _errors, 0);
            Interlocked.Exchange(ref _bytesIn, 0);
            Interlocked.Exchange(ref _bytesOut, 0);
            Interlocked.Exchange(ref _controls, 0);
            Interlocked.Exchange(ref _others, 0);
        }
    }

    public sealed class MbClientInfo
    {
        private long _requestCount;
        public int Id { get; set; }
        public string Remote { get; set; }
        public DateTime ConnectedAt { get; set; }
        public DateTime LastActiveAt { get; set; }
        public string FrameType { get; set; }
        public int MaxPoints { get; set; }
        public string State { get; set; }
        public long RequestCount { get { return Interlocked.Read(ref _requestCount); } }

        public MbClientInfo()
        {
            ConnectedAt = DateTime.Now;
            LastActiveAt = ConnectedAt;
            State = "已连接";
            FrameType = "-";
        }

        /// <summary>
        /// Called once per request from this client. An empty frame type keeps the last known one,
        /// and MaxPoints only grows, so it holds the largest count seen.
        /// </summary>
        internal void Touch(string frameType, int maxPoints)
        {
            if (!string.IsNullOrEmpty(frameType)) FrameType = frameType;
            if (maxPoints > MaxPoints) MaxPoints = maxPoints;
            LastActiveAt = DateTime.Now;
            Interlocked.Increment(ref _requestCount);
        }

        /// <summary>
        /// Shows the two largest units, truncated. For 90 minutes, TotalHours is 1.5, so the text
        /// gives 1 hour and Minutes 30.
        /// </summary>
        public string DurationText
        {
            get
            {
                TimeSpan span = DateTime.Now - ConnectedAt;
                if (span.TotalDays >= 1)    return ((int)span.TotalDays) + " 天 " + span.Hours + " 小时";
                if (span.TotalHours >= 1)   return ((int)span.TotalHours) + " 小时 " + span.Minutes + " 分";
                if (span.TotalMinutes >= 1) return ((int)span.TotalMinutes) + " 分 " + span.Seconds + " 秒";
                // If the clock moved back since connecting, the span is negative, and the text
                // shows zero seconds instead of a negative count.
                return Math.Max(0, (int)span.TotalSeconds) + " 秒";
            }
        }
    }

    public sealed class MbPacketRecord
    {
        public long Index { get; set; }
        public DateTime Time { get; set; }
        public string Direction { get; set; }
        public string Remote { get; set; }
        public string Function { get; set; }
        public string Address { get; set; }
        public int Length { get; set; }
        public string Detail { get; set; }
        public string Hex { get; set; }
        public bool IsError { get; set; }
    }

    public static class MbHex
    {
        /// <summary>
        /// A maxBytes of zero or less means no limit. With maxBytes 2 and bytes 01 03 00, the
        /// result is "01 03 ...", where the trailing marker shows the cut.
        /// </summary>
        public static string Dump(byte[] data, int maxBytes)
        {
            if (data == null) return "";
            int limit = Math.Min(data.Length, maxBytes <= 0 ? data.Length : maxBytes);
            StringBuilder sb = new StringBuilder(limit * 3);
            for (int i = 0; i < limit; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(data[i].ToString("X2", CultureInfo.InvariantCulture));
            }
            if (limit < data.Length) sb.Append(" ...");
            return sb.ToString();
        }

        public static byte[] Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return new byte[0];
            // Dashes, commas and 0x prefixes all become spaces, so "0x01,0x03" and "01-03" both
            // split into the parts 01 and 03.
            string[] parts = text.Replace("-", " ").Replace(",", " ").Replace("0x", " ")
                                 .Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            List<byte> list = new List<byte>();
            foreach (string part in parts)
            {
                // A part may hold several bytes run together, such as 0103. An odd digit count
                // makes the whole input invalid, and the caller gets null rather than an empty
                // array.
                if (part.Length % 2 != 0) return null;
                for (int i = 0; i < part.Length; i += 2)
                {
                    byte b;
                    if (!byte.TryParse(part.Substring(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b))
                        return null;
                    list.Add(b);
                }
            }
            return list.ToArray();
        }
    }

    /// <summary>标准 Modbus CRC16（多项式 0xA001，初值 0xFFFF），用于 Modbus RTU。</summary>
    public static class MbCrc16
    {
        /// <summary>
        /// Reflected CRC: each byte is XORed into the low end and shifted out bit by bit, and
        /// 0xA001 is applied whenever a 1 bit drops off.
        /// </summary>
        public static ushort Compute(byte[] data, int offset, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    if ((crc & 0x0001) != 0) crc = (ushort)((crc >> 1) ^ 0xA001);
                    else crc >>= 1;
                }
            }
            return crc;
        }

        public static ushort Compute(byte[] data)
        {
            return Compute(data, 0, data.Length);
        }

        /// <summary>校验完整 RTU 帧（末尾两字节为 CRC16 低字节在前）。</summary>
        public static bool Check(byte[] frame, int length)
        {
            // Four bytes is the least that holds an address, a function code and the two CRC
            // bytes.
            if (frame == null || length < 4 || length > frame.Length) return false;
            ushort calc = Compute(frame, 0, length - 2);
            // The received CRC is stored low byte first, so it is rebuilt as frame[length-2] plus
            // frame[length-1] shifted up eight bits.
            ushort recv = (ushort)(frame[length - 2] | (frame[length - 1] << 8));
            return calc == recv;
        }

        /// <summary>在 frame 数组中 [0,length) 范围内计算 CRC，并将计算结果写入 [length, length+1]。</summary>
        public static void Append(byte[] frame, int length)
        {
            // The caller must size frame to at least length + 2. The low byte is written first to
            // match what Check expects.
            ushort crc = Compute(frame, 0, length);
            frame[length] = (byte)(crc & 0xFF);
            frame[length + 1] = (byte)((crc >> 8) & 0xFF);
        }
    }

    /// <summary>Modbus RTU 帧边界：用于串口半包累积判断。</summary>
    public static class MbRtuFrame
    {
        /// <returns>-1 需继续读取；-2 不支持的功能码；正数=完整帧字节数</returns>
        public static int TryExtractFrame(byte[] buf, int count)
        {
            // The address and function code bytes are both needed before any length can be
            // decided.
            if (count < 2) return -1;
            byte fc = buf[1];
            int expect;
            switch (fc)
            {
                // These requests have a fixed size: address, function code, two 16-bit fields and
                // the CRC make 8 bytes.
                case MbProtocol.FuncReadCoils: case MbProtocol.FuncReadDiscrete: case MbProtocol.FuncReadHolding: case MbProtocol.FuncReadInput:
                case MbProtocol.FuncWriteSingleCoil: case MbProtocol.FuncWriteSingleRegister:
                    expect = 8;
                    break;
                case MbProtocol.FuncWriteMultipleCoils: case MbProtocol.FuncWriteMultipleRegisters:
                    // Byte 6 is the data byte count, and it is present only once seven bytes have
                    // arrived.
                    if (count < 7) return -1;
                    // Address, function, start, quantity and byte count take 7 bytes and the CRC
                    // takes 2, so a write of 4 data bytes is 13 bytes long.
                    expect = 9 + buf[6];
                    break;
                case MbProtocol.FuncMaskWriteRegister:
                    // Address, function code, three 16-bit fields and the CRC make 10 bytes.
                    expect = 10;
                    break;
                default:
                    return -2;
            }
            // Bytes beyond expect belong to the next frame, and the returned length lets the
            // caller split them off.
            return count >= expect ? expect : -1;
        }

        /// <summary>
        /// Takes one complete frame and returns the bytes to send back, or null when nothing is to
        /// be sent. info is set before any check, so even a CRC failure leaves a result describing
        /// the outcome.
        /// </summary>
        public static byte[] Handle(byte[] frame, int length, byte slaveId, PlcMemory memory,
            MbCpuState cpu, out MbRequestInfo info, Action<string> log)
        {
            info = new MbRequestInfo();
            if (!MbCrc16.Check(frame, length))
            {
                info.Function = "CRC校验失败";
                if (log != null) log("CRC 校验失败，帧丢弃");
                return null;
            }
            byte recvId = frame[0];
            // Address 0 is a Modbus broadcast. The request still runs through MbProtocol.Handle
            // and can change memory, but slaves never answer broadcasts, so no reply is built and
            // the function text in info is overwritten.
            if (recvId == 0)
            {
                // 广播：处理但不响应
                byte[] bcPdu = new byte[length - 3];
                Array.Copy(frame, 1, bcPdu, 0, bcPdu.Length);
                MbProtocol.Handle(bcPdu, memory, cpu, slaveId, out info);
                info.Function = "广播(静音)";
                if (log != null) log("RTU 广播帧");
                return null;
            }
            if (recvId != slaveId)
            {
                info.Function = "从站地址不匹配";
                if (log != null) log("RTU 从站地址 0x" + recvId.ToString("X2", CultureInfo.InvariantCulture) + " != 本机 0x" + slaveId.ToString("X2", CultureInfo.InvariantCulture) + "，已忽略");
                return null;
            }
            // The PDU is the frame without its address byte and two CRC bytes, so an 8-byte read
            // request yields a 5-byte PDU.
            byte[] pdu = new byte[length - 3];
            Array.Copy(frame, 1, pdu, 0, pdu.Length);
            byte[] rspPdu = MbProtocol.Handle(pdu, memory, cpu, slaveId, out info);
            // The reply has one address byte in front of the response PDU and two CRC bytes behind
            // it. Append then fills those last two bytes from everything before them.
            byte[] rtuRsp = new byte[1 + rspPdu.Length + 2];
            rtuRsp[0] = slaveId;
            Array.Copy(rspPdu, 0, rtuRsp, 1, rspPdu.Length);
            MbCrc16.Append(rtuRsp, rtuRsp.Length - 2);
            return rtuRsp;
        }
    }
}
