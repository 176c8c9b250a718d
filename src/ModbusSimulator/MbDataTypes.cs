/*
 * Maps word orders and register data types to stored indices, labels and sizes. MbWordOrders turns
 * a stored index 0 to 3 into a word-order enum and its label, and falls back to ABCD for anything
 * unknown. MbDataTypes gives each data type a display name, a byte size, a numeric flag and a
 * short label that can embed a length. It also gives a register count rounded up to whole 16-bit
 * registers. RegisterTypeEntry stores an address, type, length and order index, and recomputes its
 * register count from MbDataTypes on each read.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using zenrelin.MbCore;

namespace zenrelin.ModbusSimulator
{
    /// <summary>
    /// 多寄存器顺序的注册表：存储序号与内部枚举的一一映射集中在此。
    /// </summary>
    public static class MbWordOrders
    {
        /// <summary>存储序号对应的字顺序排列。</summary>
        public static readonly MbWordOrder[] Values =
            new[] { MbWordOrder.ABCD, MbWordOrder.DCBA, MbWordOrder.CDAB, MbWordOrder.BADC };

        /// <summary>
        /// Parallel to Values: the label at an index names the order stored at the same index, and
        /// NameOf relies on this.
        /// </summary>
        public static readonly string[] Names = new[] { "ABCD", "DCBA", "CDAB", "BADC" };

        /// <summary>枚举转存储序号，未找到时返回 0。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int IndexOf(MbWordOrder order)
        {
            for (int i = 0; i < Values.Length; i++)
            {
                if (Values[i] == order)
                {
                    return i;
                }
            }

            // An order missing from the table maps to index 0, which is ABCD, so saving never
            // produces an out-of-range index.
            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static MbWordOrder At(int index)
        {
            // An out-of-range stored index such as -1 or 4 loads as ABCD instead of throwing.
            return (index < 0 || index >= Values.Length) ? MbWordOrder.ABCD : Values[index];
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string NameOf(MbWordOrder order)
        {
            int i = IndexOf(order);
            // An unknown order yields "ABCD" through the fallback to 0 in IndexOf.
            return Names[i];
        }
    }

    /// <summary>
    /// Names is indexed by the integer value of MbDataType, and the size helpers feed
    /// RegisterTypeEntry.RegisterCount.
    /// </summary>
    public static class MbDataTypes
    {
        /// <summary>界面显示名（保持顺序 = 枚举值）。</summary>
        public static readonly string[] Names = new[]
        {
            "位 bool", "字节 byte", "短整型 SByte",
            "无符号整型 Word", "整型 Int16",
            "双字 DWord/UDInt", "双整 DInt",
            "浮点 Float/Real", "双浮点 Double/LReal",
            "字符 char", "字符串 String", "十六进制 Hex",
            "长整 Int64", "64位整数 UInt64", "二进制 Binary"
        };

        /// <summary>默认寄存器类型。</summary>
        public const MbDataType DefaultRegisterType = MbDataType.Word;

        /// <summary>界面显示名。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Name(MbDataType type)
        {
            int i = (int)type;
            // Values outside the table display as the first entry, "位 bool", rather than throwing.
            return (i < 0 || i >= Names.Length) ? "位 bool" : Names[i];
        }

        /// <summary>
        /// 数据类型占用的字节数。bool 类型按 1 字节计；
        /// 字符串 / 二进制 / 十六进制按给定长度计。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int ByteCount(MbDataType type, int stringLength)
        {
            switch (type)
            {
                case MbDataType.Bool: return 1;
                case MbDataType.Byte: return 1;
                case MbDataType.SByte: return 1;
                case MbDataType.Char: return 1;
                case MbDataType.Word: return 2;
                case MbDataType.Int: return 2;
                case MbDataType.Real: return 4;
                case MbDataType.DWord: return 4;
                case MbDataType.DInt: return 4;
                case MbDataType.LReal: return 8;
                case MbDataType.Int64: return 8;
                case MbDataType.UInt64: return 8;
                // Binary is sized from its length but never below 2 bytes, one full register, so
                // length 0 gives 2 bytes.
                case MbDataType.Binary: return Math.Max(2, stringLength); // 最少 2 字节
                // String and Hex take their length in bytes with a floor of 1, so length 0 gives 1
                // byte.
                case MbDataType.String: return Math.Max(1, stringLength);
                case MbDataType.Hex: return Math.Max(1, stringLength);
                // Any unlisted value counts as 1 byte.
                default: return 1;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int RegisterCount(MbDataType type, int stringLength)
        {
            // Odd byte counts round up: a 5-byte String uses (5+1)/2 = 3 registers, a 1-byte Bool
            // or Byte uses 1, and an 8-byte LReal uses 4.
            int bytes = ByteCount(type, stringLength);
            // 一律向上取整到寄存器边界
            return Math.Max(1, (bytes + 1) / 2);
        }

        /// <summary>是否为数值类型（字符串、十六进制、字符、二进制除外）。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsNumeric(MbDataType type)
        {
            // Bool, Byte, SByte and every integer and floating type count as numeric; only these
            // four text-like or raw types are excluded.
            return type != MbDataType.String && type != MbDataType.Hex
                && type != MbDataType.Char && type != MbDataType.Binary;
        }

        /// <summary>简短标签（用于监视/变量名）。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ShortName(MbDataType type, int length)
        {
            switch (type)
            {
                case MbDataType.Word: return "Word";
                case MbDataType.Int: return "Int";
                case MbDataType.DWord: return "DWord";
                case MbDataType.DInt: return "DInt";
                case MbDataType.Real: return "Real";
                case MbDataType.UInt64: return "UInt64";
                case MbDataType.Int64: return "Int64";
                case MbDataType.LReal: return "LReal";
                // The length is embedded in the label, so String with length 16 gives "Str16";
                // Binary converts its byte length to bits, so length 2 gives "Bin16".
                case MbDataType.String: return "Str" + length.ToString(CultureInfo.InvariantCulture);
                case MbDataType.Binary: return "Bin" + (length * 8).ToString(CultureInfo.InvariantCulture);
                case MbDataType.Bool: return "Bool";
                case MbDataType.Byte: return "Byte";
                case MbDataType.SByte: return "SByte";
                case MbDataType.Char: return "Char";
                case MbDataType.Hex: return "Hex" + length.ToString(CultureInfo.InvariantCulture);
                // Unknown values are labelled "Word", matching the default register type.
                default: return "Word";
            }
        }
    }

    /// <summary>单个地址+类型条目。</summary>
    public sealed class RegisterTypeEntry
    {
        public int Address { get; set; }

        public MbDataType DataType { get; set; }          // 数据类型

        public int Length { get; set; }                   // 字符/二进制长度；数值类型为 1

        /// <summary>
        /// Stored as an index for MbWordOrders, whose At maps any value outside 0 to 3 to ABCD.
        /// </summary>
        public int Order { get; set; }                    // 多寄存器字顺序 0..3

        public int RegisterCount
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return MbDataTypes.RegisterCount(DataType, Length); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public RegisterTypeEntry()
        {
            Address = 0;
            DataType = MbDataType.Word;                   // = MbDataTypes.DefaultRegisterType
            Length = 1;
            Order = 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public RegisterTypeEntry(int address, MbDataType type, int length, int order)
        {
            Address = address;
            DataType = type;
            Length = length;
            Order = order;
        }
    }
}
