/*
 * Parses address text into MbAddress records that hold an area code, a data block number, a byte
 * offset and a bit index. TryParse upper-cases the text and matches it against one compiled
 * pattern. It then maps the prefix group to an area code through a case-insensitive table and
 * checks the block number, offset and bit in turn. When a bit suffix is present, a byte area is
 * turned into its bit counterpart. Parse wraps TryParse and throws instead of returning the error
 * text, and the record's derived properties rely on MemoryArea helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using zenrelin.MbCore;

namespace zenrelin.ModbusSimulator
{
    /// <summary>
    /// PLC 存储区地址（S7 风格）。
    /// 支持格式：
    ///   M0.1        M 区  bit 0.1     位标志 (对应 M bit table + M area byte table)
    ///   M100        M 区  byte 100    字节   (对应 M area byte table)
    ///   MW100       M 区  word 100    字
    ///   MD100       M 区  dword 100   双字
    ///
    ///   I0.0 ...    输入映射至 I bit + I byte
    ///   Q0.0 ...    输出对应 Q bit + Q byte
    ///   IW0 / QW0   输入/输出字
    ///
    ///   DB1.DBB10              DB 区 byte 10  (对应该 DB 的 byte table)
    ///   DB1.DBX10.0 / DBV3.0      DB 区 bit 位(DB 的 bit area)
    ///   DB1.DBW10               DB 区 word 10
    ///   DB1.DBD20               DB 区 dword 20
    ///
    ///  容错：
    ///   M10W / M10D / M10B / M10X、I0B/I0W/I0D/Q0W... 后置类型同样支持
    ///   DB1: / DB1 . 前缀可省略空格；大小写不敏感
    ///   DB 前缀全称：DB / DBB / DBW / DBD / DBX / DBV / BYTE /WORD /DWORD /BIT
    ///
    /// 存储区说明（对齐 S7 寄存器存储区）：
    ///   M 区: 独立位表(MPeekBit/MPokeBit) + 独立字节表(MPeekByte/MPokeByte)
    ///   I/Q : 映射外部线圈/离散输入表
    ///   AI/AQ: 映射外部输入/保持寄存器表
    ///   DB : 每个 DB 块拥有独立的字节表和位表，地址格式 DB需要{号}.DBX10.0 点分隔位地址 格式 / DB需要{号}.DBB10 或者 DB需要{号}.DBW10 或者 DB需要{号}.DBD20 字节地址格式
    /// </summary>
    public sealed class MbAddress
    {
        /// <summary>
        /// When a bit suffix was parsed, TryParse stores the bit-area code here, so this field can
        /// hold either a byte-area or a bit-area code.
        /// </summary>
        public byte     Area       { get; set; }   // 字节存储区号（见 MemoryArea 字节区常量）。
        /// <summary>
        /// Stays 0 for any address without a DB number; when one is given, TryParse only accepts 1
        /// to 32768.
        /// </summary>
        public int      DbNumber   { get; set; }   // DB 块号 [1..32768]
        public int      ByteOffset { get; set; }   // 0 ~ Int32.MaxValue (2147483647)
        public int      BitIndex   { get; set; }   // 0..7, -1 表示字节
        /// <summary>
        /// Holds the trimmed input before upper-casing and underscore removal, so error messages
        /// echo what the user typed.
        /// </summary>
        public string   Raw        { get; set; }   // 原始输入文本
       
        /// <summary>
        /// Depends only on Area through MemoryArea.IsBitArea, not on BitIndex.
        /// </summary>
        public bool IsBitDevice => MemoryArea.IsBitArea(Area);

        /// <summary>是否为位访问地址（MCoils / I / Q 区域指定具体 bit）。</summary>
        public bool IsBitAccess => IsBitDevice && BitIndex >= 0;

        /// <summary>转换为内部位区域码。</summary>
        public byte BitAreaCode
        {
            get
            {
                // Each of the four byte areas maps to its matching bit area; any other code,
                // including one that is already a bit area, is returned unchanged.
                if (Area == MemoryArea.MBytes) return MemoryArea.MBits;
                if (Area == MemoryArea.IBytes) return MemoryArea.IBits;
                if (Area == MemoryArea.QBytes) return MemoryArea.QBits;
                if (Area == MemoryArea.DBBytes) return MemoryArea.DBBits;
                return Area;
            }
        }
        /// <summary>位线性地址（region 内布尔索引）。</summary>
        public int BitAddress => (ByteOffset << 3) | BitIndex;
        /// <summary>
        /// Built from the stored fields rather than Raw, so differently written inputs that parse
        /// alike display the same way.
        /// </summary>
        public string ToDisplay()
        {
            return MemoryArea.ToDisplay(Area, DbNumber, ByteOffset, BitIndex);
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Matched against the cleaned, upper-cased text; TryParse reads its named groups dbn,
        /// prefix, xpart, off and bit.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Pattern
            = new System.Text.RegularExpressions.Regex(
                @"^
                    (?:
                        DB(?<dbn>\d{1,5})
                            [.\s]*
                            (?:
                                DB(?<xpart> V|B|W|D |VX)
                            |   BYTE |WORD|DWORD|BIT
                            )
                      |
                        (?<prefix> [MIQV]|DB[BWDVX])
                    )
                      (?<xpart> [BWD XV]|BYTE |WORD|DWORD|BIT )
                      (?<off> \d+)
                      (?:\.(?<bit> [0-7]))?
                    $",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase
                | System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Built once when the type initializes and compared with OrdinalIgnoreCase. MB, MW and MD
        /// all resolve to the same MBytes code, so the area code does not record whether a word or
        /// dword was meant; the access width must come from the data type chosen elsewhere.
        /// </summary>
        private static readonly Dictionary<string, byte> Codes = BuildCodes();

        private static Dictionary<string, byte> BuildCodes()
        {
            var d = new Dictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
            d["M"]      = MemoryArea.MBits;
            d["MB"]     = MemoryArea.MBytes;
            d["MW"]     = MemoryArea.MBytes;    // word  访问走 M 字节区(需偶地址, 2 字节)
            d["MD"]     = MemoryArea.MBytes;    // dword 访问走 M 字节区(需 4 字节边界)
            d["I"]      = MemoryArea.IBits;
            d["IB"]     = MemoryArea.IBytes;
            d["IW"]     = MemoryArea.IBytes;
            d["Q"]      = MemoryArea.QBits;
            d["QB"]     = MemoryArea.QBytes;
            d["QW"]     = MemoryArea.QBytes;
            d["V"]      = MemoryArea.VMemory;
            d["DB"]     = MemoryArea.DBBytes;
            d["DBB"]    = MemoryArea.DBBytes;
            d["DBW"]    = MemoryArea.DBBytes;
            d["DBD"]    = MemoryArea.DBBytes;
            d["DBVX"]   = MemoryArea.DBBits;    // DB 区位访问: DB1.DBVX10.0
            d["DBX"]    = MemoryArea.DBBits;
            // DBV resolves to VMemory, while DBVX and DBX resolve to DBBits.
            d["DBV"]    = MemoryArea.VMemory;

            // Width keywords without an area letter default to the M area.
            d["BYTE"]    = MemoryArea.MBytes;
            d["WORD"]    = MemoryArea.MBytes;    
            d["DWORD"]   = MemoryArea.MBytes;   
            d["BIT"]     = MemoryArea.MBits;    

            d["MBYTE"]   = MemoryArea.MBytes;
            d["MWORD"]   = MemoryArea.MBytes;    
            d["MDWORD"]  = MemoryArea.MBytes;   
            d["MBIT"]    = MemoryArea.MBits;    
            d["IBYTE"]   = MemoryArea.IBytes;
            d["IWORD"]   = MemoryArea.IBytes;    
            d["IDWORD"]  = MemoryArea.IBytes;   
            d["VBIT"]    = MemoryArea.MBits;    
            d["QBYTE"]   = MemoryArea.QBytes;
            d["QWORD"]   = MemoryArea.QBytes;    
            d["QDWORD"]  = MemoryArea.QBytes;   
            d["QBIT"]    = MemoryArea.QBits;  
            return d;
        }


        /// <summary>
        /// Every check that fails sets error, leaves addr null and returns false; addr is only
        /// built once all checks pass.
        /// </summary>
        public static bool TryParse(string text, out MbAddress addr, out string error)
        {
            addr  = null;
            error = null;
            // Whitespace-only text passes this check and is rejected later by the pattern.
            if (string.IsNullOrEmpty(text)) { error = "地址不能为空"; return false; }

            // raw keeps the user's casing for messages; clean is the form used for matching.
            string raw = text.Trim();
            string clean = raw.ToUpperInvariant()
                              .Replace("_", "")
                              .Replace("", "");

            var m = Pattern.Match(clean);
            // A match must cover the whole cleaned string, or the address is rejected.
            if (!m.Success || m.Value.Length != clean.Length)
            {
                error = "无效地址: \"" + raw + "\"";
                return false;
            }

            byte area;
            var key = m.Groups["prefix"].Value;  
            // key1 is only used to build the error message below.
            var key1 = m.Groups["xpart"].Value;             
            if (!Codes.TryGetValue(key, out area))
            {
                error = $"未知存储区: \"{key}\"";
                return false;
            }
            int dbNum = 0;
            string dbpart = m.Groups["dbn"].Value;
            // A DB number is checked first for its range and then requires that the prefix
            // resolved to DBBytes.
            if (!string.IsNullOrEmpty(dbpart))
            { 
                dbNum = int.Parse( dbpart);
                if (dbNum <  1 || dbNum > 32768)
                {
                    error = string.Format("数据块DB需要 {0} 超出范围 \"{1}\",地址需要输入 >= 1 <= 32768 !!!",dbNum, raw);
                    return false;
                }
                if (area != MemoryArea.DBBytes)
                {
                    error = string.Format("DB需要参数,请输入正确的格式,例如:\"DB需要.[DB|B|W|D|X|V].<ByteOffset>.0(I:input or Q:output)\",addr type:\"{0}\" invail!!", key1);
                    return false;
                }
            }
            string offPart = m.Groups["off"].Value;
            int byteOffset = int.Parse(offPart);
            // The upper bound comes from MemoryArea.MaxBitIndex.
            if (byteOffset < 0 || byteOffset > MemoryArea.MaxBitIndex)
            {
                error = string.Format("字节偏移 {0} 超出范围, ByteOffset 地址 >= 0 <= 2147483647 !!!", byteOffset);
                return false;
            }

            string bitPart = m.Groups["bit"].Value;
   
            // -1 marks byte access; it stays -1 when no bit suffix follows the offset.
            int bitIndex = -1;
            if (!string.IsNullOrEmpty(bitPart))
            {
                bitIndex = int.Parse(bitPart);
                if (bitIndex > 7 || bitIndex < 0)
                { 
                    error = string.Format("Bit位{0}超出范围" , 0, 7); 
                    return false;
                }
                // A bit suffix promotes byte areas to bit areas. For example, an address resolved
                // to MBytes with bit 3 becomes MBits with BitIndex 3, while areas such as VMemory
                // keep their code.
                if (area == MemoryArea.MBytes)
                { area = MemoryArea.MBits; }
                else if (area == MemoryArea.IBytes)
                { area = MemoryArea.IBits; }
                else if (area == MemoryArea.QBytes)
                { area = MemoryArea.QBits; }
                else if (area == MemoryArea.DBBytes )
                { area = MemoryArea.DBBits; }
            }


            addr = new MbAddress
            {
                Area = area,
                DbNumber = dbNum,
                ByteOffset = byteOffset,
                BitIndex = bitIndex,
                Raw = raw
            };
            return true;
        }



        /// <summary>
        /// Throws FormatException carrying the message that TryParse produced.
        /// </summary>
        public static MbAddress Parse(string text)
        {
            MbAddress a; string e;
            if (!TryParse(text, out a, out e)) throw new FormatException(e);
            return a;
        }

       

 
    }
  }
