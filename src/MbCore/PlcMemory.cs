/*
 * Simulated controller memory is kept as one lazily allocated byte array per Modbus area, keyed by
 * the code that MbDevices.ToWordCode returns and sized from the limits MbProfile.DeviceLimits
 * gives for the chosen model. Bit areas store one bit per address, lowest bit of each byte first.
 * Word areas store two bytes per register, high byte first. Array lookups and changes happen under
 * the shared _sync lock, so SetProfile can swap the limits and drop every array between two calls.
 * The word, bit, 32-bit, float, batch and byte-offset methods all read and write these same
 * arrays.
 */
using System;
using System.Collections.Generic;

namespace zenrelin.MbCore
{
    /// <summary>PLC 内存空间：按 Modbus 区域分块，各区独立连续编址（线圈/离散输入为位地址区），
    /// 各区容量按当前仿真机型确定，首次访问时分配。</summary>
    public class PlcMemory
    {
        /// <summary>线圈（位，可读写，功能码 01/05/0F）。</summary>
        public const byte AreaCoil     = 1;
        /// <summary>离散输入（位，只读，功能码 02）。</summary>
        public const byte AreaDiscrete = 2;
        /// <summary>输入寄存器（字，只读，功能码 04）。</summary>
        public const byte AreaInput    = 4;
        /// <summary>保持寄存器（字，可读写，功能码 03/06/10）。</summary>
        public const byte AreaHolding  = 3;

        /// <summary>
        /// Guards _areas, _limits and the arrays. The single-value, batch-word and byte-level
        /// methods hold it for their whole copy, so no other locked call can write into the middle
        /// of a value they are copying.
        /// </summary>
        private readonly object _sync;

        private readonly Dictionary<byte, byte[]> _areas;  // 各工作区内存（惰性分配）
        /// <summary>
        /// Indexed by the converted area code. LimitOf reads it, and a code past its end counts as
        /// an area of size zero.
        /// </summary>
        private int[] _limits;                             // 当前机型按区的地址上限
        private SimPlcType _plcType = SimPlcType.Full;

        public PlcMemory()
        {
            _sync = new object();
            _areas = new Dictionary<byte, byte[]>();
            // Limits are read now, but no area array exists until the first access to that area.
            _limits = MbProfile.DeviceLimits(_plcType);
        }

        // ---------- 仿真机型 ----------
        /// <summary>切换仿真机型：按新机型刷新容量上限并清空内存。</summary>
        public void SetProfile(SimPlcType type)
        {
            lock (_sync)
            {
                _plcType = type;
                _limits = MbProfile.DeviceLimits(type);
                // Dropping the arrays rather than zeroing them lets ResolveArea allocate each area
                // again at the new model's size. Arrays handed out earlier by GetArea stop being
                // part of this memory.
                _areas.Clear();
            }
        }

        /// <summary>当前仿真机型。</summary>
        public SimPlcType PlcType { get { return _plcType; } }

        /// <summary>返回指定区当前机型的地址上限（未定义返回 0）。</summary>
        public int LimitOf(byte code)
        {
            byte wc = MbDevices.ToWordCode(code);
            // A missing table or a code past its end gives 0, and ResolveArea then refuses to
            // allocate that area.
            if (_limits == null || wc >= _limits.Length) return 0;
            return _limits[wc];
        }

        /// <summary>返回按位区可访问的位数上限（位区按位编址）。</summary>
        public int BitLimitOf(byte code)
        {
            // For a word-area limit of 100 registers this gives 1600 bit addresses; a bit-area
            // limit of 100 stays 100.
            int limit = LimitOf(code);
            return MbDevices.IsBitArea(code) ? limit : limit * 16;  // 字区按字编址 → 位数 = 地址上限 × 16
        }

        /// <summary>指定区是否按位编址（线圈/离散输入）。</summary>
        public static bool IsBitDevice(byte code) { return MbDevices.IsBitArea(code); }

        // ---------------- 工作区内存 ----------------

        private byte[] ResolveArea(byte code)
        {
            byte c = MbDevices.ToWordCode(code);
            byte[] arr;
            // The dictionary is keyed by the converted code, so codes that convert to the same
            // value share one array.
            if (_areas.TryGetValue(c, out arr)) return arr;

            int limit = LimitOf(c);
            if (limit <= 0) return null;
            // A bit area of 100 addresses gets (100+7)/8 = 13 bytes, with the last 4 bits unused;
            // a word area of 100 registers gets 200 bytes.
            arr = new byte[MbDevices.IsBitArea(c) ? (limit + 7) / 8 : limit * 2];  // 位区按位、字区按字
            _areas[c] = arr;
            return arr;
        }

        /// <summary>检查指定区域 [start, start+count) 是否落在当前机型可读写范围内。</summary>
        public bool CheckRange(byte code, int start, int count)
        {
            if (start < 0 || count <= 0) return false;
            // The long sum keeps a start near int.MaxValue from wrapping negative. With a limit of
            // 100, start 98 and count 2 fit, but count 3 does not. The limit is a bit count for
            // bit areas and a register count for word areas.
            return ((long)start + count) <= LimitOf(code);
        }

        // ---------------- 单量读写（供 Modbus 路由使用）----------------

        /// <summary>读取指定区域的一个字（2 字节）。</summary>
        public ushort GetWord(byte code, int address)
        {
            if (address < 0) return 0;
            lock (_sync)
            {
                byte[] arr = ResolveArea(code);
                if (arr == null) return 0;
                // On a bit area the word address selects a group of 16 bits: address 2 covers bits
                // 32 to 47, and bit 32 becomes bit 0 of the result.
                if (MbDevices.IsBitArea(code))
                {
                    ushort w = 0;
                    for (int b = 0; b < 16; b++)
                    {
                        int bit = address * 16 + b;
                        // Bits past the end of the array read as 0, so a group that straddles the
                        // end comes back only partly filled.
                        if (bit >= arr.Length * 8) break;
                        if ((arr[bit >> 3] & (1 << (bit & 7))) != 0) w |= (ushort)(1 << b);
                    }
                    return w;
                }
                // Registers are big-endian: address 3 reads bytes 6 and 7, and the bytes 0x12,
                // 0x34 give 0x1234.
                int o = address * 2;
                if (o + 1 >= arr.Length) return 0;
                return (ushort)((arr[o] << 8) | arr[o + 1]);
            }
        }

        /// <summary>写入指定区域的一个字（2 字节）。</summary>
        public void SetWord(byte code, int address, ushort value)
        {
            if (address < 0) return;
            lock (_sync)
            {
                byte[] arr = ResolveArea(code);
                if (arr == null) return;
                if (MbDevices.IsBitArea(code))
                {
                    for (int b = 0; b < 16; b++)
                    {
                        int bit = address * 16 + b;
                        // Reaching the end of the array stops the write, and bits already set in
                        // this group stay set.
                        if (bit >= arr.Length * 8) return;
                        int mask = 1 << (bit & 7);
                        if ((value & (1 << b)) != 0) arr[bit >> 3] |= (byte)mask; else arr[bit >> 3] &= (byte)~mask;
                    }
                    return;
                }
                int o = address * 2;
                if (o + 1 >= arr.Length) return;
                arr[o] = (byte)(value >> 8);
                arr[o + 1] = (byte)(value & 0xFF);
            }
        }

        /// <summary>读取指定区域的一个位。</summary>
        public bool GetBit(byte code, int address)
        {
            if (address < 0) return false;
            lock (_sync)
            {
                byte[] arr = ResolveArea(code);
                // Bit addresses count from the start of the array. On a word area, bit 0 is
                // therefore the low bit of register 0's high byte, which is bit 8 of that
                // register's value.
                if (arr == null || address >= arr.Length * 8) return false;
                return ((arr[address >> 3] >> (address & 7)) & 1) != 0;
            }
        }

        /// <summary>写入指定区域的一个位。</summary>
        public void SetBit(byte code, int address, bool value)
        {
            if (address < 0) return;
            lock (_sync)
            {
                byte[] arr = ResolveArea(code);
                if (arr == null || address >= arr.Length * 8) return;
                int mask = 1 << (address & 7);
                if (value) arr[address >> 3] |= (byte)mask;
                else arr[address >> 3] &= (byte)~mask;
            }
        }

        /// <summary>读取指定区域起 address 的一个 IEEE754 浮点数（4 字节，大端）。</summary>
        public float GetFloat(byte code, int address)
        {
            byte[] tmp = new byte[4];
            lock (_sync)
            {
                byte[] arr = ResolveArea(code);
                if (arr == null || address < 0) return 0f;
                // The value spans registers address and address + 1, four bytes from offset
                // address * 2. All four bytes must lie inside the array.
                int o = address * 2;
                if (o + 3 >= arr.Length) return 0f;
                // Stored bytes are big-endian, and reversing them hands BitConverter the low byte
                // first, as a little-endian host expects. For 1.0f the stored bytes are 3F 80 00
                // 00, so the high word 0x3F80 sits in the lower register.
                for (int i = 0; i < 4; i++) tmp[3 - i] = arr[o + i];
            }
            return BitConverter.ToSingle(tmp, 0);
        }

        /// <summary>写入指定区域起 address 的一个 IEEE754 浮点数（4 字节，大端）。</summary>
        public void SetFloat(byte code, int address, float value)
        {
            // GetBytes yields host byte order, which the loop below reverses into big-endian.
            byte[] tmp = BitConverter.GetBytes(value);
            lock (_sync)
            {
                byte[] arr = ResolveArea(code);
                if (arr == null || address < 0) return;
                int o = address * 2;
                if (o + 3 >= arr.Length) return;
                for (int i = 0; i < 4; i++) arr[o + i] = tmp[3 - i];
            }
        }

        /// <summary>读取指定区域起 address 的一个有符号 32 位整数（4 字节，大端）。</summary>
        public int GetDWord(byte code, int address)
        {
            byte[] tmp = new byte[4];
            lock (_sync)
            {
                byte[] arr = ResolveArea(code);
                if (arr == null || address < 0) return 0;
                int o = address * 2;
                if (o + 3 >= arr.Length) return 0;
                // The byte order matches GetFloat: -2 is stored as FF FF FF FE and reads as
                // registers 0xFFFF and 0xFFFE.
                for (int i = 0; i < 4; i++) tmp[3 - i] = arr[o + i];
            }
            return BitConverter.ToInt32(tmp, 0);
        }

        /// <summary>写入指定区域起 address 的一个有符号 32 位整数（4 字节，大端）。</summary>
        public void SetDWord(byte code, int address, int value)
        {
            byte[] tmp = BitConverter.GetBytes(value);
            lock (_sync)
            {
                byte[] arr = ResolveArea(code);
                if (arr == null || address < 0) return;
                int o = address * 2;
                if (o + 3 >= arr.Length) return;
                for (int i = 0; i < 4; i++) arr[o + i] = tmp[3 - i];
            }
        }

        /// <summary>原子批量读取指定区域起连续的多个字；范围非法返回 false。</summary>
        public bool TryReadWords(byte code, int start, int count, out ushort[] values)
        {
            values = null;
            if (!CheckRange(code, start, count)) return false;
            // CheckRange also passes for bit areas, so this test keeps them out of the
            // two-bytes-per-register loop below.
            if (MbDevices.IsBitArea(code)) return false;  // 位区按位寻址，用 TryReadBits
            ushort[] v = new ushort[count];
            // The result is filled inside one lock and assigned to values only after every
            // register is read, so values stays null on any failure.
            lock (_sync)
            {
                byte[] arr = ResolveArea(code);
                if (arr == null) return false;
                for (int i = 0; i < count; i++)
                {
                    int o = (start + i) * 2;
                    if (o + 1 >= arr.Length) return false;
                    v[i] = (ushort)((arr[o] << 8) | arr[o + 1]);
                }
            }
            values = v;
            return true;
        }

        /// <summary>原子批量写入指定区域起连续的多个字。</summary>
        public bool TryWriteWords(byte code, int start, ushort[] values)
        {
            if (values == null || !CheckRange(code, start, values.Length)) return false;
            if (MbDevices.IsBitArea(code)) return false;  // 位区按位寻址，用 TryWriteBits
            lock (_sync)
            {
                byte[] arr = ResolveArea(code);
                if (arr == null) return false;
                for (int i = 0; i < values.Length; i++)
                {
                    int o = (start + i) * 2;
                    if (o + 1 >= arr.Length) return false;
                    arr[o] = (byte)(values[i] >> 8);
                    arr[o + 1] = (byte)(values[i] & 0xFF);
                }
            }
            return true;
        }

        /// <summary>批量读取指定区域起连续的多个位量（线圈/离散输入）。</summary>
        public bool TryReadBits(byte code, int start, int count, out bool[] values)
        {
            values = null;
            if (start < 0 || count <= 0) return false;
            // Word areas allow limit × 16 bits here, so single bits inside registers can be
            // reached with the GetBit layout.
            if ((long)start + count > BitLimitOf(code)) return false;
            bool[] v = new bool[count];
            // Each GetBit takes the lock on its own, so a write from another thread can fall
            // between two bits of this batch.
            for (int i = 0; i < count; i++) v[i] = GetBit(code, start + i);
            values = v;
            return true;
        }

        /// <summary>批量写入指定区域起连续的多个位量（线圈）。</summary>
        public bool TryWriteBits(byte code, int start, bool[] values)
        {
            if (values == null || start < 0) return false;
            if ((long)start + values.Length > BitLimitOf(code)) return false;
            // Bits are written one lock at a time, in ascending address order.
            for (int i = 0; i < values.Length; i++) SetBit(code, start + i, values[i]);
            return true;
        }

        // ---------------- 兼容接口（按字节管理）----------------

        /// <summary>单工作区容量（字节）= 保持寄存器区上限 × 2。</summary>
        public int DbSize { get { return LimitOf(AreaHolding) * 2; } }

        /// <summary>线圈区容量（字节）= 线圈地址上限 ÷ 8（按位存储）。</summary>
        public int IoSize { get { return (LimitOf(AreaCoil) + 7) / 8; } }

        /// <summary>离散输入区容量（字节）= 离散输入地址上限 ÷ 8（按位存储）。</summary>
        public int FlagSize { get { return (LimitOf(AreaDiscrete) + 7) / 8; } }

        /// <summary>是否需要时自动创建工作区（仅保存设置）。</summary>
        public bool AutoCreateDb { get; set; }

        /// <summary>取指定区域整块内存引用（首次访问时惰性分配）。供诊断/高级用法。</summary>
        public byte[] GetArea(byte code)
        {
            // The live array is returned, not a copy. Writes through it skip _sync, and after
            // SetProfile the array is no longer the one in use.
            lock (_sync) { return ResolveArea(code); }
        }

        /// <summary>按“工作区号”取内存引用（映射为保持寄存器区）。</summary>
        public byte[] GetDb(int dbNumber)
        {
            return GetArea(AreaHolding);
        }

        /// <summary>已分配区域代码列表（升序）。</summary>
        public List<int> GetDbNumbers()
        {
            lock (_sync)
            {
                List<int> list = new List<int>();
                // Keys are converted codes, so the list holds only areas touched since
                // construction or the last SetProfile.
                foreach (byte k in _areas.Keys) list.Add(k);
                list.Sort();
                return list;
            }
        }

        /// <summary>从指定区域原子读取 bitCount 位；范围越界返回 false。</summary>
        public bool Read(byte area, int dbNumber, int bitAddress, int bitCount, byte[] dest)
        {
            if (dest == null || bitCount < 0) return false;
            if (dest.Length * 8 < bitCount) return false;

            lock (_sync)
            {
                byte[] arr = ResolveArea(area);
                if (arr == null) return false;
                // bitAddress is a bit offset into the array even for word areas, so holding
                // register 1 starts at bit 16.
                if (bitAddress < 0 || bitAddress + bitCount > arr.Length * 8) return false;

                // Clearing first leaves every bit beyond bitCount at zero in dest, because
                // CopyBits touches only the bits it copies.
                Array.Clear(dest, 0, dest.Length);
                if (bitCount == 0) return true;

                // When both the start and the count are whole bytes, a byte copy gives the same
                // result as the bit loop. For example, bit 16 with 24 bits copies bytes 2 to 4.
                if ((bitAddress & 7) == 0 && (bitCount & 7) == 0)
                    Array.Copy(arr, bitAddress >> 3, dest, 0, bitCount >> 3);
                else
                    CopyBits(arr, bitAddress, dest, 0, bitCount);
                return true;
            }
        }

        /// <summary>向指定区域原子写入 bitCount 位；范围越界返回 false。</summary>
        public bool Write(byte area, int dbNumber, int bitAddress, int bitCount, byte[] source)
        {
            if (source == null || bitCount < 0) return false;
            if (source.Length * 8 < bitCount) return false;

            lock (_sync)
            {
                byte[] arr = ResolveArea(area);
                if (arr == null) return false;
                if (bitAddress < 0 || bitAddress + bitCount > arr.Length * 8) return false;
                if (bitCount == 0) return true;

                // Unaligned writes change only the target bits and leave neighbouring bits in the
                // same bytes as they were. Source bit 0 of byte 0 lands on bitAddress.
                if ((bitAddress & 7) == 0 && (bitCount & 7) == 0)
                    Array.Copy(source, 0, arr, bitAddress >> 3, bitCount >> 3);
                else
                    CopyBits(source, 0, arr, bitAddress, bitCount);
                return true;
            }
        }

        /// <summary>读取指定区域的一个位到 out 参数。</summary>
        public bool ReadBit(byte area, int dbNumber, int bitAddress, out bool value)
        {
            value = false;
            byte[] tmp = new byte[1];
            // The requested bit arrives in bit 0 of tmp[0], because Read copies into dest starting
            // at offset 0.
            if (!Read(area, dbNumber, bitAddress, 1, tmp)) return false;
            value = (tmp[0] & 1) != 0;
            return true;
        }

        /// <summary>写入指定区域的一个位。</summary>
        public bool WriteBit(byte area, int dbNumber, int bitAddress, bool value)
        {
            byte[] tmp = new byte[1];
            tmp[0] = (byte)(value ? 1 : 0);
            return Write(area, dbNumber, bitAddress, 1, tmp);
        }

        /// <summary>取指定区域整块内存的副本。</summary>
        public byte[] Snapshot(byte area, int dbNumber)
        {
            lock (_sync)
            {
                byte[] arr = ResolveArea(area);
                if (arr == null) return null;
                byte[] copy = new byte[arr.Length];
                // The copy is made under the lock, so the caller keeps a consistent image that
                // later writes do not change.
                Array.Copy(arr, copy, arr.Length);
                return copy;
            }
        }

        /// <summary>清零指定区域的内存。</summary>
        public void Clear(byte area, int dbNumber)
        {
            lock (_sync)
            {
                byte[] arr = ResolveArea(area);
                if (arr != null) Array.Clear(arr, 0, arr.Length);
            }
        }

        /// <summary>清空所有工作区的内存。</summary>
        public void Clear()
        {
            lock (_sync)
            {
                // Only arrays that are already allocated are zeroed, and they keep their size,
                // whereas SetProfile discards them.
                foreach (KeyValuePair<byte, byte[]> kv in _areas)
                    Array.Clear(kv.Value, 0, kv.Value.Length);
            }
        }

        // ---------------- 位级工具 ----------------

        private static void CopyBits(byte[] source, int sourceBitOffset,
                                     byte[] target, int targetBitOffset, int bitCount)
        {
            // Bit n of a byte array is bit n & 7 of byte n >> 3, lowest bit first; for example,
            // bit 11 is bit 3 of byte 1. Copying one bit at a time allows any offsets and counts
            // and changes nothing outside the target range. Bounds are checked by the callers.
            for (int i = 0; i < bitCount; i++)
            {
                int sb = sourceBitOffset + i;
                bool bit = ((source[sb >> 3] >> (sb & 7)) & 1) != 0;

                int tb = targetBitOffset + i;
                if (bit) target[tb >> 3] = (byte)(target[tb >> 3] | (1 << (tb & 7)));
                else     target[tb >> 3] = (byte)(target[tb >> 3] & ~(1 << (tb & 7)));
            }
        }
    }
}
