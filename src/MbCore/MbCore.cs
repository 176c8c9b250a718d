/*
 * Declares the link mode and simulated controller model enumerations that the communication code
 * shares.
 */
using System.Net.Sockets;
using System.IO.Ports;

// =============================================
// Modbus仿真器 - 通讯核心（TCP/RTU over TCP/RS485 串口）
// =============================================

namespace zenrelin.MbCore
{
    public enum MbLinkMode { TcpOnly, RtuOverTcp, SerialRtu, All }  // 仿真模式：TCP、RTU over TCP、RS485串口（含同时启动）
    /// <summary>
    /// The explicit values 0 to 3 keep each model's number fixed even if the members are reordered.
    /// </summary>
    public enum SimPlcType { Compact = 0, Standard = 1, Extended = 2, Full = 3 } // PLC型号：compact/standard/extended/full=紧凑/标准/加强/高级
}
