/*
 * Declares the value formats, register word orders, simulated value rules, logic editor kinds and
 * JSON output options that the simulator shares.
 */
using System;

// =============================================
// ModbusSimulator - 核心 Modbus 仿真器定义
// =============================================

namespace zenrelin.ModbusSimulator
{
    // ---- 枚举类型 ----

    public enum MbDataType
    {
        Bool, Byte, SByte, Word, Int, DWord, DInt, Real, LReal,
        Char, String, Hex, Int64, UInt64, Binary
    }

    /// <summary>
    /// Big and Little are aliases of ABCD and CDAB, so DCBA gets 2 and BADC gets 3.
    /// </summary>
    public enum MbWordOrder { ABCD, Big = ABCD, CDAB, Little = CDAB, DCBA, BADC }

    public enum SimRuleKind { Fixed, Random, Sine, Ramp, Toggle, Noise, None }

    internal enum StTokenKind { End, Ident, Address, Number, String, Keyword, Symbol }

    /// <summary>
    /// Numbering differs from MbDataType: Word is 2 here but 3 there, so casting between the two by
    /// number changes the type.
    /// </summary>
    internal enum LogicVarType { Bool, Byte, Word, Int, DInt, Real, UInt, DWord, LReal }

    internal enum LadderCoilKind { Coil, Set, Reset }

    internal enum LadderContactKind { None, NormallyOpen, NormallyClosed }

}
