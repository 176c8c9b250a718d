/*
 * Turns one Modbus request PDU into a response PDU against a PlcMemory. Handle reads the function
 * code, records its name, read flag and area in an MbRequestInfo, then dispatches to a handler for
 * that function. Each handler parses big-endian address and quantity fields and checks length,
 * quantity and range. It then reads or writes memory and builds either a normal response or,
 * through Fail, an exception response whose code also lands in info.EndCode. WrapTcp prefixes a
 * response with a seven-byte MBAP header for TCP, and the remaining helpers format hex dumps and
 * readable names for function and end codes.
 */
using System;
using System.Globalization;
using System.Text;

namespace zenrelin.MbCore
{
    /// <summary>
    /// Modbus RTU/TCP PDU 处理（地址均为 0 起始）
    /// </summary>
    public static class MbProtocol
    {
        /// <summary>
        /// Function codes are compared against the first PDU byte; Handle sends each of these to
        /// its own handler and rejects any other value.
        /// </summary>
        public const byte FuncReadCoils = 0x01;
        public const byte FuncReadDiscrete = 0x02;
        public const byte FuncReadHolding = 0x03;
        public const byte FuncReadInput = 0x04;
        public const byte FuncWriteSingleCoil = 0x05;
        public const byte FuncWriteSingleRegister = 0x06;
        public const byte FuncWriteMultipleCoils = 0x0F;
        public const byte FuncWriteMultipleRegisters = 0x10;
        public const byte FuncMaskWriteRegister = 0x16;

        /// <summary>
        /// Exception codes go in the second byte of an exception response.
        /// </summary>
        public const byte ExcIllegalFunction = 0x01;
        public const byte ExcIllegalDataAddress = 0x02;
        public const byte ExcIllegalDataValue = 0x03;
        public const byte ExcSlaveDeviceFailure = 0x04;

        /// <summary>
        /// Values kept in info.EndCode. Because Fail writes the code as the exception byte,
        /// EndAreaError goes out as the same byte as ExcIllegalDataAddress, and EndBadParams as the
        /// same byte as ExcIllegalDataValue.
        /// </summary>
        public const ushort EndNormal = 0x0000;
        public const ushort EndNotSupport = 0x0001;
        public const ushort EndOutOfRange = 0x0003;
        public const ushort EndBadParams = 0x0003;
        public const ushort EndAreaError = 0x0002;

        /// <summary>
        /// The MBAP header is seven bytes: transaction id, protocol id and length (two bytes each),
        /// then unit id (one byte).
        /// </summary>
        public const int MbapHeaderLength = 7;
        public const int MaxFrameLength = 300;
        public const ushort MbapProtocolId = 0x0000;

        /// <summary>处理一帧 PDU（功能码 + 数据，不含 MBAP / CRC）</summary>
        public static byte[] Handle(byte[] pdu, PlcMemory memory, MbCpuState cpu,
            byte slaveId, out MbRequestInfo info)
        {
            // info is created before anything else so the caller gets a filled record even when
            // the PDU is empty or processing throws.
            info = new MbRequestInfo();
            try
            {
                // An empty or null PDU fails with function byte 0x00, giving the response {0x80,
                // 0x01}.
                if (pdu == null || pdu.Length < 1)
                    return Fail(info, 0x00, ExcIllegalFunction, "空 PDU");

                // These fields are set before dispatch; a later Fail overrides EndCode and
                // IsError, and FillAddress overrides AreaCode.
                byte func = pdu[0];
                info.Function = CommandName(func);
                info.IsRead = IsReadFunction(func);
                info.AreaCode = AreaOfFunction(func);
                info.EndCode = EndNormal;
                info.IsError = false;

                switch (func)
                {
                    case FuncReadCoils: return ReadBits(pdu, memory, MbDevices.COIL, info);
                    case FuncReadDiscrete: return ReadBits(pdu, memory, MbDevices.DISC, info);
                    case FuncReadHolding: return ReadRegs(pdu, memory, MbDevices.HR, info);
                    case FuncReadInput: return ReadRegs(pdu, memory, MbDevices.IR, info);
                    case FuncWriteSingleCoil: return WriteSingleCoil(pdu, memory, info);
                    case FuncWriteSingleRegister: return WriteSingleRegister(pdu, memory, info);
                    case FuncWriteMultipleCoils: return WriteMultipleCoils(pdu, memory, info);
                    case FuncWriteMultipleRegisters: return WriteMultipleRegisters(pdu, memory, info);
                    case FuncMaskWriteRegister: return MaskWrite(pdu, memory, info);
                    default:
                        return Fail(info, func, ExcIllegalFunction, "不支持的功能码");
                }
            }
            catch (Exception)
            {
                // Any exception from a handler or a memory call becomes exception 0x04, with the
                // function byte taken from the PDU when it has one; a throw while handling 0x03
                // gives {0x83, 0x04}.
                byte func0 = (pdu != null && pdu.Length > 0) ? pdu[0] : (byte)0x00;
                return Fail(info, func0, ExcSlaveDeviceFailure, "PDU 处理异常");
            }
        }

        /// <summary>
        /// Builds a two-byte exception response: the function byte with its top bit set, then the
        /// code cut to one byte. For example, function 0x03 with EndAreaError gives {0x83, 0x02}.
        /// </summary>
        private static byte[] Fail(MbRequestInfo info, byte func, ushort code, string reason)
        {
            info.EndCode = code;
            info.IsError = true;
            // A request that reached the switch already holds its command name here, so reason
            // only lands when Function is still null or empty.
            if (string.IsNullOrEmpty(info.Function)) info.Function = reason;
            // Address is cleared, but AreaCode, WordAddress and Points from an earlier FillAddress
            // stay as they were.
            info.Address = "";
            return new byte[] { (byte)(func | 0x80), (byte)code };
        }

        /// <summary>
        /// Address joins the area's table name with the decimal 0-based address, e.g. HR and 100
        /// give "保持寄存器100".
        /// </summary>
        private static void FillAddress(MbRequestInfo info, byte area, int addr, int qty)
        {
            info.AreaCode = area;
            info.WordAddress = addr;
            info.Points = qty;
            info.Address = MbDevices.NameOf(area) + addr.ToString(CultureInfo.InvariantCulture);
        }

        // 功能码 0x01/0x02：读线圈/离散输入
        private static byte[] ReadBits(byte[] pdu, PlcMemory memory, byte area, MbRequestInfo info)
        {
            // Request layout is function, start address (2 bytes), quantity (2 bytes), so five
            // bytes is the minimum; FillAddress runs before the quantity check so rejected
            // requests still show their target.
            if (pdu.Length < 5) return Fail(info, pdu[0], EndBadParams, "请求长度错误");
            int addr = ReadU16Be(pdu, 1);
            int qty = ReadU16Be(pdu, 3);
            FillAddress(info, area, addr, qty);
            // 2000 bits pack into 250 data bytes, which the one-byte count at resp[1] can hold.
            if (qty < 1 || qty > MbProfile.MaxBitPoints) return Fail(info, pdu[0], EndBadParams, "数量超限");
            if (!memory.CheckRange(area, addr, qty))
                return Fail(info, pdu[0], EndAreaError, "地址越界");

            bool[] values;
            if (!memory.TryReadBits(area, addr, qty, out values))
                return Fail(info, pdu[0], EndAreaError, "读取失败");

            // Bits pack LSB first, eight per byte: qty 10 gives nb 2, and bit 9 lands in resp[3]
            // bit 1; unused high bits of the last byte stay 0.
            int nb = (qty + 7) / 8;
            byte[] resp = new byte[2 + nb];
            resp[0] = pdu[0];
            resp[1] = (byte)nb;
            for (int i = 0; i < qty; i++)
                if (values[i]) resp[2 + (i >> 3)] |= (byte)(1 << (i & 7));
            return resp;
        }

        // 功能码 0x03/0x04：读保持/输入寄存器
        private static byte[] ReadRegs(byte[] pdu, PlcMemory memory, byte area, MbRequestInfo info)
        {
            if (pdu.Length < 5) return Fail(info, pdu[0], EndBadParams, "请求长度错误");
            int addr = ReadU16Be(pdu, 1);
            int qty = ReadU16Be(pdu, 3);
            FillAddress(info, area, addr, qty);
            // 125 registers make 250 data bytes, which still fits the one-byte count in resp[1].
            if (qty < 1 || qty > MbProfile.MaxWordPoints) return Fail(info, pdu[0], EndBadParams, "数量超限");
            if (!memory.CheckRange(area, addr, qty))
                return Fail(info, pdu[0], EndAreaError, "地址越界");

            ushort[] words;
            if (!memory.TryReadWords(area, addr, qty, out words))
                return Fail(info, pdu[0], EndAreaError, "读取失败");

            byte[] resp = new byte[2 + qty * 2];
            resp[0] = pdu[0];
            resp[1] = (byte)(qty * 2);
            // Each word goes out high byte first, e.g. 0x1234 as 0x12 then 0x34.
            for (int i = 0; i < qty; i++)
            {
                resp[2 + i * 2] = (byte)(words[i] >> 8);
                resp[3 + i * 2] = (byte)(words[i] & 0xFF);
            }
            return resp;
        }

        // 功能码 0x05：写单线圈（0x0000/0xFF00）
        private static byte[] WriteSingleCoil(byte[] pdu, PlcMemory memory, MbRequestInfo info)
        {
            if (pdu.Length < 5) return Fail(info, pdu[0], EndBadParams, "请求长度错误");
            int addr = ReadU16Be(pdu, 1);
            ushort value = ReadU16Be(pdu, 3);
            FillAddress(info, MbDevices.COIL, addr, 1);
            // Only 0xFF00 (ON) and 0x0000 (OFF) are accepted; any other value, e.g. 0x0001, fails
            // with code 0x03 before memory is touched.
            if (value != 0x0000 && value != 0xFF00)
                return Fail(info, pdu[0], EndBadParams, "线圈值无效");
            if (!memory.CheckRange(MbDevices.COIL, addr, 1))
                return Fail(info, pdu[0], EndAreaError, "地址越界");
            memory.SetBit(MbDevices.COIL, addr, value == 0xFF00);
            // The normal reply echoes the first five request bytes: function, address and value.
            byte[] resp = new byte[5];
            Array.Copy(pdu, resp, 5);
            return resp;
        }

        // 功能码 0x06：写单寄存器
        private static byte[] WriteSingleRegister(byte[] pdu, PlcMemory memory, MbRequestInfo info)
        {
            if (pdu.Length < 5) return Fail(info, pdu[0], EndBadParams, "请求长度错误");
            int addr = ReadU16Be(pdu, 1);
            ushort value = ReadU16Be(pdu, 3);
            FillAddress(info, MbDevices.HR, addr, 1);
            if (!memory.CheckRange(MbDevices.HR, addr, 1))
                return Fail(info, pdu[0], EndAreaError, "地址越界");
            memory.SetWord(MbDevices.HR, addr, value);
            byte[] resp = new byte[5];
            Array.Copy(pdu, resp, 5);
            return resp;
        }

        // 功能码 0x0F：写多线圈（线圈为 bit，0=OFF / 1=ON）
        private static byte[] WriteMultipleCoils(byte[] pdu, PlcMemory memory, MbRequestInfo info)
        {
            if (pdu.Length < 6) return Fail(info, pdu[0], EndBadParams, "请求长度错误");
            int addr = ReadU16Be(pdu, 1);
            int qty = ReadU16Be(pdu, 3);
            int byteCount = pdu[5];
            FillAddress(info, MbDevices.COIL, addr, qty);
            // The byte count must match exactly: qty 10 needs byteCount 2 and a PDU of at least 8
            // bytes. 1968 bits take 246 data bytes.
            if (qty < 1 || qty > MbProfile.MaxWriteBitPoints || byteCount != (qty + 7) / 8 || pdu.Length < 6 + byteCount)
                return Fail(info, pdu[0], EndBadParams, "数量或数据长度错误");
            if (!memory.CheckRange(MbDevices.COIL, addr, qty))
                return Fail(info, pdu[0], EndAreaError, "地址越界");
            // Coils are unpacked in the same LSB-first order that ReadBits uses to pack them; the
            // range check above runs first, so an out-of-range request leaves memory untouched.
            var vals = new bool[qty];
            for (int i = 0; i < qty; i++)
                vals[i] = (pdu[6 + (i >> 3)] & (1 << (i & 7))) != 0;
            if (!memory.TryWriteBits(MbDevices.COIL, addr, vals))
                return Fail(info, pdu[0], EndAreaError, "写入失败");
            // The reply echoes function, start address and quantity; the coil data is not
            // repeated.
            byte[] resp = new byte[5];
            Array.Copy(pdu, resp, 5);
            return resp;
        }

        // 功能码 0x10：写多寄存器
        private static byte[] WriteMultipleRegisters(byte[] pdu, PlcMemory memory, MbRequestInfo info)
        {
            if (pdu.Length < 6) return Fail(info, pdu[0], EndBadParams, "请求长度错误");
            int addr = ReadU16Be(pdu, 1);
            int qty = ReadU16Be(pdu, 3);
            int byteCount = pdu[5];
            FillAddress(info, MbDevices.HR, addr, qty);
            // qty 2 requires byteCount 4 and at least 10 PDU bytes; 123 registers give 246 data
            // bytes.
            if (qty < 1 || qty > MbProfile.MaxWriteWordPoints || byteCount != qty * 2 || pdu.Length < 6 + byteCount)
                return Fail(info, pdu[0], EndBadParams, "数量或数据长度错误");
            if (!memory.CheckRange(MbDevices.HR, addr, qty))
                return Fail(info, pdu[0], EndAreaError, "地址越界");
            var wvals = new ushort[qty];
            for (int i = 0; i < qty; i++)
                wvals[i] = ReadU16Be(pdu, 6 + i * 2);
            if (!memory.TryWriteWords(MbDevices.HR, addr, wvals))
                return Fail(info, pdu[0], EndAreaError, "写入失败");
            byte[] resp = new byte[5];
            Array.Copy(pdu, resp, 5);
            return resp;
        }

        // 功能码 0x16：屏蔽写寄存器
        private static byte[] MaskWrite(byte[] pdu, PlcMemory memory, MbRequestInfo info)
        {
            // Layout is function, address, AND mask, OR mask: seven bytes.
            if (pdu.Length < 7) return Fail(info, pdu[0], EndBadParams, "请求长度错误");
            int addr = ReadU16Be(pdu, 1);
            ushort andMask = ReadU16Be(pdu, 3);
            ushort orMask = ReadU16Be(pdu, 5);
            FillAddress(info, MbDevices.HR, addr, 1);
            if (!memory.CheckRange(MbDevices.HR, addr, 1))
                return Fail(info, pdu[0], EndAreaError, "地址越界");
            ushort cur = memory.GetWord(MbDevices.HR, addr);
            // Bits set in andMask keep the current value; cleared bits take orMask's bit. Example:
            // cur 0x0012, andMask 0x00F2, orMask 0x0025 gives 0x0012 | 0x0005 = 0x0017.
            ushort next = (ushort)((cur & andMask) | (orMask & ~andMask));
            memory.SetWord(MbDevices.HR, addr, next);
            // The reply echoes all seven request bytes, masks included.
            byte[] resp = new byte[7];
            Array.Copy(pdu, resp, 7);
            return resp;
        }

        /// <summary>把 PDU 封装为 MBAP（Modbus/TCP）</summary>
        public static byte[] WrapTcp(byte[] pdu, ushort transactionId, byte unitId)
        {
            // MBAP fields are written big-endian: transaction id, protocol id, length, unit id,
            // then the PDU.
            byte[] frame = new byte[MbapHeaderLength + pdu.Length];
            frame[0] = (byte)(transactionId >> 8);
            frame[1] = (byte)(transactionId & 0xFF);
            frame[2] = (byte)(MbapProtocolId >> 8);
            frame[3] = (byte)(MbapProtocolId & 0xFF);
            // For example, a 5-byte PDU gives length 6 and a 12-byte frame.
            int length = pdu.Length + 1; // Unit ID + PDU
            frame[4] = (byte)(length >> 8);
            frame[5] = (byte)(length & 0xFF);
            frame[6] = unitId;
            Array.Copy(pdu, 0, frame, MbapHeaderLength, pdu.Length);
            return frame;
        }

        /// <summary>同 WrapTcp：PDU 封装为 Modbus/TCP MBAP</summary>
        public static byte[] BuildMbap(byte[] pdu, ushort transactionId, byte unitId)
        {
            // Produces the same frame as WrapTcp for the same arguments.
            return WrapTcp(pdu, transactionId, unitId);
        }

        /// <summary>
        /// Splits a word high byte first: 0x1234 gives {0x12, 0x34}.
        /// </summary>
        public static byte[] U16Be(ushort value)
        {
            return new byte[] { (byte)(value >> 8), (byte)(value & 0xFF) };
        }

        /// <summary>
        /// Inverse of U16Be with no bounds check, so callers check the PDU length before reading at
        /// offset and offset+1.
        /// </summary>
        public static ushort ReadU16Be(byte[] data, int offset)
        {
            return (ushort)((data[offset] << 8) | data[offset + 1]);
        }

        public static string ToHex(byte[] data)
        {
            return data == null ? "" : ToHex(data, 0, data.Length);
        }

        public static string ToHex(byte[] data, int offset, int count)
        {
            // Null data, a negative offset, a zero count or a range past the end all give an empty
            // string instead of throwing.
            if (data == null || offset < 0 || count <= 0 || offset + count > data.Length) return "";
            // Bytes become uppercase two-digit hex separated by single spaces, e.g. {0x01, 0xAB}
            // gives "01 AB"; three characters per byte covers the capacity.
            var sb = new StringBuilder(count * 3);
            for (int i = 0; i < count; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(data[offset + i].ToString("X2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>是否为读功能（0x01/0x02/0x03/0x04）</summary>
        public static bool IsReadFunction(byte func)
        {
            return func == FuncReadCoils || func == FuncReadDiscrete
                || func == FuncReadHolding || func == FuncReadInput;
        }

        /// <summary>
        /// Maps a function code to the area it touches; unknown codes give 0, which
        /// MbDevices.NameOf shows as "??".
        /// </summary>
        public static byte AreaOfFunction(byte func)
        {
            switch (func)
            {
                case FuncReadCoils:
                case FuncWriteSingleCoil:
                case FuncWriteMultipleCoils:
                    return MbDevices.COIL;
                case FuncReadDiscrete:
                    return MbDevices.DISC;
                case FuncReadHolding:
                case FuncWriteSingleRegister:
                case FuncWriteMultipleRegisters:
                case FuncMaskWriteRegister:
                    return MbDevices.HR;
                case FuncReadInput:
                    return MbDevices.IR;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Unknown codes show as "未知" plus two hex digits, e.g. 0x2B gives "未知 2B".
        /// </summary>
        public static string CommandName(byte func)
        {
            switch (func)
            {
                case FuncReadCoils: return "读线圈 01";
                case FuncReadDiscrete: return "读离散输入 02";
                case FuncReadHolding: return "读保持寄存器 03";
                case FuncReadInput: return "读输入寄存器 04";
                case FuncWriteSingleCoil: return "写单线圈 05";
                case FuncWriteSingleRegister: return "写单寄存器 06";
                case FuncWriteMultipleCoils: return "写多线圈 0F";
                case FuncWriteMultipleRegisters: return "写多寄存器 10";
                case FuncMaskWriteRegister: return "屏蔽写寄存器";
                default: return "未知 " + func.ToString("X2", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Gives text for values kept in info.EndCode, which hold exception codes after Fail. An
        /// unsupported function stores 0x01, shown as "01不支持该命令". EndOutOfRange shares 0x0003 with
        /// EndBadParams and so gets the same text, and other values such as 0x07 fall to "异常 07".
        /// </summary>
        public static string EndCodeText(ushort code)
        {
            switch (code)
            {
                case EndNormal: return "00正常";
                case EndNotSupport: return "01不支持该命令";
                case EndAreaError: return "02地址对应的放置存储器区域不同";
                case EndBadParams: return "03请求长度/参数错误";
                case ExcSlaveDeviceFailure: return "04从站设备故障";
                default: return "异常 " + code.ToString("X2", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Returns exactly what EndCodeText returns.
        /// </summary>
        public static string DescribeEndCode(ushort code)
        {
            return EndCodeText(code);
        }
    }
}
