/*
 * Simulated PLC storage: four 131072-byte arrays, one per area code, each hold 65536 big-endian
 * 16-bit words, and the coil and discrete areas use the same arrays as LSB-first bit fields.
 * Per-code address limits come from SimPlcProfile for the selected PLC type, and CheckRange
 * enforces them before the word and bit accessors touch an array. One lock object guards the
 * dictionary and the arrays, and SetProfile replaces every array, so switching type also zeroes
 * all data. Besides the Modbus-style word and bit calls, a bit-addressed Read/Write pair works
 * directly on the raw arrays and accepts DB numbers without using them.
 */
using System;
using System.Collections.Generic;

namespace zenrelin.MbCore
{
    /// <summary>
    /// PLC 仿真器数据区：按地区（线圈/离散量/输入寄存器/保持寄存器）+
    /// 数据块组织。地区内地址以 16 位寄存器（word）为单位，线圈/离散量逐位存放。
    /// 线程安全。地址越界一律拒绝（不写任何数据，也不自动增大数据区）。
    /// </summary>
    public class PlcMemory
    {
        /// <summary>线圈（位写）。</summary>
        public const byte AreaCoil = 1;
        /// <summary>离散量输入（位读）。</summary>
        public const byte AreaDiscrete = 2;
        /// <summary>输入寄存器（字读）。</summary>
        public const byte AreaInput = 4;
        /// <summary>保持寄存器（字读写）——主数据区。</summary>
        public const byte AreaHolding = 3;

        /// <summary>
        /// A single lock covers all array access. The batch methods call GetWord and GetBit while
        /// holding it, which works because the C# lock is re-entrant.
        /// </summary>
        private readonly object _sync;
        private readonly Dictionary<byte, byte[]> _areas;
        /// <summary>
        /// This array is indexed directly by area code, so it needs an entry for every code passed
        /// to LimitOf, BitLimitOf or the range checks.
        /// </summary>
        private int[] _limits;              // 各代码的地址上限
        private SimPlcType _plcType;        // simulator PLC type

        public PlcMemory()
        {
            _sync = new object();
            _areas = new Dictionary<byte, byte[]>();
            // Starts with the LsXgt profile, so limits and arrays exist before any access.
            SetProfile(SimPlcType.LsXgt);
        }

        public void SetProfile(SimPlcType type)
        {
            lock (_sync)
            {
                var p = SimPlcProfile.Get(type);
                _plcType = type;
                _limits = p.Limits;

                _areas.Clear();
                // New arrays replace the old ones, so a profile change discards all stored values;
                // each area holds 65536 words of 2 bytes.
                _areas[AreaHolding]   = new byte[65536 * 2];   // 保持寄存器
                _areas[1]              = new byte[65536 * 2];   // 线圈
                _areas[AreaDiscrete]  = new byte[65536 * 2];   // 离散量
                _areas[AreaInput]     = new byte[65536 * 2];   // 输入寄存器
            }
        }

        public SimPlcType PlcType { get { return _plcType; } }
        public int LimitOf(byte code) { return _limits[code]; }

        /// <summary>离散量代码走位域，区域大小按离散区上限计；其余代码走 word 域。</summary>
        public int BitLimitOf(byte code)
        {
            // The discrete area ignores the profile table and uses DiscreteRegionWords as its
            // limit.
            if (code == SimPlcDevice.DiscreteAddressCode) return SimPlcDevice.DiscreteRegionWords;
            return _limits[code];
        }

        /// <summary>线圈/离散量类代码逐位读写。</summary>
        public static bool IsBitDevice(byte code)
        {
            if (code == SimPlcDevice.DiscreteAddressCode || code == SimPlcDevice.CoilCode)
                return true;
            return false;
        }

        /// <summary>取代码→字节数组。未知代码返回 null（直接拒绝，不自动创建）。</summary>
        private byte[] ResolveArea(byte code)
        {
            byte[] arr;
            return _areas.TryGetValue(code, out arr) ? arr : null;
        }

        /// <summary>检查 [start, start+count) 是否越界。</summary>
        public bool CheckRange(byte code, int start, int count)
        {
            int lim = BitLimitOf(code);
            // A limit of 0 or less closes the area. Otherwise the half-open range must lie inside
            // it: limit 1000 allows start 998 with count 2 but not count 3, and count 0 always
            // fails.
            if (lim <= 0) return false;
            return start >= 0 && count > 0 && start + count <= lim;
        }

        // ===== 寄存器（16 位字）=====

        public ushort GetWord(byte code, int address)
        {
            // Out-of-range reads return 0, which looks the same as a stored zero, and SetWord
            // drops out-of-range writes without a sign.
            if (!CheckRange(code, address, 1)) return 0;
            System.Diagnostics.Debug.WriteLine("[MemAccess] read  code=0x" + code.ToString("x2") + ", address=" + address + ", lim=" + _limits[code]);
            lock (_sync)
            {
                byte[] b = ResolveArea(code);
                // Word n occupies bytes 2n and 2n+1, high byte first, so word 5 is byte 10 (high)
                // and byte 11 (low).
                int o = address * 2;
                return (ushort)((b[o] << 8) | b[o + 1]);
            }
        }

        public void SetWord(byte code, int address, ushort value)
        {
            if (!CheckRange(code, address, 1)) return;
            System.Diagnostics.Debug.WriteLine("[MemAccess] write code=0x" + code.ToString("x2") + ", address=" + address + ", value=0x" + value.ToString("x4") + ", lim=" + _limits[code]);
            lock (_sync)
            {
                byte[] b = ResolveArea(code);
                int o = address * 2;
                b[o] = (byte)(value >> 8);
                b[o + 1] = (byte)value;
            }
        }

        // ===== 线圈（逐位）=====

        public bool GetBit(byte code, int address)
        {
            if (!CheckRange(code, address, 1)) return false;
            lock (_sync)
            {
                byte[] b = ResolveArea(code);
                // Bit n lives in byte n/8 at bit n%8, so coil 13 is bit 5 of byte 1.
                return (b[address >> 3] & (1 << (address & 7))) != 0;
            }
        }

        public void SetBit(byte code, int address, bool value)
        {
            if (!CheckRange(code, address, 1)) return;
            lock (_sync)
            {
                byte[] b = ResolveArea(code);
                int idx = address >> 3;
                if (value) b[idx] |= (byte)(1 << (address & 7));
                else       b[idx] &= (byte)~(1 << (address & 7));
            }
        }

        // ===== 浮点（32 位 big-endian）=====

        public float GetFloat(byte code, int address)
        {
            if (!CheckRange(code, address, 2)) return 0f;
            lock (_sync)
            {
                byte[] b = ResolveArea(code);
                if (b == null) return 0f;
                int o = address * 2;
                // Two consecutive words form the value, with the lower address holding the high
                // word. The bits of the int are reinterpreted as a float, with no numeric
                // conversion.
                int iv = (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];
                return BitConverter.ToSingle(BitConverter.GetBytes(iv), 0);
            }
        }

        public void SetFloat(byte code, int address, float value)
        {
            if (!CheckRange(code, address, 2)) return;
            lock (_sync)
            {
                byte[] b = ResolveArea(code);
                if (b == null) return;
                int o = address * 2;
                byte[] raw = BitConverter.GetBytes(value);
                // On a little-endian host, raw[3] is the most significant byte, so the float is
                // stored big-endian to match GetFloat.
                b[o] = raw[3]; b[o + 1] = raw[2]; b[o + 2] = raw[1]; b[o + 3] = raw[0];
            }
        }

        // ===== 双寄存器值（32 位 big-endian 整数）=====

        public int GetDWord(byte code, int address)
        {
            if (!CheckRange(code, address, 2)) return 0;
            lock (_sync)
            {
                byte[] b = ResolveArea(code);
                if (b == null) return 0;
                int o = address * 2;
                return (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];
            }
        }

        public void SetDWord(byte code, int address, int value)
        {
            if (!CheckRange(code, address, 2)) return;
            lock (_sync)
            {
                byte[] b = ResolveArea(code);
                if (b == null) return;
                int o = address * 2;
                b[o]     = (byte)(value >> 24);
                b[o + 1] = (byte)(value >> 16);
                b[o + 2] = (byte)(value >> 8);
                b[o + 3] = (byte)value;
            }
        }

        // ===== 读写（Modbus 用） =====

        /// <summary>读取某代码地区 [start, start+count)。位设备返回每 bit 占 16 位字；寄存器返回原始字。</summary>
        public bool TryReadWords(byte code, int start, int count, out ushort[] values)
        {
            values = null;
            // The range is checked once up front, so an out-of-range request returns false, leaves
            // values null and reads nothing.
            if (!CheckRange(code, start, count)) return false;

            System.Diagnostics.Debug.WriteLine("[MemAccess] read words code=0x" + code.ToString("x2") + ", start=" + start + ", count=" + count + ", lim=" + _limits[code] + ", bit=" + IsBitDevice(code));

            lock (_sync)
            {
                if (IsBitDevice(code))
                {
                    values = new ushort[count];
                    // Bit areas yield one element per point: 1 for set, 0 for clear.
                    for (int i = 0; i < count; i++)
                        values[i] = GetBit(code, start + i) ? (ushort)1 : (ushort)0;
                }
                else
                {
                    values = new ushort[count];
                    for (int i = 0; i < count; i++)
                        values[i] = GetWord(code, start + i);
                }
            }
            return true;
        }

        /// <summary>写入某代码地区 [start, start+count)（与 ReadWords 对称）。位设备将 values[i] 非 0 视为置位。</summary>
        public bool TryWriteWords(byte code, int start, ushort[] values)
        {
            // A null array counts as length 0, which CheckRange rejects, so null values return
            // false before values.Length is touched.
            if (!CheckRange(code, start, values == null ? 0 : values.Length)) return false;

            System.Diagnostics.Debug.WriteLine("[MemAccess] write words code=0x" + code.ToString("x2") + ", start=" + start + ", count=" + values.Length + ", lim=" + _limits[code] + ", bit=" + IsBitDevice(code));

            lock (_sync)
            {
                if (IsBitDevice(code))
                {
                    // Any nonzero word sets the bit, so 0x0100 turns a coil on.
                    for (int i = 0; i < values.Length; i++)
                        SetBit(code, start + i, values[i] != 0);
                }
                else
                {
                    for (int i = 0; i < values.Length; i++)
                        SetWord(code, start + i, values[i]);
                }
            }
            return true;
        }

        /// <summary>读取某代码地区 [start, start+count) 的位（逐 bit，返回 bool）。</summary>
        public bool TryReadBits(byte code, int start, int count, out bool[] values)
        {
            values = null;
            if (!CheckRange(code, start, count)) return false;

            System.Diagnostics.Debug.WriteLine("[MemAccess] read bits code=0x" + code.ToString("x2") + ", start=" + start + ", count=" + count + ", lim=" + _limits[code] + ", bit=" + IsBitDevice(code));

            lock (_sync)
            {
                values = new bool[count];
                for (int i = 0; i < count; i++)
                    values[i] = GetBit(code, start + i);
            }
            return true;
        }

        /// <summary>写入某代码地区 [start, start+count) 的位。</summary>
        public bool TryWriteBits(byte code, int start, bool[] values)
        {
            if (!CheckRange(code, start, values == null ? 0 : values.Length)) return false;

            System.Diagnostics.Debug.WriteLine("[MemAccess] write bits code=0x" + code.ToString("x2") + ", start=" + start + ", count=" + values.Length + ", lim=" + _limits[code] + ", bit=" + IsBitDevice(code));

            lock (_sync)
            {
                for (int i = 0; i < values.Length; i++)
                    SetBit(code, start + i, values[i]);
            }
            return true;
        }

        // ===== 区域大小 =====

        public int DbSize   { get { return 65536; } }
        public int IoSize   { get { return 65536; } }
        public int FlagSize { get { return 65536; } }

        /// <summary>是否允许自动创建数据块（初始为 true）。</summary>
        public bool AutoCreateDb { get; set; } = true;

        // ===== 种子 =====

        public byte[] GetArea(byte code)
        {
            byte[] arr;
            lock (_sync)
            {
                if (!_areas.TryGetValue(code, out arr)) return null;
                // Returns a copy, so changes made by the caller do not reach the simulator.
                return (byte[])arr.Clone();
            }
        }

        /// <summary>仿真器单一 DB 通道：不区分 DB 编号，返回寄存器区快照。</summary>
        public byte[] GetDb(int dbNumber)
        {
            lock (_sync)
            {
                byte[] arr;
                // dbNumber is not used; every DB number maps to the holding area.
                if (!_areas.TryGetValue(AreaHolding, out arr)) return null;
                return (byte[])arr.Clone();
            }
        }

        /// <summary>数据块编号列表（仿真器只有一个 DB 通道，固定 1）。</summary>
        public List<int> GetDbNumbers()
        {
            List<int> list = new List<int>();
            list.Add(1);
            return list;
        }

        public bool Read(byte area, int dbNumber, int bitAddress, int bitCount, byte[] dest)
        {
            if (bitAddress < 0 || bitCount <= 0 || dest == null) return false;

            System.Diagnostics.Debug.WriteLine("[MemAccess] S7 read area=" + area + ", db=" + dbNumber + ", bitAddr=" + bitAddress + ", bitCount=" + bitCount);

            lock (_sync)
            {
                byte[] src = ResolveArea(area);
                if (src == null) return false;

                if (IsBitDevice(area))
                {
                    // Bit areas are limited to 65536 bit addresses, which is the first 8192 bytes
                    // of the array. Word areas allow all 65536 × 16 bits.
                    if (bitAddress + bitCount > 65536)
                        return false;
                    for (int i = 0; i < bitCount; i++)
                    {
                        // Destination bits are both set and cleared, so dest need not be zeroed,
                        // but it must hold at least (bitCount + 7) / 8 bytes. bitAddress 10 with
                        // bitCount 3 copies source byte 1, bits 2 to 4, into dest[0], bits 0 to 2.
                        if (((src[(bitAddress + i) >> 3] >> ((bitAddress + i) & 7)) & 0x01) == 1)
                            dest[i >> 3] |= (byte)(1 << (i & 7));
                        else
                            dest[i >> 3] &= (byte)~(1 << (i & 7));
                    }
                    return true;
                }

                if (bitAddress + bitCount > 65536 * 16)
                    return false;

                // Word areas are also copied bit by bit, so bit address n maps to byte n/8 of the
                // big-endian word storage.
                CopyBits(src, bitAddress, dest, 0, bitCount);
                return true;
            }
        }

        public bool Write(byte area, int dbNumber, int bitAddress, int bitCount, byte[] source)
        {
            if (bitAddress < 0 || bitCount <= 0 || source == null) return false;

            lock (_sync)
            {
                byte[] dest = ResolveArea(area);
                if (dest == null) return false;

                if (IsBitDevice(area))
                {
                    if (bitAddress + bitCount > 65536)
                        return false;
                    for (int i = 0; i < bitCount; i++)
                    {
                        if (((source[i >> 3] >> (i & 7)) & 0x01) == 1)
                            dest[(bitAddress + i) >> 3] |= (byte)(1 << ((bitAddress + i) & 7));
                        else
                            dest[(bitAddress + i) >> 3] &= (byte)~(1 << ((bitAddress + i) & 7));
                    }
                    return true;
                }

                if (bitAddress + bitCount > 65536 * 16)
                    return false;

                // Source bits are taken from bit 0 of source[0] onward and placed at bitAddress in
                // the area.
                CopyBits(source, 0, dest, bitAddress, bitCount);
                return true;
            }
        }

        public bool ReadBit(byte area, int dbNumber, int bitAddress, out bool value)
        {
            value = false;
            byte[] one;
            // Goes through the one-bit path of Read, so the same range and area rules apply; the
            // value lands in bit 0 of a one-byte buffer.
            if (!Read(area, dbNumber, bitAddress, 1, one = new byte[1])) return false;
            value = (one[0] & 0x01) == 1;
            return true;
        }

        public bool WriteBit(byte area, int dbNumber, int bitAddress, bool value)
        {
            byte[] src = { value ? (byte)0x01 : (byte)0x00 };
            return Write(area, dbNumber, bitAddress, 1, src);
        }

        public byte[] Snapshot(byte area, int dbNumber)
        {
            lock (_sync)
            {
                byte[] arr;
                if (!_areas.TryGetValue(area, out arr)) return null;
                return (byte[])arr.Clone();
            }
        }

        public void Clear(byte area, int dbNumber)
        {
            lock (_sync)
            {
                // Zeroes the whole area whatever dbNumber is, and ignores unknown area codes.
                if (_areas.ContainsKey(area))
                    Array.Clear(_areas[area], 0, _areas[area].Length);
            }
        }

        public void Clear()
        {
            lock (_sync)
            {
                // GetDbNumbers always lists one entry, so this clears the holding area once, and
                // the coil, discrete and input areas keep their contents.
                var dbs = new List<int>(GetDbNumbers());
                for (int i = 0; i < dbs.Count; i++)
                    Clear(AreaHolding, 0);
            }
        }

        private static void CopyBits(byte[] source, int sourceBitOffset,
                                     byte[] target, int targetBitOffset,
                                     int bitCount)
        {
            for (int i = 0; i < bitCount; i++)
            {
                int fromBit = sourceBitOffset + i;
                int toBit = targetBitOffset + i;
                // Bits are addressed LSB first within each byte on both sides, and every target
                // bit is overwritten. Source bit 9, for example, is bit 1 of source[1].
                byte bit = (byte)((source[fromBit >> 3] >> (fromBit & 7)) & 0x01);
                if (bit == 1)
                    target[toBit >> 3] |= (byte)(1 << (toBit & 7));
                else
                    target[toBit >> 3] &= (byte)~(1 << (toBit & 7));
            }
        }
    }
}
