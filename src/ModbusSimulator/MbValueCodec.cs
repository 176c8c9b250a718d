/*
 * Turns the bytes behind a PLC memory address into display text for a chosen data type, and parses
 * edited text back into those bytes. Read and Write move byteCount*8 bits starting at the
 * address's bit offset, and pass multi-byte numeric and bit-pattern values through ApplyWordOrder,
 * which rearranges bytes by an explicit order or by the shared static WordOrder. Numbers are
 * decoded big-endian from the reordered buffer, and strings use the shared StringEncoding unless
 * an encoding is passed in. ToggleBit reads a value, reorders it, flips one displayed bit and
 * reorders it back before writing, while FormatNumber clamps a double to a type's range for
 * display.
 */
using System;
using System.Globalization;
using System.Text;

namespace zenrelin.ModbusSimulator
{
    public static class MbValueCodec
    {
        /// <summary>
        /// The invariant culture keeps '.' as the decimal separator and drops group separators in
        /// all parsing and formatting, whatever the machine's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// 字符串类型数据使用的编码，默认 UTF-8（与窗口的默认选项一致）。
        /// </summary>
        public static Encoding StringEncoding { get; set; } = Encoding.UTF8;

        /// <summary>默认字序，未显式指定字序时使用，默认 ABCD。</summary>
        public static MbWordOrder WordOrder { get; set; } = MbWordOrder.ABCD;

        /// <summary>
        /// Names the settings offer (UTF-8 or UTF8, GBK, GB2312, Unicode, ASCII) select that
        /// encoding; null, unknown names, or a failed lookup all fall back to ASCII.
        /// </summary>
        public static Encoding ParseStringEncoding(string name)
        {
            if (string.Equals(name, "UTF8", StringComparison.OrdinalIgnoreCase)) name = "UTF-8";
            try { return Encoding.GetEncoding(name); } catch { return Encoding.ASCII; }
        }

        /// <summary>
        /// An explicit order passed by the caller wins; null defers to the static WordOrder
        /// setting.
        /// </summary>
        private static MbWordOrder Order(MbWordOrder? explicitOrder)
        {
            return explicitOrder ?? WordOrder;
        }

        /// <summary>
        /// 字序转换（原始寄存器字节序 → 项内字按 order 重排）。ABCD 原样返回；
        /// 奇数长度只转换前面的偶数字节部分，剩余字节不在结果中。
        /// </summary>
        private static byte[] ApplyWordOrder(byte[] source, MbWordOrder order)
        {
            // Buffers of two bytes or fewer come back as the same array, so a 16-bit Word or Int
            // is never reordered, not even by BADC.
            if (source == null || source.Length <= 2 || order == MbWordOrder.ABCD)
            {
                return source;
            }
            // For an odd length such as 5, evenEnd is 4, so the result array drops the last byte
            // and callers' length checks may then return "-".
            int evenEnd = source.Length - (source.Length % 2);
            byte[] result = new byte[evenEnd];
            switch (order)
            {
                // Reverses every byte: 01 02 03 04 becomes 04 03 02 01.
                case MbWordOrder.DCBA:
                    for (int i = 0; i < evenEnd; i++)
                    {
                        result[i] = source[evenEnd - 1 - i];
                    }
                    break;
                // Reverses the order of the 16-bit words but keeps the bytes inside each: 01 02 03
                // 04 becomes 03 04 01 02.
                case MbWordOrder.CDAB:
                {
                    int words = evenEnd / 2;
                    for (int i = 0; i < words; i++)
                    {
                        int from = (words - 1 - i) * 2;
                        result[i * 2] = source[from];
                        result[i * 2 + 1] = source[from + 1];
                    }
                    break;
                }
                // Swaps the two bytes inside each word: 01 02 03 04 becomes 02 01 04 03. For even
                // lengths each of the three orders undoes itself when applied twice, which
                // ToggleBit relies on.
                case MbWordOrder.BADC:
                    for (int i = 0; i < evenEnd / 2; i++)
                    {
                        result[i * 2] = source[i * 2 + 1];
                        result[i * 2 + 1] = source[i * 2];
                    }
                    break;
                default:
                    return source;
            }
            return result;
        }

        /// <summary>
        /// 读取指定地址为当前数据类型的显示文本。
        /// stringLength = 字符串总字节数；stringPerRegister = 每字符占1个寄存器（取字节0）, 否则紧凑。
        /// wordOrder 为 null 时用 WordOrder。
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string Read(zenrelin.MbCore.PlcMemory mem, MbAddress addr, MbDataType type, int stringLength, bool stringPerRegister,
            Encoding encoding = null, MbWordOrder? wordOrder = null)
        {
            if (mem == null || addr == null) return "";
            byte area = addr.Area;

            // Bool reads a single bit at BitAddress and skips the byte path below.
            if (type == MbDataType.Bool)
            {
                return mem.GetBit(area, addr.BitAddress) ? "TRUE" : "FALSE";
            }

            // 非 Bool 类型不能读取位区。
            if (zenrelin.MbCore.MbDevices.IsBitArea(area)) return "";

            int byteCount = MbDataTypes.ByteCount(type, stringLength);
            if (byteCount <= 0) return "";
            byte[] raw = new byte[byteCount];
            if (!mem.Read(area, 0, addr.BitAddress, byteCount * 8, raw)) return "";
            // Byte, SByte, Char, String and Hex read from raw, in memory order; the other types
            // read from buf, the word-ordered copy.
            byte[] buf = ApplyWordOrder(raw, Order(wordOrder));

            switch (type)
            {
                case MbDataType.Byte: return raw[0].ToString(Inv);
                case MbDataType.SByte: return ((sbyte)raw[0]).ToString(Inv);
                // Big-endian decode: bytes 12 34 give 4660 as Word; bytes FF FE give -2 as Int.
                case MbDataType.Word: return ((ushort)((buf[0] << 8) | buf[1])).ToString(Inv);
                case MbDataType.Int: return ((short)((buf[0] << 8) | buf[1])).ToString(Inv);
                case MbDataType.DWord:
                    // buf may be shorter than byteCount after ApplyWordOrder trims an odd byte, so
                    // each wide type checks its length and shows "-".
                    if (buf.Length < 4) return "-";
                    return (((uint)buf[0] << 24) | ((uint)buf[1] << 16) | ((uint)buf[2] << 8) | buf[3]).ToString(Inv);
                case MbDataType.DInt:
                    if (buf.Length < 4) return "-";
                    return ToInt32Be(buf).ToString(Inv);
                case MbDataType.Int64:
                    if (buf.Length < 8) return "-";
                    return ToInt64Be(buf).ToString(Inv);
                case MbDataType.UInt64:
                    if (buf.Length < 8) return "-";
                    return ToUInt64Be(buf).ToString(Inv);
                case MbDataType.Real:
                    if (buf.Length < 4) return "-";
                    // BitConverter reads in host byte order, little-endian on Windows, so the four
                    // big-endian bytes are reversed first: 3F 80 00 00 reads as 1. "R" gives text
                    // that parses back to the same float.
                    return BitConverter.ToSingle(Reverse(buf, 4), 0).ToString("R", Inv);
                case MbDataType.LReal:
                    if (buf.Length < 8) return "-";
                    return BitConverter.ToDouble(Reverse(buf, 8), 0).ToString("R", Inv);
                // The byte is taken directly as a UTF-16 code point, so 0x41 shows "A" and bytes
                // above 0x7F map to Latin-1 characters.
                case MbDataType.Char: return ((char)raw[0]).ToString();
                case MbDataType.String:
                {
                    Encoding enc = encoding ?? StringEncoding;
                    if (!stringPerRegister)
                    {
                        // Compact strings pack two characters per register; trailing NUL and space
                        // padding is trimmed.
                        return enc.GetString(raw).TrimEnd('\0', ' ');
                    }
                    // In per-register mode only even-index bytes are kept: raw 41 00 42 00 decodes
                    // as "AB".
                    byte[] firstBytes = new byte[raw.Length / 2];
                    for (int i = 0; i < firstBytes.Length; i++) firstBytes[i] = raw[i * 2];
                    return enc.GetString(firstBytes).TrimEnd('\0', ' ');
                }
                // BitConverter.ToString gives "12-34"; the dashes become spaces, giving "12 34".
                case MbDataType.Hex: return BitConverter.ToString(raw).Replace("-", " ");
                case MbDataType.Binary: return FormatBinary(buf);
                default: return "-";
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool Write(zenrelin.MbCore.PlcMemory mem, MbAddress addr, MbDataType type, int stringLength, bool stringPerRegister,
            string text, Encoding encoding = null, MbWordOrder? wordOrder = null)
        {
            if (mem == null || addr == null) return false;
            byte area = addr.Area;
            string s = text ?? "";

            if (type == MbDataType.Bool)
            {
                // Only "1", "true" in any letter case, or the character 真 switch the bit on; any
                // other text, including empty, clears it.
                bool on = string.Equals(s, "1", StringComparison.OrdinalIgnoreCase)
                          || s == "\u771F"   // 真
                          || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
                mem.SetBit(area, addr.BitAddress, on);
                return true;
            }
            if (zenrelin.MbCore.MbDevices.IsBitArea(area)) return false;

            int byteCount = MbDataTypes.ByteCount(type, stringLength);
            if (byteCount <= 0) return false;
            byte[] buf = new byte[byteCount];
            switch (type)
            {
                // Text that fails to parse writes 0. Byte, SByte, Word, Int and DWord clamp
                // out-of-range values, so Byte "300" writes 255 and Int "40000" writes 32767. Word
                // and DWord parse as unsigned, so "-5" fails and writes 0.
                case MbDataType.Byte: buf[0] = ParseByte(s); break;
                case MbDataType.SByte: buf[0] = (byte)ParseSByte(s); break;
                case MbDataType.Word: { ushort v = ParseUInt16(s); buf[0] = (byte)(v >> 8); buf[1] = (byte)(v & 0xFF); break; }
                case MbDataType.Int: { short v = ParseInt16(s); buf[0] = (byte)((v >> 8) & 0xFF); buf[1] = (byte)(v & 0xFF); break; }
                case MbDataType.DWord: { uint v = ParseUInt32(s); buf[0] = (byte)(v >> 24); buf[1] = (byte)(v >> 16); buf[2] = (byte)(v >> 8); buf[3] = (byte)(v & 0xFF); break; }
                case MbDataType.DInt: { int v = ParseInt32(s); buf[0] = (byte)((v >> 24) & 0xFF); buf[1] = (byte)((v >> 16) & 0xFF); buf[2] = (byte)((v >> 8) & 0xFF); buf[3] = (byte)(v & 0xFF); break; }
                case MbDataType.Int64:
                case MbDataType.UInt64:
                {
                    // Int64 is cast to ulong bit for bit, so -1 writes eight FF bytes. The loop
                    // puts the low byte in buf[7], which is big-endian order.
                    ulong v = type == MbDataType.Int64 ? (ulong)ParseInt64(s) : ParseUInt64(s);
                    for (int i = 0; i < 8; i++) buf[7 - i] = (byte)(v >> (8 * i));
                    break;
                }
                case MbDataType.Real:
                {
                    float f; if (!float.TryParse(s, NumberStyles.Float, Inv, out f)) f = 0f;
                    // GetBytes returns host order; reversing it gives the big-endian layout that
                    // Read expects, and Read reverses it back.
                    Array.Copy(Reverse(BitConverter.GetBytes(f), 4), 0, buf, 0, Math.Min(4, buf.Length));
                    break;
                }
                case MbDataType.LReal:
                {
                    double d; if (!double.TryParse(s, NumberStyles.Float, Inv, out d)) d = 0;
                    Array.Copy(Reverse(BitConverter.GetBytes(d), 8), 0, buf, 0, Math.Min(8, buf.Length));
                    break;
                }
                // The char is cast to a byte, which keeps only its low 8 bits.
                case MbDataType.Char: buf[0] = s.Length > 0 ? (byte)s[0] : (byte)0; break;
                case MbDataType.String:
                {
                    Encoding enc = encoding ?? StringEncoding;
                    byte[] bytes = enc.GetBytes(s);
                    if (!stringPerRegister)
                    {
                        // Text longer than the area is cut off; shorter text leaves the rest of
                        // buf at zero, which Read trims away as padding.
                        Array.Copy(bytes, 0, buf, 0, Math.Min(bytes.Length, buf.Length));
                    }
                    else
                    {
                        // Byte i goes to buf[2i] and the odd bytes stay zero. The loop stops once
                        // a whole register no longer fits, so with 6 bytes at most 3 characters
                        // are written.
                        for (int i = 0; i < bytes.Length && (i * 2 + 1) < buf.Length; i++) buf[i * 2] = bytes[i];
                    }
                    break;
                }
                case MbDataType.Hex:
                {
                    byte[] hx = zenrelin.MbCore.MbHex.Parse(s);
                    if (hx == null) return false;
                    // Hex input shorter than the area leaves the remaining bytes zero; longer
                    // input is cut off.
                    Array.Copy(hx, 0, buf, 0, Math.Min(hx.Length, buf.Length));
                    break;
                }
                case MbDataType.Binary:
                {
                    // ParseBinary rejects any bit count that is not exactly byteCount*8, so
                    // partial patterns fail the write instead of padding.
                    byte[] bin = ParseBinary(s, byteCount);
                    if (bin == null) return false;
                    Array.Copy(bin, 0, buf, 0, Math.Min(bin.Length, buf.Length));
                    break;
                }
            }
            // These types match the ones Read decodes through the word-ordered buffer, so each
            // writes back in the order it was displayed. Byte, SByte, Char, String and Hex are
            // written in memory order.
            bool wordOp = type == MbDataType.Word || type == MbDataType.Int || type == MbDataType.DWord || type == MbDataType.DInt
                          || type == MbDataType.Int64 || type == MbDataType.UInt64 || type == MbDataType.Real || type == MbDataType.LReal
                          || type == MbDataType.Binary;
            return mem.Write(area, 0, addr.BitAddress, byteCount * 8, wordOp ? ApplyWordOrder(buf, Order(wordOrder)) : buf);
        }

        /// <summary>
        /// 翻转数值中指定显示位置的一个二进制位。
        /// wordOrder 语义同 Read/Write。
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool ToggleBit(zenrelin.MbCore.PlcMemory mem, MbAddress addr, MbDataType type, int stringLength, int displayBit, MbWordOrder? wordOrder = null)
        {
            if (mem == null || addr == null || zenrelin.MbCore.MbDevices.IsBitArea(addr.Area)) return false;
            int byteCount = MbDataTypes.ByteCount(type, stringLength);
            // Single-byte values are rejected, and displayBit must fall inside the value's bits.
            if (byteCount < 2 || displayBit < 0 || displayBit >= byteCount * 8) return false;
            byte[] buf = new byte[byteCount];
            if (!mem.Read(addr.Area, 0, addr.BitAddress, byteCount * 8, buf)) return false;
            byte[] logical = ApplyWordOrder(buf, Order(wordOrder));
            // Bit numbers count from the leftmost digit of FormatBinary's text. For displayBit 10,
            // that is byte 1 with mask 1 << (7 - 2) = 0x20.
            logical[displayBit / 8] ^= (byte)(1 << (7 - (displayBit & 7)));
            // Applying the same order again restores memory order, so only the chosen bit changes
            // in memory.
            return mem.Write(addr.Area, 0, addr.BitAddress, byteCount * 8, ApplyWordOrder(logical, Order(wordOrder)));
        }

        /// <summary>把一个 double 按数据类型限幅并格式化成字符串。</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string FormatNumber(MbDataType type, double value)
        {
            // NaN and infinities are shown as 0 rather than as text that the parsers would reject.
            if (double.IsNaN(value) || double.IsInfinity(value)) value = 0;
            if (type == MbDataType.Bool) return value >= 0.5 ? "1" : "0";
            if (type == MbDataType.Real || type == MbDataType.LReal)
            {
                return value.ToString("R", Inv);
            }
            // Rounds half away from zero, so 2.5 becomes 3 and -2.5 becomes -3, then clamps to the
            // type's range. Types not listed here get the rounded value held within ±9e18, which
            // keeps the cast to long in range.
            long l = (long)Math.Round(Math.Max(-9e18, Math.Min(9e18, value)), MidpointRounding.AwayFromZero);
            if (type == MbDataType.SByte) l = Math.Max(sbyte.MinValue, Math.Min(sbyte.MaxValue, l));
            if (type == MbDataType.Byte) l = Math.Max(0, Math.Min(255, l));
            if (type == MbDataType.Word) l = Math.Max(0, Math.Min(65535, l));
            if (type == MbDataType.Int) l = Math.Max(short.MinValue, Math.Min(short.MaxValue, l));
            if (type == MbDataType.DWord) return ((uint)Math.Max(0, Math.Min(uint.MaxValue, l))).ToString(Inv);
            if (type == MbDataType.DInt) return ((int)Math.Max(int.MinValue, Math.Min(int.MaxValue, l))).ToString(Inv);
            // The 64-bit types clamp the unrounded double directly rather than the rounded long.
            if (type == MbDataType.UInt64) return (value >= ulong.MaxValue ? ulong.MaxValue : (ulong)Math.Max(0d, value)).ToString(Inv);
            if (type == MbDataType.Int64) return (value >= long.MaxValue ? long.MaxValue : (long)Math.Max(long.MinValue, value)).ToString(Inv);
            return l.ToString(Inv);
        }

        // ---- 辅助 ----
        private static int ToInt32Be(byte[] b) { return (b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3]; }
        private static long ToInt64Be(byte[] b) { long v = 0; for (int i = 0; i < 8; i++) v = (v << 8) | b[i]; return v; }
        private static ulong ToUInt64Be(byte[] b) { ulong v = 0; for (int i = 0; i < 8; i++) v = (v << 8) | b[i]; return v; }
        /// <summary>
        /// Returns a new array holding the first count bytes in reverse, leaving source untouched.
        /// </summary>
        private static byte[] Reverse(byte[] source, int count)
        {
            byte[] r = new byte[count];
            for (int i = 0; i < count; i++) r[i] = source[count - 1 - i];
            return r;
        }

        /// <summary>
        /// Each byte is shown most significant bit first, in groups of 8 separated by spaces: bytes
        /// A5 01 give "10100101 00000001".
        /// </summary>
        private static string FormatBinary(byte[] buf)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < buf.Length; i++)
            {
                if (i > 0) sb.Append(' ');
                for (int bit = 7; bit >= 0; bit--)
                {
                    sb.Append((buf[i] & (1 << bit)) != 0 ? '1' : '0');
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// 解析用户输入的位图文本（如 "0110 1000" 或 "01101000"），忽略空格、制表符和下划线，
        /// 二进制解析，得到精确的字节数组。必须恰好产生 byteCount 字节。
        /// </summary>
        private static byte[] ParseBinary(string s, int byteCount)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            string t = s.Trim();
            // An optional "0b" prefix is dropped before the digits are scanned.
            if (t.StartsWith("0b", StringComparison.OrdinalIgnoreCase)) t = t.Substring(2);
            StringBuilder bits = new StringBuilder();
            foreach (char c in t)
            {
                if (c == '0' || c == '1') bits.Append(c);
                else if (c != ' ' && c != '\t' && c != '_') return null;
            }
            if (bits.Length != byteCount * 8) return null;
            byte[] result = new byte[byteCount];
            for (int i = 0; i < result.Length; i++)
            {
                for (int b = 0; b < 8; b++)
                {
                    // The first digit of each group of 8 is bit 7, matching FormatBinary:
                    // "0b1010_0101" with byteCount 1 gives 0xA5.
                    if (bits[i * 8 + b] == '1') result[i] |= (byte)(1 << (7 - b));
                }
            }
            return result;
        }

        private static byte ParseByte(string s)
        {
            int v; if (!int.TryParse(s, NumberStyles.Integer, Inv, out v)) return 0; return (byte)Math.Max(0, Math.Min(255, v));
        }
        private static sbyte ParseSByte(string s)
        {
            int v; if (!int.TryParse(s, NumberStyles.Integer, Inv, out v)) return 0; return (sbyte)Math.Max(sbyte.MinValue, Math.Min(sbyte.MaxValue, v));
        }
        private static ushort ParseUInt16(string s)
        {
            ulong v; if (!ulong.TryParse(s, NumberStyles.Integer, Inv, out v)) return 0; return (ushort)Math.Min(ushort.MaxValue, v);
        }
        private static short ParseInt16(string s)
        {
            int v; if (!int.TryParse(s, NumberStyles.Integer, Inv, out v)) return 0; return (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, v));
        }
        private static uint ParseUInt32(string s)
        {
            ulong v; if (!ulong.TryParse(s, NumberStyles.Integer, Inv, out v)) return 0; return (uint)Math.Min(uint.MaxValue, v);
        }
        private static int ParseInt32(string s)
        {
            // Values outside the int range fail TryParse and write 0 rather than being clamped,
            // and the same holds for the 64-bit parsers below.
            int v; if (!int.TryParse(s, NumberStyles.Integer, Inv, out v)) return 0; return v;
        }
        private static long ParseInt64(string s)
        {
            long v; if (!long.TryParse(s, NumberStyles.Integer, Inv, out v)) return 0; return v;
        }
        private static ulong ParseUInt64(string s)
        {
            ulong v; if (!ulong.TryParse(s, NumberStyles.Integer, Inv, out v)) return 0; return v;
        }
    }
}
