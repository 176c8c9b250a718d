/*
 * Holds the fixed table of the four Modbus data areas and answers queries about it by name or by
 * function code. Names, aliases and the decimal text of each code all go into one case-insensitive
 * dictionary built once when the type loads. Text lookups turn a name into a code there, and every
 * code-based query scans AllDevices for that code.
 */
using System;
using System.Collections.Generic;

namespace zenrelin.MbCore {
    /// <summary>
    /// Modbus 仿真器的四大数据区定义
    /// 顺序固定：线圈 / 离散 / 输入寄存器 / 保持寄存器
    /// </summary>
    public static class MbDevices {
        /// <summary>
        /// Values are the Modbus read function codes: 1 reads coils, 2 discrete inputs, 3 holding
        /// registers and 4 input registers.
        /// </summary>
        public const byte Coil      = 0x01;  // 线圈
        public const byte Discrete  = 0x02;  // 离散
        public const byte HoldingReg= 0x03;  // 保持寄存器
        public const byte InputReg  = 0x04;  // 输入寄存器

        public const byte COIL = Coil;
        public const byte DISC = Discrete;
        public const byte HR   = HoldingReg;
        public const byte IR   = InputReg;

        /// <summary>地址总数 = 65536，无寻址空间限制</summary>
        public const int FullCapacity = 65536;

        /// <summary>
        /// Index must equal the array position, because CodeOfIndex reads by position while IndexOf
        /// returns the Index field.
        /// </summary>
        public static readonly MbDeviceInfo[] AllDevices = new MbDeviceInfo[] {
            new MbDeviceInfo { Name = "线圈", Aliases = new[]{"LINE","LINES","COIL","COILS"}, WordCode = Coil,       BitCode = Coil,       Capacity = FullCapacity, Index = 0, Description = "线圈" },
            new MbDeviceInfo { Name = "离散", Aliases = new[]{"DI","DIS","BOOL","DISC"},        WordCode = Discrete,  BitCode = Discrete,   Capacity = FullCapacity, Index = 1, Description = "离散" },
            new MbDeviceInfo { Name = "寄存器输入区", Aliases = new[]{"IN","INPUT","INPUTS","I"},     WordCode = InputReg,   BitCode = InputReg,   Capacity = FullCapacity, Index = 2, Description = "寄存器输入区" },
            new MbDeviceInfo { Name = "寄存器存储区", Aliases = new[]{"REG","REGS","R","WR"}, WordCode = HoldingReg, BitCode = HoldingReg, Capacity = FullCapacity, Index = 3, Description = "寄存器存储区" },
        };

        /// <summary>
        /// Static initializers run in text order, so this must stay below AllDevices; placed above
        /// it, BuildByName would read a null array and type initialization would fail.
        /// </summary>
        static readonly Dictionary<string, byte> ByName = BuildByName();

        static Dictionary<string, byte> BuildByName() {
            var d = new Dictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < AllDevices.Length; i++) {
                var x = AllDevices[i];
                AddAlias(d, x.Name, x.WordCode);
                // Also registers the code's decimal text, so code 3 can be found under the key
                // "3".
                AddAlias(d, x.WordCode.ToString(), x.WordCode);
                if (x.Aliases != null)
                    for (int j = 0; j < x.Aliases.Length; j++) {
                        AddAlias(d, x.Aliases[j], x.WordCode);
                    }
            }
            return d;
        }

        static void AddAlias(Dictionary<string, byte> d, string key, byte code) {
            if (key == null) return;
            // Storing through the indexer means a repeated key keeps the last code added instead
            // of throwing.
            d[key.Trim()] = code;
        }

        public static MbDeviceInfo Find(string name) {
            byte code;
            if (!TryCodeOf(name, out code)) return null;
            return Find(code);
        }

        /// <summary>
        /// Returns the first entry whose WordCode matches the code, or null when none
        /// does.
        /// </summary>
        public static MbDeviceInfo Find(byte code) {
            for (int i = 0; i < AllDevices.Length; i++) {
                if (AllDevices[i].WordCode == code) return AllDevices[i];
            }
            return null;
        }

        public static string NameOf(byte code) {
            var d = Find(code);
            // Unknown codes yield the text from Resources.L(2038) instead of null.
            return d == null ? Resources.L(2038) : d.Name;
        }

        public static string AreaName(byte code) { return NameOf(code); }

        /// <summary>是否为位区</summary>
        public static bool IsBitCode(byte code) {
            if (code == Coil || code == Discrete) return true;
            if (code == HoldingReg || code == InputReg) return false;

            var d = Find(code);
            return d != null && d.BitCode == ToBitCode(code);
        }

        /// <summary>
        /// Any code other than Coil or Discrete passes through unchanged, so applying this twice
        /// gives the same result as applying it once.
        /// </summary>
        public static byte ToWordCode(byte code) {
            if (code == Coil)     return HoldingReg;
            if (code == Discrete) return InputReg;
            return code;
        }

        public static byte ToBitCode(byte wordCode) {
            if (wordCode == HoldingReg) return Coil;
            if (wordCode == InputReg)   return Discrete;
            return wordCode;
        }

        public static bool IsBitArea(byte code) { return IsBitCode(code); }

        public static bool IsReadOnly(byte code) {
            var d = Find(code);
            return d != null && (d.WordCode == InputReg || d.BitCode == Discrete);
        }

        public static int IndexOf(byte code) {
            var d = Find(code);
            return d == null ? -1 : d.Index;
        }

        public static bool TryCodeOf(string name, out byte code) {
            // A null name is looked up as an empty key rather than throwing, and whitespace is
            // trimmed, so " coil " matches the COIL alias.
            return ByName.TryGetValue(name == null ? "" : name.Trim(), out code);
        }

        public static byte CodeOfIndex(int index) {
            // Reads by array position, so an index outside 0 to 3 throws IndexOutOfRangeException.
            return AllDevices[index].WordCode;
        }
    }
}
