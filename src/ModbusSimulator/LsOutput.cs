/*
 * Describes one output block on the right side of a rung under short JSON keys, defaulting to the
 * first Outputs type, a preset of 1000 and a Gap of -1. Make takes its preset from
 * LsTypes.DefaultPreset when the given one is not positive, and Clone copies all seven fields.
 */
using Newtonsoft.Json; // 序列化语法
using vJiGl01UUJfXfNWas3; // 字符串表

namespace zenrelin.ModbusSimulator
{
    // 右侧功能块:线圈 / 置位 / 复位 / 定时器 / 计数器
    internal sealed class LsOutput
    {
        [JsonProperty("t")] public string T; // 类型(定时器/计数器对应 IEC 的 TON/CTU)
        [JsonProperty("a")] public string A; // 输出名
        /// <summary>
        /// Any int is accepted here; only Make forces a positive value.
        /// </summary>
        [JsonProperty("p")] public int P; // 定时器:预设(ms)/计数器:预设(次)
        [JsonProperty("r")] public string R; // 匹配复位
        [JsonProperty("b")] public string B; // 计算:被加数
        [JsonProperty("c")] public string C; // 计算:加数
        /// <summary>
        /// Defaults to -1, and Clone carries the value over unchanged.
        /// </summary>
        [JsonProperty("g")] public int Gap; // 并列版式:与上一功能块之间的合拢横线(格,-1=自动)
        // 默认
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // 禁止内联
        public LsOutput() // 默认
        {
            T = DyyVDbaRvM1YfIq9il.KX0HrYNeb(8666); // 缺省线圈
            A = DyyVDbaRvM1YfIq9il.KX0HrYNeb(5730); // 缺省输出接入
            P = 1000; // 缺省预设
            R = ""; // 缺省复位
            B = ""; // 缺省被加
            C = ""; // 缺省加数
            Gap = -1; // 缺省自动
        } // 默认毕

        // 工厂
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // 禁止内联
        public static LsOutput Make(string t, string a, int p) { return new LsOutput { T = t, A = a ?? "", P = p > 0 ? p : LsTypes.DefaultPreset(t) }; } // 工厂
        // 克隆
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // 禁止内联
        public LsOutput Clone() { return new LsOutput { T = T, A = A, P = P, R = R, B = B, C = C, Gap = Gap }; } // 克隆
    } // 右侧功能块毕
} // 命名空间结束
