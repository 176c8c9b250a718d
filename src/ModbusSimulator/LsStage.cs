/*
 * Groups contacts into one rung step whose kind string marks it as series or parallel, and
 * serializes both fields under JSON keys. Single builds a one-item series step, Parallel builds a
 * group of any size, and Clone deep-copies the items while turning null entries into wires.
 */
using System.Collections.Generic; // 集合
using Newtonsoft.Json; // 序列化语法
using vJiGl01UUJfXfNWas3; // 字符串表

namespace zenrelin.ModbusSimulator
{
    // 一个梯级:串联(单条)或并联(编组)
    internal sealed class LsStage
    {
        [JsonProperty("kind")] public string Kind; // Series 串联 / Parallel 并联
        [JsonProperty("items")] public List<LsItem> Items; // 条目
        // 默认
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // 禁止内联
        public LsStage() // 默认
        {
            // The default kind is the same string that Single uses.
            Kind = DyyVDbaRvM1YfIq9il.KX0HrYNeb(9064); // 缺省串联
            Items = new List<LsItem>(); // 空集合
        } // 默认毕

        // 工厂:串联
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // 禁止内联
        public static LsStage Single(LsItem it) { return new LsStage { Kind = DyyVDbaRvM1YfIq9il.KX0HrYNeb(9064), Items = { it } }; } // 串联
        // 工厂:并联
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // 禁止内联
        public static LsStage Parallel(params LsItem[] items) { LsStage g = new LsStage { Kind = DyyVDbaRvM1YfIq9il.KX0HrYNeb(9080) }; g.Items.AddRange(items); return g; } // 并联
        // 是否并联
        public bool IsParallel { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] get { return Kind == DyyVDbaRvM1YfIq9il.KX0HrYNeb(9080) && Items.Count > 1; } } // 并联
        // 克隆
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // 禁止内联
        public LsStage Clone() { LsStage g = new LsStage(); g.Kind = Kind; foreach (LsItem it in Items) { g.Items.Add(it == null ? LsItem.Wire() : it.Clone()); } return g; } // 克隆
    } // 一梯级毕
} // 命名空间结束
