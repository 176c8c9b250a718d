/*
 * Turns one Modbus-TCP request PDU into a reply PDU and fills an MbRequestInfo for the event log.
 * Handle rejects empty PDUs and function codes with the high bit set, then dispatches by function
 * code to read, write and mask-write handlers that work on the shared PlcMemory; any other code
 * ends in Fail. Fail builds the two-byte exception reply and records the code in EndCode, while
 * FillAddress records area, start address and point count. MbCpuState only holds a run flag for
 * display.
 */
namespace zenrelin.MbCore
{
    /// <summary>
    /// 单条 Modbus 请求的解析结果，供主窗口在事件日志里显示。
    /// </summary>
    public sealed class MbRequestInfo
    {
        public string Function = string.Empty;
        public string Address = string.Empty;
        public int Points;
        public ushort EndCode;
        public bool IsError;

        /// <summary>
        /// Filled through FillAddress, which sets BitIndex to -1 for a start address with no bit
        /// position.
        /// </summary>
        public byte AreaCode;
        public int WordAddress;
        public int BitIndex;
        public bool IsRead;
    }

    /// <summary>
    /// CPU 动作状态。 Modbus 没有 RUN /停止命令，这里只保留一个人为
    /// 切换开关，供界面展示与记录。
    /// </summary>
    public sealed class MbCpuState
    {
        public string ModelText = "HV1C30R-A";
        public bool IsRunning;

        /// <summary>
        /// Derived from IsRunning on every read, so it never needs a separate update.
        /// </summary>
        public string ModeText
        {
            get { return IsRunning ? "运行" : "停止"; }
        }
    }

    /// <summary>
    /// Modbus-TCP 协议核心。
    ///
    /// MBAP 报文头固定为 7 字节：2 字节事务标识、2 字节协议标识
    /// （恒为 0）、2 字节长度（之后字节数含单元标识与 PDU）、
    /// 1 字节单元标识。PDU 首字节为功能码，覆盖 01/02/03/04 读、
    /// 05/06/15/16 写，以及掩码写 22。
    ///
    /// 报文逐字节按位操作，不依赖字节序换算库。
    /// </summary>
    public static partial class MbProtocol
    {
        public const byte FuncReadCoils = 0x01;
        public const byte FuncReadDiscrete = 0x02;
        public const byte FuncReadHolding = 0x03;
        public const byte FuncReadInput = 0x04;
        public const byte FuncWriteSingleCoil = 0x05;
        public const byte FuncWriteSingleRegister = 0x06;
        public const byte FuncWriteMultipleCoils = 0x0F;
        public const byte FuncWriteMultipleRegisters = 0x10;
        public const byte FuncMaskWriteRegister = 0x16;

        public const byte ExcIllegalFunction = 0x01;
        public const byte ExcIllegalDataAddress = 0x02;
        public const byte ExcIllegalDataValue = 0x03;
        public const byte ExcSlaveDeviceFailure = 0x04;

        // EndCode 复用的业务状态码。
        public const ushort EndNormal = 0x0000;
        /// <summary>
        /// These values line up with the exception codes, for example EndAreaError 0x0002 equals
        /// ExcIllegalDataAddress, so EndCode can carry the same value Fail sends.
        /// </summary>
        public const ushort EndNotSupport = 0x0001;
        public const ushort EndOutOfRange = 0x0003;
        public const ushort EndBadParams = 0x0003;
        public const ushort EndAreaError = 0x0002;

        public const int MbapHeaderLength = 7;
        public const int MaxFrameLength = 300;
        public const ushort MbapProtocolId = 0;

        /// <summary>
        /// 处理一条请求报文，返回可直接发送的应答报文。
        /// pdu 是去除 MBAP 头后的报文，func 取其首字节。
        /// info 给出本条请求的诊断信息。
        /// </summary>
        public static byte[] Handle(byte[] pdu, PlcMemory memory, MbCpuState cpu, byte slaveId, out MbRequestInfo info)
        {
            info = new MbRequestInfo();

            // An empty PDU gets the reply bytes 0x80 0x00.
            if (pdu.Length < 1) return Fail(info, 0, 0, "报文过短");

            byte func = pdu[0];
            info.Function = CommandName(func);

            if ((func & 0x80) != 0)
            {
                // A request that already carries the exception bit, for example 0x83, is answered
                // 0x83 0x01.
                return Fail(info, func, ExcIllegalFunction, "异常功能码");
            }

            switch (func)
            {
                case FuncReadCoils:
                case FuncReadDiscrete:
                    return ReadBits(pdu, memory, AreaOfFunction(func), info);

                case FuncReadHolding:
                case FuncReadInput:
                    return ReadRegs(pdu, memory, AreaOfFunction(func), info);

                case FuncWriteSingleCoil:
                    return WriteSingleCoil(pdu, memory, info);

                case FuncWriteSingleRegister:
                    return WriteSingleRegister(pdu, memory, info);

                case FuncWriteMultipleCoils:
                    return WriteMultipleCoils(pdu, memory, info);

                case FuncWriteMultipleRegisters:
                    return WriteMultipleRegisters(pdu, memory, info);

                case FuncMaskWriteRegister:
                    return MaskWrite(pdu, memory, info);
            }

            // An unsupported code such as 0x2B is answered 0xAB 0x01.
            return Fail(info, func, ExcIllegalFunction, "未知功能码 " + func.ToString("X2"));
        }

        #region 失败应答

        /// <summary>
        /// 生成异常应答，格式遵循 Modbus 异常应答帧：功能码最高位
        /// 置 1，后跟异常码。
        /// </summary>
        private static byte[] Fail(MbRequestInfo info, byte func, ushort code, string reason)
        {
            info.EndCode = code;
            info.IsError = code != EndNormal;
            // Points is reset to 0 even if FillAddress already set it, so error entries log no
            // point count.
            info.Points = 0;

            // Only the low byte of code is sent; for function 0x03 with code 0x02 the reply is
            // 0x83 0x02.
            return new byte[]
            {
                (byte)((func & 0x7F) | 0x80),
                (byte)(code & 0xFF)
            };
        }

        #endregion

        /// <summary>
        /// 记录请求的区域、起始地址与点数，
        /// 供主窗口的事件日志使用。
        /// </summary>
        private static void FillAddress(
            MbRequestInfo info, byte area, int addr, int qty)
        {
            info.AreaCode = area;
            info.WordAddress = addr;
            info.BitIndex = -1;
            info.Points = qty;
        }
    }
}
