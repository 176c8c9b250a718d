/*
 * Converts between editor text and memory bytes for each MbDataType. Integer values are composed
 * most significant byte first (ABCD) and then passed through ApplyWordOrder, which swaps the bytes
 * inside each 2-byte pair when CDAB is selected. Because that swap undoes itself, the same
 * function serves both reading and writing. Read fetches bytes from PlcMemory through Mrw or MrwN
 * and formats them with invariant culture. Write parses text, builds the byte array and stores it.
 * ToggleBit reads a value, flips one bit in the ordered view and writes it back. The static
 * StringEncoding and WordOrder act as shared defaults for every call that does not pass its own.
 */
using zenrelin.MbCore;
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace zenrelin.ModbusSimulator
{
    /// <summary>多字数值字节序。由「设置」窗口统一管理，所有地址类型同一规则。</summary>
    public enum MbWordOrder
    {
        /// <summary>高字节序 (ABCD)：MSB 在最前，与 S7 内部布局一致。</summary>
        ABCD,
        /// <summary>低字节序 (CDAB)：16 位交换，LSB 在最前。</summary>
        CDAB,
    }

    /// <summary>
    /// 把编辑区文本 &lt;-&gt; 寄存器（memory）字节互转。
    ///
    /// ========== 文本 ↔ 存储格式约定（Text row） ==========
    ///   INT16   Text("123") -&gt; [0x00,0x7B]
    ///   UINT16  Text("65535")            -&gt; [0xFF,0xFF]
    ///   INT32   Text("-100000")            -&gt; [0xFF,0xFE,0x79,0x60]
    ///   UINT32  Text("4000000000")   -&gt; [0xEE,0x6B,0x28,0x00]
    ///   INT64   Text(LONG) -&gt; 8字节
    ///   UINT64  Text(ULONG) -&gt; 8字节
    ///   FLOAT   Text(浮点) -&gt;  4 或 8 字节 Double）
    ///
    ///   INT8   Text("-19") ⇄ [0xED]             
    ///   UINT8  Text("255") ⇄ [0xFF]       
    ///
    ///   BINARY 每次读取均返回 8 个 bit："00000101,10010101,01011111,00000000"

    ///   字符串 使用 指定编码转码； 
    ///   字符串长度 &gt; MaxStringByte 或者<1，返回 "###无效数据###" 占位符表示该地址的数据存储区超界 <注: 带 <#.> 操作符的地址除外>
    ///   字符串按 Raw Byte 写入/读取,不足部分 补 0x00
    ///
    ///   BIT 是 1/0. 只能在 M区 / I 区(输入) /O 区(输出) /DB区!!
    ///   字节存储区 Bit1~Bit8  顺序映射至 Bit0~Bit7， 并补足 Bit位值到一个Byte
    ///   
    ///  
    /// </summary>
    public static class MbValueCodec
    {
        /// <summary>
        /// Shared by all callers; a non-null encoding argument to Read or Write overrides it for
        /// that call.
        /// </summary>
        public static Encoding StringEncoding { get; set; }

        /// <summary>
        /// Used whenever a caller passes a null wordOrder.
        /// </summary>
        public static MbWordOrder WordOrder { get; set; }

        private static readonly CultureInfo
                                            Inv = CultureInfo.InvariantCulture;

        static MbValueCodec()
        {
            // On .NET Framework, Encoding.Default is the system ANSI code page.
            StringEncoding = Encoding.Default; 
            WordOrder = MbWordOrder.ABCD;
        }

        /// <summary>解析命令行字符串编码名，未知时返回 UTF-8。</summary>
        public static System.Text.Encoding ParseStringEncoding(string name)
        {
            // A null name is treated as empty, and the name is trimmed and lower-cased first, so "
            // UTF-8 " matches. UTF-8 is created without a byte order mark and is also the fallback
            // for unknown names.
            switch ((name ?? "").Trim().ToLowerInvariant())
            {
                case "utf-8":  return new System.Text.UTF8Encoding(false);
                case "utf-16": return System.Text.Encoding.Unicode;
                // Each name and its #-prefixed number select a code page through
                // Encoding.GetEncoding.
                case "#950":
                { return Encoding.GetEncoding(950); }
                case "gbk":
                case "gb2312":
                case "#936":
                { return Encoding.GetEncoding(936); }
                default: return new System.Text.UTF8Encoding(false);
            }
        }

        // ---------- 字节序 ----------
        private static MbWordOrder Order(MbWordOrder? explicitOrder)
        {
            return explicitOrder ?? WordOrder;
        }

        /// <summary>规范存储 (ABCD) -&gt; 显示顺序。</summary>
        private static byte[] ApplyWordOrder(byte[] source, MbWordOrder order)
        {
            // For ABCD or arrays shorter than 2, the same array instance is returned rather than a
            // copy.
            if (order == MbWordOrder.ABCD || source.Length < 2) return source;

            byte[] result = new byte[source.Length];
            // Swaps the two bytes of each pair. For example, [0x12,0x34,0x56,0x78] becomes
            // [0x34,0x12,0x78,0x56], and applying it again restores the input.
            for (int i = 0; i + 1 < source.Length; i += 2)
            {
                result[i]     = source[i + 1];
                result[i + 1] = source[i];
            }
            return result;
        }

        // ---------- 读取 ----------

        /// <summary>返回文本</summary>
        public static string Read(PlcMemory mem, MbAddress addr,MbDataType type, 
                                    int stringLength, bool stringPerRegister,
                                    Encoding encoding = null,
                                    MbWordOrder? wordOrder = null)
        {
            // Returns the MemoryArea.NoInitData placeholder instead of throwing when there is no
            // memory or address.
            if (mem == null || addr == null) return MemoryArea.NoInitData;
            Encoding encode = encoding ?? StringEncoding;
            MbWordOrder order = Order(wordOrder);

            // A bit-device address always reads one byte whatever the type, and any nonzero byte
            // is shown as "1".
            if(addr.IsBitDevice)
            {
                byte b0  = mem.Mrw(addr.Area, addr.ByteOffset, 1, false); // 字节码read 0/1
                return (b0 == 0) ? "0" : "1";
            }

            switch (type)
            {
                case MbDataType.Bool:
                {
                    byte b0  = mem.Mrw(addr.Area, addr.ByteOffset, 1, false); // 字节码read 0/1
                    return (b0 == 0) ? "0" : "1";
                }
                case MbDataType.SByte:
                {
                    byte b0  = mem.Mrw(addr.Area, addr.ByteOffset, 1, false); // 字节码read sb
                    return unchecked((sbyte)b0).ToString(Inv);
        
                }
                case MbDataType.Byte:
                {
                    byte b0 = mem.Mrw(addr.Area, addr.ByteOffset, 1, false);  // 字节码read b
                    return b0.ToString(Inv);
                }

                case MbDataType.Int16:
                {
                    byte[] b = mem.MrwN(addr.Area, addr.ByteOffset, 2, false,false);
                    byte[] view = ApplyWordOrder(b, order);
                    // The first byte of the view is the high byte. For example, view [0xFF,0x85]
                    // gives 0xFF85, which casts to short -123.
                    short v  = (short)((view[0] << 8) | view[1]);          // WordOrder
                    return v.ToString(Inv);
                }

                case MbDataType.UInt16:
                {
                    byte[] b = mem.MrwN(addr.Area, addr.ByteOffset, 2, false,false);
                    byte[] view = ApplyWordOrder(b, order);
                    ushort v = (ushort)((view[0] << 8) | view[1]);
                    return v.ToString(Inv);
                }

                case MbDataType.Int32:
                {
                    byte[] b = mem.MrwN(addr.Area, addr.ByteOffset, 4, false,false);
                    byte[] view = ApplyWordOrder(b, order);
                    return ToInt32Be(view).ToString(Inv);
                }

                case MbDataType.UInt32:
                {
                    byte[] b = mem.MrwN(addr.Area, addr.ByteOffset, 4, false,false);
                    byte[] view = ApplyWordOrder(b, order);
                    // Reuses the signed assembly and reinterprets the bits. For example,
                    // [0xEE,0x6B,0x28,0x00] gives int -294967296, which as uint is 4000000000.
                    uint v = (uint)ToInt32Be(view);
                    return v.ToString(Inv);
                }

                case MbDataType.Int64:
                {
                    byte[] b = mem.MrwN(addr.Area, addr.ByteOffset, 8, false,false);
                    byte[] view = ApplyWordOrder(b, order);
                    return ToInt64Be(view).ToString(Inv);
                }

                case MbDataType.UInt64:
                {
                    byte[] b = mem.MrwN(addr.Area, addr.ByteOffset, 8, false,false);
                    byte[] view = ApplyWordOrder(b, order);
                    return ToUInt64Be(view).ToString(Inv);
                }

                case MbDataType.Float32:
                {
                    byte[] b = mem.MrwN(addr.Area, addr.ByteOffset, 4, false,false);
                    byte[] view = ApplyWordOrder(b, order);
                    // Float bytes are kept most significant first like the integer cases, so on a
                    // little-endian machine they are reversed around BitConverter, both here and
                    // in Write, and a value written here reads back the same. "0.###" keeps at
                    // most three decimals, so 1.23456 shows as "1.235".
                    return BitConverter.ToSingle(BitConverter.IsLittleEndian ? Reverse(view, 4) : view, 0).ToString("0.###", Inv);
                }

                case MbDataType.Float64:
                {
                    byte[] b = mem.MrwN(addr.Area, addr.ByteOffset, 8, false,false);
                    byte[] view = ApplyWordOrder(b, order);
                    return BitConverter.ToDouble(BitConverter.IsLittleEndian ? Reverse(view, 8) : view, 0).ToString("0.###", Inv);
                }

                case MbDataType.String:
                {
                    // Reads exactly stringLength bytes. Trailing NUL characters are trimmed, so
                    // the zero padding added by Write does not appear in the text.
                    int n = stringLength;
                    int bytes = n;
                    byte[] b = mem.MrwN(addr.Area, addr.ByteOffset, bytes, false,false);
                    if (b == null)
                        return MemoryArea.NoInitData;

                    string s1 = encode.GetString(b);

                    return s1.TrimEnd((char)0);
                }

                case MbDataType.BinaryTable:
                {
                    // Reads one byte and shows its bits most significant first.
                    byte[] b = mem.MrwN(addr.Area, addr.ByteOffset, 1, false,false);
                    if (b == null) return MemoryArea.NoInitData;
                    if (b.Length < 1) return MemoryArea.InvalidData;
                    return FormatBinary(b);
                }
                // Unsupported types give null here, while Write returns false for them.
                default:
                    return null;
            }
        }

        /// <summary>把编辑区文本写入寄存器。</summary>
        public static bool Write(PlcMemory mem, MbAddress addr,MbDataType type, 
                                        int stringLength, bool stringPerRegister,
                                        string text,
                                        Encoding encoding =null,
                                        MbWordOrder? wordOrder = null)
        {
            if (mem  == null || addr == null)
            {
                return false;
            }
            Encoding encode = encoding ?? StringEncoding; ;
            MbWordOrder order = Order(wordOrder);
            // A null text becomes empty and surrounding spaces are trimmed before parsing.
            string s = (text ?? "").Trim();

            if (addr.IsBitDevice)
            {
                // Only "1" or "true" in any case stores 1; every other text stores 0.
                mem.Mrw(addr.Area, addr.ByteOffset, 1, false, false,
                        (byte)((s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase)) ? 1 : 0));
                return true;
            }
            switch (type)
            {
                case MbDataType.Bool:
                {
                    byte v = (s == "1" ||
                              s.Equals("true", StringComparison.OrdinalIgnoreCase)) ? (byte)1 : (byte)0;
                    mem.Mrw(addr.Area, addr.ByteOffset, 1, false,false, v);
                    break;
                }
                
                case MbDataType.SByte:
                {
                    // The unchecked cast keeps the two's-complement bits, so "-19" is stored as
                    // 0xED.
                    byte[] b = new byte[] { unchecked((byte)ParseSByte(s))};
                    mem.Mrw(addr.Area, addr.ByteOffset, 1, false,false, b);
                    break;
                }

                case MbDataType.Byte:
                {
                    byte[] b = new byte[]{ ParseByte(s) };
                    mem.Mrw(addr.Area, addr.ByteOffset, 1, false,false,b);
                    break;
                }

                case MbDataType.Int16:
                {
                    // The Parse helpers throw on text that is invalid or out of range, and Write
                    // does not catch, so the exception reaches the caller. For example, "123"
                    // becomes [0x00,0x7B], or [0x7B,0x00] under CDAB.
                    int v = ParseInt16(s);
                    byte iByte = unchecked((byte)v);
                    byte[] temp   = new byte[]{ 
                                      unchecked((byte)(v >> 8)),iByte                                           
                                      };

                    byte[] canonical = ApplyWordOrder(temp, order);
                    mem.Mrw(addr.Area, addr.ByteOffset, 2, false,false, canonical);
                    break;
                }

                case MbDataType.UInt16:
                {
                    uint v = ParseUInt16(s);
                    byte vByte = unchecked((byte)v);
                    byte[] temp   = new byte[]{ 
                                      unchecked((byte)(v >> 8)),vByte                                            
                                      };
                    byte[] canonical = ApplyWordOrder(temp, order);
                    mem.Mrw(addr.Area, addr.ByteOffset, 2, false,false, canonical);
                    break;
                }

                case MbDataType.Int32:
                {
                    // For example, "-100000" becomes [0xFF,0xFE,0x79,0x60] in ABCD, and
                    // [0xFE,0xFF,0x60,0x79] under CDAB.
                    int v = ParseInt32(s);
                    byte iByte = unchecked((byte)v);

                    byte[] temp   = new byte[]{ 
                                        unchecked((byte)(v >> 24)),
                                        unchecked((byte)(v >> 16)),      
                                        unchecked((byte)(v >> 8)),iByte                                           
                                        };
                    byte[] canonical = ApplyWordOrder(temp, order);
                    mem.Mrw(addr.Area, addr.ByteOffset, 4, false,false, canonical);
                    break;
                }

                case MbDataType.UInt32:
                {
                    uint v = ParseUInt32(s);
                    byte vByte = unchecked((byte)v);
                    byte[] temp   = new byte[]{ 
                                          unchecked((byte)(v >> 24)),
                                          unchecked((byte)(v >> 16)),      
                                          unchecked((byte)(v >> 8)),vByte                                            
                                          };
                    byte[] canonical = ApplyWordOrder(temp, order);
                    mem.Mrw(addr.Area, addr.ByteOffset, 4, false,false, canonical);
                    break;
                }

                case MbDataType.Int64:
                {
                    // Shifts 56 down to 0 place the most significant byte first, matching what
                    // ToInt64Be expects on read.
                    long v = ParseInt64(s);
                    byte iByte = unchecked((byte)v);
                    byte[] temp   = {
                                unchecked((byte)(v >> 56)),
                                unchecked((byte)(v >> 48)),
                                unchecked((byte)(v >> 40)),
                                unchecked((byte)(v >> 32)),
                                unchecked((byte)(v >> 24)),
                                unchecked((byte)(v >> 16)),      
                                unchecked((byte)(v >> 8)),iByte 
                                  };
                    byte[] canonical = ApplyWordOrder(temp, order);
                    mem.Mrw(addr.Area, addr.ByteOffset, 8, false,false, canonical);
                    break;
                }

                case MbDataType.UInt64:
                {
                    ulong v           = ParseUInt64(s);
                    byte  vByte = unchecked((byte)v);
                    byte[] temp   = {
                                unchecked((byte)(v >> 56)),
                                unchecked((byte)(v >> 48)),
                                unchecked((byte)(v >> 40)),
                                unchecked((byte)(v >> 32)),
                                unchecked((byte)(v >> 24)),
                                unchecked((byte)(v >> 16)),      
                                unchecked((byte)(v >> 8)),vByte
                                  };
                    byte[] canonical = ApplyWordOrder(temp, order);
                    mem.Mrw(addr.Area, addr.ByteOffset, 8, false,false, canonical);
                    break;
                }

                case MbDataType.Float32:
                {
                    // Parsed with invariant culture, so the decimal separator must be '.'.
                    float v = float.Parse(s, Inv);
                    byte[] canonical = ApplyWordOrder(BitConverter.IsLittleEndian ? Reverse(BitConverter.GetBytes(v), 4) : BitConverter.GetBytes(v), order);
                    mem.Mrw(addr.Area, addr.ByteOffset, 4, false,false, canonical);
                    break;
                }

                case MbDataType.Float64:
                {
                    double v = double.Parse(s, Inv);
                    byte[] canonical = ApplyWordOrder(BitConverter.IsLittleEndian ? Reverse(BitConverter.GetBytes(v), 8) : BitConverter.GetBytes(v), order);
                    mem.Mrw(addr.Area, addr.ByteOffset, 8, false,false, canonical);
                    break;
                }
                case MbDataType.BinaryTable:
                {
                    // The text sets bits starting from the most significant bit of a single byte;
                    // see ParseBinary.
                    byte[] tmp = ParseBinary(s, byteCount: 1);
                    mem.Mrw(addr.Area, addr.ByteOffset, 1, false,false, tmp);
                    break;
                }

                case MbDataType.String:
                {
                    // The encoded text is cut or zero-padded to exactly stringLength bytes. For
                    // example, "AB" with length 4 in UTF-8 is stored as [0x41,0x42,0x00,0x00].
                    // Cutting can split a multi-byte character. This case writes through MWmrw,
                    // unlike the other cases.
                    int n = stringLength;
                    int bytes = n;

                    byte[] buf  = encode.GetBytes(s);
                    byte[] tmp  = new byte[bytes];
                    Array.Copy(buf, tmp, Math.Min(buf.Length, bytes));
                    mem.MWmrw(addr.Area, addr.ByteOffset, bytes, false,false, tmp);

                    break;
                }

                default:
                    return false;
            }
            return true;
        }

   /// <summary>
    /// 切换当前显示 BIT 的值。
    ///   - Binary Table（byte 模式）：在编辑区中直接改写 8bit 显示中的 displayBit；
    ///   - Integer 类型：据「字节序」算出低位字节内偏移 (lo)；异或第 lo 字节的第 displayBit 位；
    ///   - Float  类型：返回 false（浮点不支持位操作）。
    /// Returns false 表示该类型不支持此操作。
    /// </summary>
    public static bool ToggleBit(PlcMemory mem, MbAddress addr, MbDataType type, 
                                            int stringLength, int displayBit, 
                                            MbWordOrder? wordOrder = null)
        {
            // Bit-device addresses are refused because they hold a single 0/1 byte rather than a
            // multi-byte value.
            if (mem == null || addr == null || addr.IsBitDevice) return false;
            MbWordOrder order = wordOrder ?? WordOrder;
            // The width comes from MbDataTypes.ItemBytes, and a width of zero or less is refused.
            int width = MbDataTypes.ItemBytes(type, stringLength);
            if (width <= 0) return false;

            byte[] canonical = mem.MrwN(addr.Area, addr.ByteOffset, width, false,false);
            if (canonical == null) return false;

            byte[] view = ApplyWordOrder(canonical, order);

            // displayBit selects byte displayBit/8 of the ordered view and bit displayBit%8 inside
            // it. For example, displayBit 10 on an Int16 view [0x00,0x7B] flips mask 0x04 in byte
            // 1, giving [0x00,0x7F], so 123 becomes 127.
            int  byteIndex = displayBit / 8;
            int  mask      = 1 << (displayBit % 8);

            // Bits beyond the value's width are refused instead of indexing past the array.
            if (byteIndex >= view.Length) return false;
            
            view[byteIndex] ^= (byte)mask;

            // Applying the same word order again restores the stored layout before the write.
            byte[] newCanonical = ApplyWordOrder(view, order);
            mem.Mrw(addr.Area, addr.ByteOffset, width, false,false, newCanonical);
            return true;
        }
        
        /// <summary>数值格式化。</summary>
        public static string FormatNumber(MbDataType type, double value)
        {
            // Always formats with at most three decimals in invariant culture.
            return value.ToString("0.###", Inv);
        }

        private static int ToInt32Be(byte[] b)
        {
            // b[0] is the most significant byte; for example, [0x00,0x01,0x00,0x00] gives 65536.
            return (b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3];
        }

        private static long ToInt64Be(byte[] b)
        {
            // The low half is cast to uint so that its sign bit is not extended over the high 32
            // bits when the halves are ORed together.
            return ((long)ToInt32Be(b.Take(4).ToArray()) << 32) | (uint)ToInt32Be(b.Skip(4).ToArray());
        }

        private static ulong ToUInt64Be(byte[] b)
        {
            // Reinterprets the same 64 bits as unsigned, without any range check.
            return unchecked((ulong)ToInt64Be(b));
        }

        private static byte[] Reverse(byte[] source, int count)
        {
            byte[] r = new byte[count];
            Array.Copy(source, r, count);
            Array.Reverse(r);
            return r;
        }

        private static string FormatBinary(byte[] buf)
        {
            var sb = new StringBuilder();
            // Uses only the first byte, most significant bit first, so 0x05 becomes "00000101".
            for (int bitIdx = 7; bitIdx >= 0; bitIdx--)
            { 
                int bit = (buf[0] >> bitIdx) & 1;
                sb.Append(bit);

            }    
            return sb.ToString();
            
        }

        /// <summary>
        /// The first character maps to the highest bit; only '1' sets a bit, and any other
        /// character leaves it 0. Text longer than byteCount*8 is cut, and shorter text fills only
        /// the high bits, so "101" gives 0xA0.
        /// </summary>
        private static byte[] ParseBinary(string s, int byteCount)
        {
            byte[] vBuf = new byte[byteCount];
            if (s.Length > byteCount * 8)
                s = s.Substring(0, byteCount * 8);

            int bitIdx = byteCount * 8 - 1;
            foreach (char c in s)
            {
                if (c == '1')
                    vBuf[vBuf.Length -1 - bitIdx / 8] |= (byte)(1 << (bitIdx % 8));

                bitIdx--;
                if (bitIdx < 0) break;
            }
            return vBuf;
        }

        /// <summary>
        /// These helpers parse with invariant culture and let FormatException or OverflowException
        /// propagate to Write's caller.
        /// </summary>
        private static byte ParseByte(string s)
        {
            byte i = byte.Parse(s, Inv);
            return i;
        }

        private static sbyte ParseSByte(string s)
        {
            sbyte i = sbyte.Parse(s, Inv);
            return i;
        }

        private static ushort ParseUInt16(string s)
        {
            ushort i = ushort.Parse(s, Inv);
            return i;
        }

        private static short ParseInt16(string s)
        {
            short i = short.Parse(s, Inv);
            return i;
        }

        private static uint ParseUInt32(string s)
        {
            uint i = uint.Parse(s, Inv);
            return i;
        }

        private static int ParseInt32(string s)
        {
            int i = int.Parse(s, Inv);
            return i;
        }

        private static long ParseInt64(string s)
        {
            long i = long.Parse(s, Inv);
            return i;
        }

        private static ulong ParseUInt64(string s)
        {
            ulong i = ulong.Parse(s, Inv);
            return i;
        }


    }
}
