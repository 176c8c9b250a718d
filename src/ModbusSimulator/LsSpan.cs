/*
 * Records a parallel branch with two stage bounds, From and To, and the series contacts on that
 * branch, all under short JSON keys. Make starts a branch with one contact, using a wire in place
 * of null, and Clone deep-copies the contacts the same way.
 */
using System.Collections.Generic; // 集合
using Newtonsoft.Json; // 序列化语法
using vJiGl01UUJfXfNWas3; // 字符串表

namespace zenrelin.ModbusSimulator
{
    // 一段并行支路(梯级之间那条横段上的子电路):[from, to] 梯级区间(含两端)
    internal sealed class LsSpan
    {
        [JsonProperty("f")] public int From; // 起梯级
        [JsonProperty("t")] public int To;   // 止梯级(含)
        [JsonProperty("items")] public List<LsItem> Items; // 元件串联(支路自身)
        // 默认
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // 禁止内联
        public LsSpan() { Items = new List<LsItem>(); } // 默认
        // 工厂
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // 禁止内联
        public static LsSpan Make(int from, int to, LsItem it) { return new LsSpan { From = from, To = to, Items = { it ?? LsItem.Wire() } }; } // 工厂
        // 克隆
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // 禁止内联
        public LsSpan Clone() { LsSpan g = new LsSpan { From = From, To = To }; foreach (LsItem it in Items) { g.Items.Add(it == null ? LsItem.Wire() : it.Clone()); } return g; } // 克隆
    } // 一段支路毕
} // 命名空间结束
