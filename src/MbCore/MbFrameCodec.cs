/*
 * Converts frames to and from hex text for logs and manual input, and computes the Modbus RTU
 * CRC-16 that closes every frame. Compute gives the checksum, and Check compares it with the last
 * two bytes of a received frame. Append writes it after the payload of a reply being built.
 */
using System;
using System.Globalization;
using System.Text;

namespace zenrelin.MbCore
{
    /// <summary>
    /// 十六进制文本工具。
    /// </summary>
    public static class MbHex
    {
        public static string Dump(byte[] data, int maxBytes)
        {
            if (data == null || data.Length == 0) return "--";
            // A maxBytes of 0 or less means no limit; a 5-byte frame starting 01 03 with maxBytes
            // 2 gives "01 03 ...".
            int n = Math.Min(data.Length, maxBytes > 0 ? maxBytes : data.Length);
            StringBuilder sb = new StringBuilder(n * 3);
            for (int i = 0; i < n; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(data[i].ToString("X2", CultureInfo.InvariantCulture));
            }
            if (n < data.Length) sb.Append(" ...");
            return sb.ToString();
        }

        public static byte[] Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            string t = text.Trim();
            // Any space, comma or 0x prefix selects token mode, where each token is one hex byte,
            // so "0x01,0x03" and "1 3" both give {01, 03}. Otherwise the text must be packed pairs
            // such as "0103". Bad digits make byte.Parse throw FormatException, and a token above
            // FF makes it throw OverflowException.
            bool hasSeparator = t.IndexOf(' ') >= 0 || t.IndexOf(',') >= 0
                              || t.Contains("0X") || t.Contains("0x");
            if (hasSeparator)
            {
                t = t.Replace("0x", " ").Replace("0X", " ");
                string[] parts = t.Split(new char[] { ' ', ',', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                byte[] a = new byte[parts.Length];
                for (int i = 0; i < parts.Length; i++)
                    a[i] = byte.Parse(parts[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                return a;
            }
            if ((t.Length & 1) != 0) throw new FormatException("十六进制长度必须为偶数");
            byte[] r = new byte[t.Length / 2];
            for (int i = 0; i < r.Length; i++)
                r[i] = byte.Parse(t.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return r;
        }
    }

    /// <summary>
    /// RTU CRC16（低字节在前）。
    /// </summary>
    public static class MbCrc16
    {
        public static ushort Compute(byte[] data, int offset, int count)
        {
            // Null input or a count of 0 or less yields the initial value 0xFFFF. Otherwise each
            // byte is XORed in and shifted out LSB first with the reflected polynomial 0xA001.
            if (data == null || count <= 0) return 0xFFFF;
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc = (ushort)(crc ^ data[offset + i]);
                for (int j = 0; j < 8; j++)
                {
                    if ((crc & 0x0001) != 0)
                        crc = (ushort)((crc >> 1) ^ 0xA001);
                    else
                        crc = (ushort)(crc >> 1);
                }
            }
            return crc;
        }

        public static ushort Compute(byte[] data)
        {
            return Compute(data, 0, data == null ? 0 : data.Length);
        }

        public static bool Check(byte[] frame, int length)
        {
            if (frame == null || length < 4) return false;
            ushort expected = Compute(frame, 0, length - 2);
            // The CRC travels low byte first, so trailing bytes C5 CD read as 0xCDC5.
            ushort received = (ushort)(frame[length - 2] | (frame[length - 1] << 8));
            return expected == received;
        }

        public static void Append(byte[] frame, int length)
        {
            if (frame == null || length + 2 > frame.Length) return;
            ushort crc = Compute(frame, 0, length);
            frame[length] = (byte)(crc & 0xFF);
            frame[length + 1] = (byte)((crc >> 8) & 0xFF);
        }
    }
}
