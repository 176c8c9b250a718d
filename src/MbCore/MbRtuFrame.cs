/*
 * Turns raw RTU bytes into replies for the simulated slave. TryExtractFrame measures how many
 * bytes at the buffer head form one request. Handle takes one frame, checks its CRC except for a
 * few device-specific codes, and Build dispatches on the function code. Build reads or writes
 * PlcMemory, asks MbCpuState for port mapping, write values and triggers, and fills MbRequestInfo
 * with address, count, read/write kind and exception code. Replies come from BuildPdu, Echo or
 * BuildException, which all append the CRC; a null result means nothing is sent.
 */
using System;

namespace zenrelin.MbCore
{
    /// <summary>
    /// RTU 收帧与请求处理。
    /// </summary>
    public static class MbRtuFrame
    {
        /// <summary>从缓冲区头部截取一个完整帧，返回其长度；不足一帧返回 0。</summary>
        public static int TryExtractFrame(byte[] buf, int count)
        {
            if (buf == null || count < MbProtocol.RtuFrameMin) return 0;
            // Lengths come from the function code at index 1 alone. The fixed and byte-count cases
            // return the full expected length even when fewer bytes are buffered, so the result
            // can exceed count.
            byte fc = buf[1];
            bool excLookup = (fc & 0x80) != 0 && count >= 5;

            switch (fc)
            {
                case MbProtocol.FcReadCoils:
                case MbProtocol.FcReadDiscrete:
                case MbProtocol.FcReadHolding:
                case MbProtocol.FcReadInput:
                case MbProtocol.FcWriteSingleCoil:
                case MbProtocol.FcWriteSingleRegister:
                    // Station and function code, then four bytes of address and quantity or value,
                    // then two CRC bytes: 2 + 4 + 2 = 8.
                    return 8;
                case MbProtocol.FcWriteMultipleCoils:
                case MbProtocol.FcWriteMultipleRegisters:
                    // The byte count at index 6 sizes the data: 7 header bytes, then the data,
                    // then 2 CRC bytes. Writing 3 registers gives byte count 6 and a 15-byte
                    // frame.
                    if (count >= 7)
                        return 9 + buf[6];
                    return 0;
                case MbProtocol.FcReportServerId:
                case MbProtocol.FcReadDeviceId:
                case MbProtocol.FcExControl:
                case MbProtocol.FcExConfig:
                case MbProtocol.FcExFileLoad:
                case MbProtocol.FcExFileSave:
                case MbProtocol.FcExFileRead:
                case MbProtocol.FcExFileWrite:
                case MbProtocol.FcExOpPorts:
                    // The length is 4 plus the byte at index 2, so 6 there yields 10. With fewer
                    // than 4 bytes buffered, the fallback window is used instead.
                    if (count >= 4)
                        return 4 + buf[2];
                    return FallbackWindow(count);
                default:
                    break;
            }

            // An unknown code with the high bit set and at least 5 bytes is taken as a 5-byte
            // exception frame: station, code, exception code and CRC.
            if (excLookup) return 5;
            return FallbackWindow(count);
        }

        /// <summary>兜底截取窗口：返回 min(count, 64)。</summary>
        private static int FallbackWindow(int count)
        {
            return count > 64 ? 64 : count;
        }

        /// <summary>
        /// 处理一帧收到的 RTU 请求，返回应答帧（不需要应答时返回 null）。
        /// 空闲轮询/校验失败/非当前从站的帧一律忽略。
        /// </summary>
        public static byte[] Handle(byte[] frame, int length, byte slaveId,
                                    PlcMemory memory, MbCpuState cpu,
                                    out MbRequestInfo info, Action<string> log)
        {
            // info is created before any check, so callers always receive a non-null object even
            // when the reply is null.
            info = new MbRequestInfo();
            if (frame == null || length < MbProtocol.RtuFrameMin) return null;
            byte fc = frame[1];
            bool isKnown = IsKnownFunction(fc);
            // For FcReadDeviceId, FcExControl and FcExConfig, frames of 8 bytes or more go to
            // Build without a CRC check. All other frames must pass MbCrc16.Check.
            bool skipCrc = (fc == MbProtocol.FcReadDeviceId
                            || fc == MbProtocol.FcExControl || fc == MbProtocol.FcExConfig)
                           && length >= 8;
            if (!skipCrc && !MbCrc16.Check(frame, length))
            {
                // Only CRC failures on known codes are logged, so line noise with a random
                // function byte stays silent.
                if (isKnown && log != null)
                    log(string.Format("<<< 已知指令 FC={0:X2} CRC错 {1} 字节（已忽略）", fc, length));
                return null;
            }
            return Build(frame, length, slaveId, memory, cpu, info, log);
        }

        /// <summary>构建应答 PDU 并追加 CRC。</summary>
        private static byte[] Build(byte[] frame, int length, byte slaveId,
                                     PlcMemory memory, MbCpuState cpu,
                                     MbRequestInfo info, Action<string> log)
        {
            byte station = frame[0];
            byte fc = frame[1];
            // IsRead and IsWrite are set before the station and range checks, so they describe the
            // request even when it ends in an exception or gets no reply.
            info.IsRead = fc == MbProtocol.FcReadCoils || fc == MbProtocol.FcReadDiscrete
                          || fc == MbProtocol.FcReadHolding || fc == MbProtocol.FcReadInput;
            info.IsWrite = fc == MbProtocol.FcWriteSingleCoil || fc == MbProtocol.FcWriteSingleRegister
                          || fc == MbProtocol.FcWriteMultipleCoils || fc == MbProtocol.FcWriteMultipleRegisters;

            bool isKnown = IsKnownFunction(fc);
            // Station 0 is accepted as well as the configured slaveId. Replies from BuildPdu and
            // Echo carry slaveId, not the station byte of the request.
            bool isStation = station == slaveId || station == 0;
            // The unknown-code test runs before the station test. An unknown code with the high
            // bit set is answered with an illegal-function exception whatever station it names,
            // while other unknown codes get no reply.
            if (!isKnown)
            {
                if (log != null && isStation)
                    log(string.Format("<<< 未识别功能码 FC={0:X2} 站号 {1} 数据 {2}",
                                      fc, station, MbHex.Dump(frame, length)));
                // 异常类功能码回非法功能异常
                if ((fc & 0x80) != 0)
                {
                    info.Exception = MbProtocol.ExceptionIllegalFunction;
                    return BuildException(slaveId, fc, MbProtocol.ExceptionIllegalFunction);
                }
                return null;
            }
            if (!isStation)
            {
                if (log != null)
                    log(string.Format("<<< 站号不符：请求 {0}，本设备 {1}", station, slaveId));
                return null;
            }

            // 文件类指令：仿真器不支持，统一回异常应答。
            if (fc == MbProtocol.FcExFileLoad || fc == MbProtocol.FcExFileSave
                || fc == MbProtocol.FcExFileRead || fc == MbProtocol.FcExFileWrite)
            {
                info.Exception = MbProtocol.ExceptionIllegalFunction;
                return BuildException(slaveId, fc, MbProtocol.ExceptionIllegalFunction);
            }

            // 设备特殊指令
            if (fc == MbProtocol.FcExControl)
            {
                // Extension control, config and port frames are handed, with the CPU state, to
                // MbStConfig or MbStScreenConfig. A null from them means no reply, and only a
                // non-null reply sets info.Exception to 0.
                byte[] rsp = MbStConfig.HandleControl(frame, length, cpu);
                if (rsp != null) info.Exception = 0;
                return rsp;
            }
            if (fc == MbProtocol.FcExConfig)
            {
                byte[] rsp = MbStScreenConfig.HandleConfig(frame, length, cpu);
                if (rsp != null) info.Exception = 0;
                return rsp;
            }
            if (fc == MbProtocol.FcExOpPorts)
            {
                byte[] rsp = MbStScreenConfig.HandleOpPorts(frame, length, cpu);
                if (rsp != null) info.Exception = 0;
                return rsp;
            }

            if (fc == MbProtocol.FcReportServerId)
            {
                // The reply data echoes the station byte of the request, followed by two fixed
                // bytes.
                byte[] data = { station, 0xFF, 0x20 };
                return BuildPdu(slaveId, fc, data);
            }
            if (fc == MbProtocol.FcReadDeviceId)
            {
                // 设备本机设置（设备类型与参数）
                byte dt = length >= 5 ? frame[4] : (byte)0x00;
                // This request changes CPU settings and is never answered. Index 4 picks the
                // device type: index 1 for DeviceTypeStc8a8h2, 0 otherwise. Index 5 is the setting
                // for that type. With 9 or more bytes, the value at index 8 is stored under the
                // address in indexes 6 and 7.
                int typeIdx = dt == MbProtocol.DeviceTypeStc8a8h2 ? 1 : 0;
                if (length >= 6)
                    cpu.SetStDeviceType(typeIdx, frame[5]);
                if (length >= 9)
                {
                    int si = MbDiwen.Slot(dt);
                    // Unlike the Modbus fields below, this address is low byte first: bytes 34 12
                    // give 0x1234.
                    int addr = frame[6] | (frame[7] << 8);
                    int idx = MbDiwen.DeviceConfigIndex(addr);
                    cpu.SetDwDeviceConfig(si, idx, frame[8]);
                }
                return null;                                 // 无应答
            }

            switch (fc)
            {
                case MbProtocol.FcReadCoils:
                case MbProtocol.FcReadDiscrete:
                {
                    byte area = fc == MbProtocol.FcReadCoils ? PlcMemory.AreaCoil : PlcMemory.AreaDiscrete;
                    // Address and quantity are big-endian, so 00 10 00 0A reads 10 points starting
                    // at address 16.
                    int addr = (frame[2] << 8) | frame[3];
                    int num = (frame[4] << 8) | frame[5];
                    if (num < 1 || !memory.CheckRange(area, addr, num))
                        return Error(station, fc, MbProtocol.ExceptionIllegalAddress, info, log);
                    // The data takes one byte per 8 points, rounded up, so 10 points need (10 + 7)
                    // >> 3 = 2 bytes.
                    int byteCount = ((num + 7) >> 3) & 0xFF;   // PDU 中占 1 字节（最大 255）
                    byte[] data = new byte[1 + byteCount];
                    // The new array starts zeroed, and TryReadBitsPacked relies on that because it
                    // only sets bits.
                    if (!TryReadBitsPacked(area, addr, num, data, 1, memory))
                        return Error(station, fc, MbProtocol.ExceptionIllegalAddress, info, log);
                    info.Address = addr;
                    info.PointCount = num;
                    data[0] = (byte)byteCount;
                    return BuildPdu(slaveId, fc, data);
                }
                case MbProtocol.FcWriteSingleCoil:
                {
                    int addr = (frame[2] << 8) | frame[3];
                    // Only FF 00 switches the coil on; every other value pattern, not just 00 00,
                    // writes off.
                    bool val = frame[4] == 0xFF && frame[5] == 0x00;
                    info.Address = addr;
                    info.PointCount = 1;
                    if (!memory.TryWriteBits(PlcMemory.AreaCoil, addr, new bool[] { val }))
                        return Error(station, fc, MbProtocol.ExceptionIllegalAddress, info, log);
                    if (log != null)
                        log(string.Format("写线圈 0x1{0:X4}={1}", addr, val ? 1 : 0));
                    // The reply repeats the address and value of the request, with a new CRC.
                    return Echo(slaveId, fc, frame, length);
                }
                case MbProtocol.FcWriteMultipleCoils:
                {
                    int addr = (frame[2] << 8) | frame[3];
                    int num = (frame[4] << 8) | frame[5];
                    int byteCount = length >= 7 ? frame[6] : -1;
                    // The byte count must equal the packed size, and the frame must hold that many
                    // bytes. 10 coils need byte count 2 and a frame of at least 9 + 2 = 11 bytes.
                    // Any mismatch is answered as an illegal-address exception.
                    if (num < 1 || byteCount != ((num + 7) >> 3) || 9 + byteCount > length
                        || !memory.CheckRange(PlcMemory.AreaCoil, addr, num))
                        return Error(station, fc, MbProtocol.ExceptionIllegalAddress, info, log);
                    bool[] bits = new bool[num];
                    // Coil i comes from byte 7 + i/8, bit i%8, LSB first, so coil 9 is bit 1 of
                    // byte 8.
                    for (int i = 0; i < num; i++)
                        bits[i] = ((frame[7 + (i >> 3)] >> (i & 7)) & 0x01) == 0x01;
                    info.Address = addr;
                    info.PointCount = num;
                    if (!memory.TryWriteBits(PlcMemory.AreaCoil, addr, bits))
                        return Error(station, fc, MbProtocol.ExceptionIllegalAddress, info, log);
                    if (log != null)
                        log(string.Format("写线圈 0x1{0:X4}×{1}", addr, num));
                    return Echo(slaveId, fc, frame, length);
                }
                case MbProtocol.FcReadHolding:
                case MbProtocol.FcReadInput:
                {
                    byte area = fc == MbProtocol.FcReadHolding ? PlcMemory.AreaHolding : PlcMemory.AreaInput;
                    int addr = (frame[2] << 8) | frame[3];
                    int num = (frame[4] << 8) | frame[5];
                    // The port-mapping check runs before the range check, and either failure is
                    // answered as illegal address.
                    if (!cpu.CheckPortMapping(area, addr, num))
                        return ExceptionRsp(station, fc, MbProtocol.ExceptionIllegalAddress, info, log);
                    if (num < 1 || !memory.CheckRange(area, addr, num))
                        return ExceptionRsp(station, fc, MbProtocol.ExceptionIllegalAddress, info, log);
                    byte[] data = new byte[1 + num * 2];
                    for (int i = 0; i < num; i++)
                    {
                        // Each word is read raw, passed through ApplyPortMapping, then stored high
                        // byte first. 3 registers give 7 data bytes, with a leading byte count of
                        // 6.
                        int v = cpu.ApplyPortMapping(area, addr + i, memory.GetWord(area, addr + i));
                        data[1 + i * 2] = (byte)((v >> 8) & 0xFF);
                        data[2 + i * 2] = (byte)(v & 0xFF);
                    }
                    info.Address = addr;
                    info.PointCount = num;
                    data[0] = (byte)(num * 2);
                    return BuildPdu(slaveId, fc, data);
                }
                case MbProtocol.FcWriteSingleRegister:
                {
                    int addr = (frame[2] << 8) | frame[3];
                    ushort val = (ushort)((frame[4] << 8) | frame[5]);
                    info.Address = addr;
                    info.PointCount = 1;
                    // A single-register write stores the value as received, without
                    // ResolveWriteValue or ExecuteTriggers.
                    if (!memory.TryWriteWords(PlcMemory.AreaHolding, addr, new [] { val }))
                        return ExceptionRsp(station, fc, MbProtocol.ExceptionIllegalAddress, info, log);
                    if (log != null)
                        log(string.Format("写保持寄存器 4{0:X4}={1}", addr, val));
                    return Echo(slaveId, fc, frame, length);
                }
                case MbProtocol.FcWriteMultipleRegisters:
                {
                    int addr = (frame[2] << 8) | frame[3];
                    int num = (frame[4] << 8) | frame[5];
                    int byteCount = frame[6];
                    // The byte count must be exactly twice the quantity and must fit inside the
                    // frame, so 3 registers need byte count 6 and at least 15 bytes.
                    if (num < 1 || byteCount != num * 2 || 9 + byteCount > length
                        || !memory.CheckRange(PlcMemory.AreaHolding, addr, num))
                        return ExceptionRsp(station, fc, MbProtocol.ExceptionIllegalAddress, info, log);
                    ushort[] vals = new ushort[num];
                    for (int i = 0; i < num; i++)
                    {
                        int v = (frame[7 + i * 2] << 8) | frame[8 + i * 2];
                        // ResolveWriteValue may replace each incoming value before anything is
                        // stored. All words then go in through one TryWriteWords call, so a range
                        // failure writes nothing.
                        vals[i] = cpu.ResolveWriteValue(PlcMemory.AreaHolding, addr + i, (ushort)v);
                    }
                    info.Address = addr;
                    info.PointCount = num;
                    if (!memory.TryWriteWords(PlcMemory.AreaHolding, addr, vals))
                        return ExceptionRsp(station, fc, MbProtocol.ExceptionIllegalAddress, info, log);
                    // Triggers run only after a successful write, over the inclusive range
                    // addr..addr+num-1, so 3 registers at 100 cover 100..102.
                    cpu.ExecuteTriggers(addr, addr + num - 1);
                    if (log != null)
                        log(string.Format("写保持寄存器 4{0:X4}×{1}", addr, num));
                    // The reply is 8 bytes and carries only the 4 address and quantity bytes of
                    // the request.
                    return Echo(slaveId, fc, frame, length, 8, 4);
                }
                default:
                    if ((fc & 0x80) != 0)                   // 未知的异常功能码
                    {
                        info.Exception = MbProtocol.ExceptionIllegalFunction;
                        return BuildException(slaveId, fc, MbProtocol.ExceptionIllegalFunction);
                    }
                    return ExceptionRsp(station, fc, MbProtocol.ExceptionIllegalFunction, info, log);
            }
        }

        /// <summary>功能码集内的判定：不属于集合的响应帧会被丢弃，避免对乱码帧回 01 异常而漏识别。</summary>
        private static bool IsKnownFunction(byte fc)
        {
            // The set matches the codes TryExtractFrame sizes explicitly. Handle uses it to decide
            // whether a CRC failure is logged, and Build uses it to decide whether a frame is
            // processed at all.
            switch (fc)
            {
                case MbProtocol.FcReadCoils:
                case MbProtocol.FcReadDiscrete:
                case MbProtocol.FcWriteSingleCoil:
                case MbProtocol.FcWriteMultipleCoils:
                case MbProtocol.FcReadHolding:
                case MbProtocol.FcReadInput:
                case MbProtocol.FcWriteSingleRegister:
                case MbProtocol.FcWriteMultipleRegisters:
                case MbProtocol.FcReportServerId:
                case MbProtocol.FcReadDeviceId:
                case MbProtocol.FcExControl:
                case MbProtocol.FcExConfig:
                case MbProtocol.FcExFileLoad:
                case MbProtocol.FcExFileSave:
                case MbProtocol.FcExFileRead:
                case MbProtocol.FcExFileWrite:
                case MbProtocol.FcExOpPorts:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>逐位读取线圈/离散量并打包为字节。</summary>
        private static bool TryReadBitsPacked(byte area, int addr, int num, byte[] data, int offset, PlcMemory memory)
        {
            for (int i = 0; i < num; i++)
            {
                if (!memory.CheckRange(area, addr + i / 8, 1)) return false;
                // Point i is ORed into byte offset + i/8 at bit i%8, so point 10 sets bit 2 of the
                // second data byte.
                if (memory.GetBit(area, addr + i)) data[offset + i / 8] |= (byte)(1 << (i % 8));
            }
            return true;
        }

        /// <summary>回显帧：写操作应答回送请求 PDU 中的地址与数量。
        /// echoLength 为回显总字节数（含 CRC）；want 为从请求 PDU 复制的字节数。</summary>
        private static byte[] Echo(byte slaveId, byte fc, byte[] frame, int length)
        {
            return Echo(slaveId, fc, frame, length, 8, 6);
        }

        private static byte[] Echo(byte slaveId, byte fc, byte[] frame, int length,
                                   int echoLength, int want)
        {
            byte[] rsp = new byte[echoLength];
            // Copying starts at index 2 and stops at the end of the request. With the defaults, 6
            // bytes are copied, but the CRC then overwrites the last two, leaving 4 request bytes
            // in the reply.
            for (int i = 0; i < want && i + 2 < length; i++)      // PDU 从 idx 2 开始
                rsp[2 + i] = frame[2 + i];
            rsp[0] = slaveId;
            rsp[1] = fc;
            MbCrc16.Append(rsp, echoLength - 2);
            return rsp;
        }

        private static byte[] BuildPdu(byte slaveId, byte fc, byte[] data)
        {
            // The layout is slaveId, function code, data, then two CRC bytes, so 3 data bytes give
            // a 7-byte reply.
            byte[] rsp = new byte[2 + data.Length + 2];
            rsp[0] = slaveId;
            rsp[1] = fc;
            Buffer.BlockCopy(data, 0, rsp, 2, data.Length);
            MbCrc16.Append(rsp, rsp.Length - 2);
            return rsp;
        }

        private static byte[] BuildException(byte slaveId, byte fc, byte exceptionCode)
        {
            byte[] rsp = new byte[5];
            rsp[0] = slaveId;
            // The high bit marks the reply as an exception, so function 03 becomes 83. The 5 bytes
            // are station, code, exception code and CRC.
            rsp[1] = (byte)(fc | 0x80);
            rsp[2] = exceptionCode;
            MbCrc16.Append(rsp, 3);
            return rsp;
        }

        /// <summary>返回异常响应并记录异常码到 info。</summary>
        private static byte[] ExceptionRsp(byte station, byte fc, byte exceptionCode,
                                           MbRequestInfo info, Action<string> log)
        {
            // The code is recorded in info before the reply is built, and the reply is addressed
            // with the station byte of the request.
            info.Exception = exceptionCode;
            return BuildException(station, fc, exceptionCode);
        }

        private static byte[] Error(byte station, byte fc, byte exceptionCode, MbRequestInfo info, Action<string> log)
        {
            return ExceptionRsp(station, fc, exceptionCode, info, log);
        }
    }
}
