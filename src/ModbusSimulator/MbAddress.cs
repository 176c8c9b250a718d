/*
 * Parses Modbus address text into an area code, offset and optional bit, and formats it back.
 * TryParse normalizes the text, matches one regex, looks the area name up in a table built once
 * from MbDevices.AllDevices, then range-checks offset and bit. Parse wraps it and throws on
 * failure, and BitAddress turns the result into a flat coil bit number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using zenrelin.MbCore;

namespace zenrelin.ModbusSimulator
{
    // Modbus 地址统一模型：区名称 + 偏移 + 可选 ".位"
    public sealed class MbAddress
    {
        public byte Area { get; set; }
        public int DbNumber { get; set; }
        public int ByteOffset { get; set; }
        public int BitIndex { get; set; }          // 位号 0~15,-1 表示无位
        public string Raw { get; set; }

        public bool IsBitDevice { get { return PlcMemory.IsBitDevice(Area); } }
        public bool IsBitAccess { get { return BitIndex >= 0; } }
        public byte BitAreaCode { get { return MbDevices.ToBitCode(Area); } }
        /// <summary>
        /// Bit devices use the offset as is. A word with no bit gives its first of 16 bits. With a
        /// bit, bits 0-7 land 8 higher and bits 8-15 land 8 lower: offset 10 with bit 3 gives
        /// 160+8+3=171, and with bit 9 gives 160+0+1=161.
        /// </summary>
        public int BitAddress
        {
            get
            {
                if (IsBitDevice) return ByteOffset;
                if (BitIndex < 0) return ByteOffset * 16;
                // H[h*16+b] = P_byte[byteIndex + (b<8 ? 8 : 0)] bit(b&7)
                return ByteOffset * 16 + (BitIndex < 8 ? 8 : 0) + (BitIndex & 7);
            }
        }

        public string ToDisplay()
        {
            // The bit is written in decimal, so bit 12 shows as .12.
            return MbDevices.NameOf(Area) + ByteOffset.ToString(Inv)
                + (BitIndex >= 0 ? "." + BitIndex.ToString("0", Inv) : "");
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Group 1 is the area, group 2 the decimal offset and group 3 a one-digit hex bit. MW, MB,
        /// MD, MF and MX come before M, so they are tried first. A leading 0, 1, 3 or 4 followed by
        /// four or five digits is a Modbus reference such as 40001 or 400101.3.
        /// </summary>
        private static readonly Regex Pattern = new Regex(
            @"^([0134](?=\d{4,5}(?:\.[0-9A-F])?$)|D|MW|MB|MD|MF|MX|M|Q|I|V|B|T|C)?(\d+)(?:\.([0-9A-F]))?$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Dictionary<string, byte> Codes = BuildCodes();

        private static Dictionary<string, byte> BuildCodes()
        {
            // Keys ignore case, and a name or alias seen again overwrites its earlier code.
            var d = new Dictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
            foreach (var info in MbDevices.AllDevices)
            {
                d[info.Name] = info.WordCode;
                if (info.Aliases != null)
                    foreach (var a in info.Aliases) d[a] = info.WordCode;
            }
            return d;
        }

        public static bool TryParse(string text, out MbAddress addr, out string error)
        {
            addr = null; error = "";
            if (string.IsNullOrWhiteSpace(text)) { error = "地址为空"; return false; }
            // Raw keeps this normalized form, so " mw 12.a " becomes MW12.A.
            string u = text.Trim().ToUpperInvariant().Replace(" ", "");
            var m = Pattern.Match(u);
            if (!m.Success) { error = "地址格式无效"; return false; }

            string area = m.Groups[1].Success ? m.Groups[1].Value : "";     // 空 -> MW 默认
            byte code;
            if (area.Length == 0) code = 3;
            else if (!Codes.TryGetValue(area, out code)) { error = "未知区: " + area + ",请检查地址区名称"; return false; }

            int off;
            int first = area.Length == 1 && char.IsDigit(area[0]) ? 1 : 0;   // 40001 / 400101 从 1 起
            // Digit strings too long for int fail here along with offsets above 65535.
            if (!int.TryParse(m.Groups[2].Value, NumberStyles.Integer, Inv, out off) || (off -= first) < 0 || off > 65535)
            { error = "偏移超范围"; return false; }

            int bit = -1;
            if (m.Groups[3].Success)
            {
                string b = m.Groups[3].Value;
                if (b.Length == 1 && b[0] >= 'A' && b[0] <= 'F')
                {
                    // A to F give bits 10 to 15, and a digit is read as decimal 0 to 9.
                    bit = int.Parse(b, NumberStyles.HexNumber, Inv);               // 16进制位号
                }
                else if (!int.TryParse(b, NumberStyles.Integer, Inv, out bit))
                { error = "位偏移无效"; return false; }
                if (bit < 0 || bit > 15) { error = "位偏移必须 0~15(或16进制 0~F)"; return false; }
                // Bit areas take M1.3 as bit 3 of group 1, the same bit as M103.
                if (MbDevices.IsBitArea(code))
                {
                    if (bit > 7 || (off = off * 100 + bit) > 65535) { error = "位区(M/Q/I)位号必须 0~7: " + u; return false; }
                    bit = -1;
                }
            }
            addr = new MbAddress { Area = code, DbNumber = 0, ByteOffset = off, BitIndex = bit, Raw = u };
            return true;
        }

        public static MbAddress Parse(string text)
        {
            MbAddress a; string e;
            // The caller gets a plain Exception carrying TryParse's message.
            if (!TryParse(text, out a, out e)) throw new Exception(e);
            return a;
        }

    }
}
