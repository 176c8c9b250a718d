/*
 * Holds a fixed table of the four Modbus areas, in which each entry uses one code as both its word
 * and bit code. Names and aliases are looked up case-insensitively through a dictionary built once
 * from the table. Codes are matched by a linear scan of the same table. The helpers map a code to
 * its display name or table index, classify areas as bit-addressed or read-only, and turn a table
 * index back into a code. MbProtocol uses the short code constants and NameOf when it fills
 * request info.
 */
using System;
using System.Collections.Generic;

namespace zenrelin.MbCore
{
    /// <summary>设备定义（Modbus：地址从 0 起；线圈/离散为 bit，寄存器为 word）</summary>
    public sealed class MbDeviceInfo
    {
        public string Name;
        public string[] Aliases;
        /// <summary>
        /// In every table entry both codes hold the same area code, so matching either one returns
        /// the same entry.
        /// </summary>
        public byte WordCode, BitCode;
        public int Capacity;
        /// <summary>
        /// Equals the entry's position in AllDevices; IndexOf and CodeOfIndex depend on that match.
        /// </summary>
        public int Index;
        public string Description;
    }

    /// <summary>全设备表</summary>
    public static class MbDevices
    {
        // 区域代码
        public const byte Coil = 0x01;        // 线圈 00001 对应 PDU 地址 0（0xxxx）
        public const byte Discrete = 0x02;    // 离散输入 10001 对应 PDU 地址 0（1xxxx）
        public const byte HoldingReg = 0x03;  // 保持寄存器 40001 对应 PDU 地址 0（4xxxx）
        public const byte InputReg = 0x04;    // 输入寄存器 30001 对应 PDU 地址 0（3xxxx）

        // 区域代码简写
        public const byte COIL = Coil;
        /// <summary>
        /// Same values as the full names; the area codes equal the read function codes, e.g. HR
        /// 0x03 matches function 0x03.
        /// </summary>
        public const byte DISC = Discrete;
        public const byte HR = HoldingReg;
        public const byte IR = InputReg;

        /// <summary>
        /// 65536 covers every 16-bit PDU address from 0 to 65535.
        /// </summary>
        public const int FullCapacity = 65536;

        /// <summary>
        /// Input registers come before holding registers here, so Index 2 is IR and Index 3 is HR.
        /// </summary>
        public static readonly MbDeviceInfo[] AllDevices = new MbDeviceInfo[]
        {
            new MbDeviceInfo
            {
                Name = "线圈", Aliases = new[] { "线圈", "00001", "0xxxxx", "Coil", "0", "Q", "M", "MX", "V", "B", "T", "C" },
                WordCode = Coil, BitCode = Coil, Capacity = FullCapacity, Index = 0,
                Description = "Modbus 线圈 0xxxx；PDU 地址 0..65535（地址×1）"
            },
            new MbDeviceInfo
            {
                Name = "离散输入", Aliases = new[] { "离散输入", "10001", "1xxxxx", "Discrete", "1", "I" },
                WordCode = Discrete, BitCode = Discrete, Capacity = FullCapacity, Index = 1,
                Description = "Modbus 离散输入 1xxxx；PDU 地址 0..65535（地址×1）"
            },
            new MbDeviceInfo
            {
                Name = "输入寄存器", Aliases = new[] { "输入寄存器", "30001", "3xxxxx", "InputReg", "3" },
                WordCode = InputReg, BitCode = InputReg, Capacity = FullCapacity, Index = 2,
                Description = "Modbus 输入寄存器 3xxxx；PDU 地址 0..65535（地址×1）"
            },
            new MbDeviceInfo
            {
                Name = "保持寄存器", Aliases = new[] { "保持寄存器", "40001", "4xxxxx", "HoldingReg", "4", "D", "MW", "MB", "MD", "MF" },
                WordCode = HoldingReg, BitCode = HoldingReg, Capacity = FullCapacity, Index = 3,
                Description = "Modbus 保持寄存器 4xxxx；PDU 地址 0..65535（地址×1）"
            },
        };

        /// <summary>
        /// Static initializers run in textual order, so AllDevices is already filled when
        /// BuildByName runs.
        /// </summary>
        private static readonly Dictionary<string, byte> ByName = BuildByName();

        private static Dictionary<string, byte> BuildByName()
        {
            // OrdinalIgnoreCase makes "coil" and "COIL" match the alias "Coil"; indexer assignment
            // rather than Add lets each Name, which repeats as its first alias, overwrite without
            // throwing.
            var d = new Dictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
            foreach (var dev in AllDevices)
            {
                d[dev.Name] = dev.WordCode;
                if (dev.Aliases != null)
                    foreach (var a in dev.Aliases)
                        d[a] = dev.WordCode;
            }
            return d;
        }

        public static MbDeviceInfo Find(string name)
        {
            byte code;
            // Unknown, null or empty names give null.
            return TryCodeOf(name, out code) ? Find(code) : null;
        }

        public static MbDeviceInfo Find(byte code)
        {
            // The first entry matching either code wins; code 0 matches none and gives null.
            foreach (var d in AllDevices)
                if (d.WordCode == code || d.BitCode == code) return d;
            return null;
        }

        public static string NameOf(byte code)
        {
            var d = Find(code);
            // For example, code 0 from AreaOfFunction for an unknown function gives "??".
            return d != null ? d.Name : "??";
        }

        // 同 NameOf
        public static string AreaName(byte code) { return NameOf(code); }

        /// <summary>
        /// Returns false for any code, and ToWordCode and ToBitCode below return their input
        /// unchanged.
        /// </summary>
        public static bool IsBitCode(byte code)
        {
            return false; // Modbus 场景均为按位/按字独立编码
        }

        public static byte ToWordCode(byte code) { return code; }
        public static byte ToBitCode(byte wordCode) { return wordCode; }

        /// <summary>是否为位操作区（线圈 0x01 / 离散输入 0x02）</summary>
        public static bool IsBitArea(byte code)
        {
            return code == Coil || code == Discrete;
        }

        public static bool IsReadOnly(byte code)
        {
            // Discrete inputs and input registers are read-only; MbProtocol's write handlers only
            // target COIL and HR.
            return code == Discrete || code == InputReg;
        }

        public static int IndexOf(byte code)
        {
            var d = Find(code);
            return d != null ? d.Index : -1;
        }

        public static bool TryCodeOf(string name, out byte code)
        {
            code = 0;
            if (string.IsNullOrEmpty(name)) return false;
            // Input is trimmed first, so " 40001 " gives HoldingReg; on a miss, TryGetValue leaves
            // code at 0.
            return ByName.TryGetValue(name.Trim(), out code);
        }

        public static byte CodeOfIndex(int index)
        {
            // An index outside 0..3, such as -1 or 4, falls back to HoldingReg instead of failing.
            if (index < 0 || index >= AllDevices.Length) return HoldingReg;
            return AllDevices[index].WordCode;
        }
    }
}
