/*
 * Supplies one common simulator profile: every method ignores its SimPlcType argument, and every
 * capacity equals MbDevices.FullCapacity.
 */
namespace zenrelin.MbCore {
    /// <summary>
    /// Modbus 通用仿真配置。
    /// Modbus 无厂商差异，四大数据区各 65536 点，无隐射限制。
    /// </summary>
    public static class MbProfile {
        /// <summary>
        /// These are the Modbus per-request maxima: 2000 bits and 125 registers per read, and 1968
        /// coils and 123 registers per multiple write.
        /// </summary>
        public const int MaxBitPoints = 2000;
        public const int MaxWordPoints = 125;
        public const int MaxWriteBitPoints = 1968;
        public const int MaxWriteWordPoints = 123;
        public const int MaxFrameLength = 300;

        /// <summary>
        /// Filled once at type initialization, so these names stay in the language active at that
        /// moment, while the methods below call L on each use.
        /// </summary>
        public static readonly string[] AllNames = new string[] {
            L(2015), L(2066), L(2118), L(2168)
        };

        static string L(int id) { return Lang.Current.IsChinese ? Lang.Cn(id) : Lang.En(id); }

        public static string DisplayName(SimPlcType type) { return L(2189); }

        public static SimPlcType FromIndex(int index) {
            return SimPlcType.Common;
        }

        public static int ToIndex(SimPlcType type) { return 0; }

        public static string Summary(SimPlcType type) { return L(2258) + L(2293) + L(2333) + L(2372); }

        public static int CapacityOf(SimPlcType type) { return MbDevices.FullCapacity; }

        public static int[] DeviceLimits(SimPlcType type) {
            int cap = MbDevices.FullCapacity;
            return new int[] { cap, cap, cap, cap };
        }

        public static int MaxPoints(SimPlcType type) { return MaxWriteWordPoints; }
    }
}
