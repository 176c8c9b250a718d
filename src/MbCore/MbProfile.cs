/*
 * Maps simulator capacity tiers to menu names, menu positions, data point counts and per-device
 * address limits, and holds fixed per-frame point and length limits. Tier values and menu
 * positions are clamped in both directions, so out-of-range input lands on the nearest tier.
 * Summary joins the display name, the tier's capacity and the frame limits, while DeviceLimits
 * combines the tier capacity with the device list.
 */
using System;
using System.Runtime.CompilerServices;

namespace zenrelin.MbCore
{
    /// <summary>
    /// 软件档位(规格)定义:档位名称、数据点数、设备编址上限与单帧点数/长度上限。
    /// </summary>
    public static class MbProfile
    {
        /// <summary>单帧读线圈/离散输入点数上限。</summary>
        public const int MaxBitPoints = 2000;

        /// <summary>单帧读寄存器点数上限。</summary>
        public const int MaxWordPoints = 125;

        /// <summary>单帧写线圈点数上限。</summary>
        public const int MaxWriteBitPoints = 1968;

        /// <summary>单帧写寄存器点数上限。</summary>
        public const int MaxWriteWordPoints = 123;

        /// <summary>
        /// 单帧长度上限(MBAP 7 字节头 + PDU)。
        /// </summary>
        public const int MaxFrameLength = 300;

        /// <summary>档位名称(菜单/标题),下标对应 SimPlcType 枚举值。</summary>
        public static readonly string[] AllNames = { "紧凑设备", "标准设备", "扩展设备", "完整设备" };

        /// <summary>档位显示名称(菜单项文案);下标对应 SimPlcType 枚举值。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string DisplayName(SimPlcType type)
        {
            // ToIndex clamps first, so an out-of-range tier value reads the first or last name
            // instead of indexing past the array.
            int i = ToIndex(type);
            return AllNames[i];
        }

        /// <summary>由菜单下标得档位(越界取最近的档位)。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SimPlcType FromIndex(int index)
        {
            // The checks run high then low, so index 7 gives Full and -1 gives Compact; positions
            // in between are cast directly, relying on tier values matching menu positions.
            if (index >= (int)SimPlcType.Full) { return SimPlcType.Full; }
            if (index <= (int)SimPlcType.Compact) { return SimPlcType.Compact; }
            return (SimPlcType)index;
        }

        /// <summary>档位转菜单下标。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int ToIndex(SimPlcType type)
        {
            int i = (int)type;
            if (i < 0) { i = 0; }
            // Clamps against the name table length rather than the tier range, which keeps
            // DisplayName's array access in bounds.
            if (i >= AllNames.Length) { i = AllNames.Length - 1; }
            return i;
        }

        /// <summary>档位概要(数据点数 + 单帧点数约束)。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Summary(SimPlcType type)
        {
            return DisplayName(type) + "(每寄存器类型约 ≤" + CapacityOf(type).ToString()
                + " 点,单帧最多 " + MaxBitPoints.ToString() + " 线圈 / " + MaxWordPoints.ToString() + " 寄存器)";
        }

        /// <summary>档位的数据点数(用于按需生成数据与设备划分)。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int CapacityOf(SimPlcType type)
        {
            switch (type)
            {
                case SimPlcType.Compact:
                    return 512;

                case SimPlcType.Standard:
                    return 4096;

                case SimPlcType.Extended:
                    return 16384;

                default:
                    // Full and any tier value not listed above both get 65536 points.
                    return MbDevices.FullCapacity;
            }
        }

        /// <summary>
        /// 档位按协议设备的点数上限表:各设备取其容量与档位数据点数中的较小值。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int[] DeviceLimits(SimPlcType type)
        {
            // The table is indexed by each device's word and bit codes cast to int; codes that no
            // device uses stay 0.
            int[] limits = new int[256];
            int cap = CapacityOf(type);
            foreach (MbDeviceInfo d in MbDevices.AllDevices)
            {
                // A device keeps its own capacity when that is smaller: a 1000-point device gets
                // 1000 under Standard (4096) and 512 under Compact.
                limits[d.WordCode] = Math.Min(d.Capacity, cap);
                limits[d.BitCode] = Math.Min(d.Capacity, cap);
            }

            return limits;
        }

        /// <summary>
        /// 档位配置的单帧点数(单帧读寄存器点数上限)。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int MaxPoints(SimPlcType type)
        {
            // The tier is not consulted, so every tier returns the 125-point register read limit.
            return MaxWordPoints;
        }
    }
}
