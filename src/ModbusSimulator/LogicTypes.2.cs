/*
 * Connects the script language's variable types to the memory codec. It maps LogicVarType to
 * MbDataType and to keyword names, infers a type from an address's area, and builds a key that
 * identifies a variable's storage. All script values travel as double. Format therefore clamps
 * them to each integer type's range before printing, Display gives a shorter form, and Parse turns
 * initial-value text into a double, accepting true/false as 1/0.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Windows.Forms;
using zenrelin.MbCore;

namespace zenrelin.ModbusSimulator
{
    internal static class LogicTypes
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // ================= 类型 =================

        public static MbDataType ToDataType(LogicVarType t)
        {
            // A one-to-one mapping; an unhandled enum value throws.
            switch (t)
            {
                case LogicVarType.Bool: return MbDataType.Bool;
                case LogicVarType.SByte: return MbDataType.SByte;  //8*1
                case LogicVarType.Byte: return MbDataType.Byte;  //8*1
                case LogicVarType.Int16: return MbDataType.Int16;
                case LogicVarType.UInt16: return MbDataType.UInt16;
                case LogicVarType.Int32: return MbDataType.Int32;
                case LogicVarType.UInt32: return MbDataType.UInt32;
                case LogicVarType.Int64: return MbDataType.Int64;
                case LogicVarType.UInt64: return MbDataType.UInt64;
                case LogicVarType.Float32: return MbDataType.Float32;
                case LogicVarType.Float64: return MbDataType.Float64;
                case LogicVarType.String: return MbDataType.String;
                case LogicVarType.BinaryTable: return MbDataType.BinaryTable;
                default: throw new Exception("未知类型: " + t);
            }
        }

        public static string Name(LogicVarType t)
        {
            // The names match the keywords that TryParse accepts, so Name and TryParse round-trip;
            // an unknown value throws with a help text listing the types.
            switch (t)
            {
                case LogicVarType.Bool: return "BOOL";
                case LogicVarType.SByte: return "SBYTE";
                case LogicVarType.Byte: return "BYTE";
                case LogicVarType.Int16: return "INT16";
                case LogicVarType.UInt16: return "UINT16";
                case LogicVarType.Int32: return "INT32";
                case LogicVarType.UInt32: return "UINT32";
                case LogicVarType.Int64: return "INT64";
                case LogicVarType.UInt64: return "UINT64";
                case LogicVarType.Float32: return "FLOAT32";
                case LogicVarType.Float64: return "FLOAT64";
                case LogicVarType.String: return "STRING";
                case LogicVarType.BinaryTable: return "BINARY";
                default: throw new Exception(
                        "数据类型未知: " + t + ",请检查脚本!" + "\r\n" +
                " 支持数据类型 \r\n" +
                " BOOL: ON 或者 1 /OFF 或者 0\r\n" +
                " SBYTE: 8bit Signed Integer\r\n" +
                " BYTE: 8bit Unsigned Integer\r\n" +
                " INT16: 16bit Signed Integer\r\n" +
                " UINT16: 16bit Unsigned Integer\r\n" +
                " INT32: 32bit Signed Integer\r\n" +
                " UINT32: 32bit Unsigned Integer\r\n" +
                " INT64: 64bit Signed Integer\r\n" +
                " UINT64: 64bit Unsigned Integer\r\n" +
                " FLOAT32: 32bit Floating-point\r\n" +
                " FLOAT64: 64bit Floating-point\r\n" +
                " STRING: ASCII String\r\n" +
                " BINARY: 8bit BINARY Table \r\n" +
                " BIT: 1/0 \r\n");
        }
            }


        public static bool TryParse(string text, out LogicVarType t)
        {
            // Case-insensitive through ToUpperInvariant; a null text throws
            // NullReferenceException.
            switch (text.ToUpperInvariant())
            {
                case "BOOL": t = LogicVarType.Bool; return true;
                case "BYTE": t = LogicVarType.Byte; return true;
                case "SBYTE": t = LogicVarType.SByte; return true;
                case "INT16": t = LogicVarType.Int16; return true;
                case "UINT16": t = LogicVarType.UInt16; return true;
                case "INT32": t = LogicVarType.Int32; return true;
                case "UINT32": t = LogicVarType.UInt32; return true;
                case "INT64": t = LogicVarType.Int64; return true;
                case "UINT64": t = LogicVarType.UInt64; return true;
                case "FLOAT32": t = LogicVarType.Float32; return true;
                case "FLOAT64": t = LogicVarType.Float64; return true;
                case "STRING": t = LogicVarType.String; return true;
                case "BINARY": t = LogicVarType.BinaryTable; return true;
            }

            // On failure, t is set to Int32 so that the out parameter is assigned, but false is
            // returned.
            t = LogicVarType.Int32;
            return false;
        }


        // ================= 地址类型推断 =================

        public static LogicVarType Infer(MbAddress a)
        {
            // Bit areas infer Bool, and all byte areas infer Byte even for word or dword prefixes,
            // because those collapse to the same byte-area code. Any other area, such as VMemory,
            // throws.
            switch (a.Area)
            {
                case MemoryArea.MBits:
                case MemoryArea.IBits:
                case MemoryArea.QBits:
                case MemoryArea.DBBits:
                    return LogicVarType.Bool;

                case MemoryArea.MBytes:  // word  支持加入 dword Access
                case MemoryArea.IBytes:
                case MemoryArea.QBytes:
                case MemoryArea.DBBytes:
                    return LogicVarType.Byte;

                default:
                    throw new Exception("地址类型未知: " + a.ToDisplay() + "  头两个bit :" 
                        + a.Area.ToString("X4") + ".");
            }
        }
    

            // ================= VAR Key =================

            public static string Key(MbAddress a)
        {
            // Joins the area code, DB number and byte offset with '|'. BitIndex is not included,
            // so two bit addresses in the same area and byte produce the same key.
            return a.Area + "|" + a.DbNumber + "|" + a.ByteOffset;
        }

        // ================= 显示格式 =================

        public static string Format(LogicVarType t, double v)
        {
            // Integer types are clamped and then converted to the target type. For example,
            // Int16 with 40000 is clamped to 32767 and shown as "32767".
            switch (t)
            {
                case LogicVarType.Bool:
                    return v != 0 ? "true" : "false";

                case LogicVarType.SByte:
                    return sbyte.Parse( ClampInt(v, sbyte.MinValue,sbyte.MaxValue).ToString(Inv)).ToString();

                case LogicVarType.Byte:
                    // Byte returns the clamped double's text directly, without parsing it back.
                    return Clamp(v, byte.MinValue, byte.MaxValue).ToString(Inv);

                case LogicVarType.Int16:
                    return short.Parse(ClampInt(v, short.MinValue,short.MaxValue).ToString(Inv)).ToString();

                case LogicVarType.UInt16:
                    return ushort.Parse(ClampInt(v,  ushort.MinValue, ushort.MaxValue).ToString(Inv)).ToString();

                case LogicVarType.Int32:
                    return int.Parse(ClampInt(v, int.MinValue, int.MaxValue).ToString(Inv)).ToString();

                case LogicVarType.UInt32:
                    return uint.Parse(ClampInt(v,uint.MinValue, uint.MaxValue).ToString(Inv)).ToString();

                case LogicVarType.Int64:
                    return v >= long.MaxValue ? long.MaxValue.ToString() : ((long)ClampInt(v, long.MinValue, long.MaxValue)).ToString();

                case LogicVarType.UInt64:
                    return v >= ulong.MaxValue ? ulong.MaxValue.ToString() : ((ulong)ClampInt(v, ulong.MinValue, ulong.MaxValue)).ToString();

                case LogicVarType.Float32:
                case LogicVarType.Float64:
                    // Rounded to three decimals first, so 2.71828 shows as 2.718.
                    return double.Parse(v.ToString("0.###", Inv), Inv).ToString();

                default:
                    return v.ToString("0.###", Inv);
            }
        }

        /// <summary>
        /// A NaN passes through unchanged, because both comparisons with NaN are false.
        /// </summary>
        private static double Clamp(double v, double lo, double hi)
        {
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }

        private static double ClampInt(double v, double lo, double hi)
        {
            // NaN counts as 0, and any fraction is dropped toward zero.
            return double.IsNaN(v) ? 0 : Math.Truncate(Clamp(v, lo, hi));
        }








        // ================= 解析 =================

        public static double Parse(string text)
        {
            // All spaces are removed first, so "1 000" parses as 1000. Only the exact spellings
            // true/TRUE and false/FALSE are recognized as booleans.
            string s = text.Replace(" ", "");

            if (s == "true" || s == "TRUE")
                return 1;

            if (s == "false" || s == "FALSE")
                return 0;

            double v;
            if (double.TryParse(s, NumberStyles.Float, Inv, out v))
                return v;

            // Any text that is neither a boolean keyword nor an invariant-culture number ends here
            // with a plain Exception.
            throw new Exception("初始值无法转换为数值! " +
                                "\r\nVAR 初始值非法价值：支持 M0.1 / MW100 / MD100 / I0.0 / Q0.0 / IW0 / QW0 / DB1.DBX0.0 / DB1.DBW100 / DB1.DBD200 !!!");
        }

        /// <summary>
        /// Unlike Format, this does no clamping or type parsing; Bool becomes true/false, and
        /// everything else is shown with at most three decimals.
        /// </summary>
        public static string Display(LogicVarType t, double v)
        {
            if (t == LogicVarType.Bool)
                return v != 0 ? "true" : "false";

            return v.ToString("0.###", Inv);
        }
    }
}
