/*
 * Holds one contact of a rung: its type and operand and, for comparison contacts, an operator and
 * a right operand, all serialized under short JSON keys. Every factory fixes the type and goes
 * through the two-argument constructor, which turns a null operand into an empty string; Cmp also
 * passes the operator through LsTypes.NormalizeOp. The three chain fields are excluded from JSON
 * and not copied by Clone, so a clone or a freshly loaded item starts with no chain.
 */
using System.Collections.Generic; // 集合
using Newtonsoft.Json; // 序列化语法
using vJiGl01UUJfXfNWas3; // 字符串表

namespace zenrelin.ModbusSimulator
{
    // 一条元件:类型加左操作数(常开/常闭/上升沿/下降沿/比较)
    internal sealed class LsItem
    {
        [JsonProperty("t")] public string T; // 类型
        [JsonProperty("a")] public string A; // 元件名
        [JsonProperty("op")] public string Op; // 比较:运算符
        [JsonProperty("b")] public string B; // 比较:右操作数
        /// <summary>
        /// This is runtime-only state: JsonIgnore keeps it out of saved data, and Clone leaves it
        /// null.
        /// </summary>
        [JsonIgnore] public List<LsItem> Chain; // OR 编组链上的多条
        [JsonIgnore] public string ChainKey; // 链的去重键
        [JsonIgnore] public bool ChainProbe; // 本条是不是探针
        // 默认
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // 禁止内联
        public LsItem() // 默认
        {
            // The defaults are the first Items type and CmpOps[0], with an empty right operand.
            T = DyyVDbaRvM1YfIq9il.KX0HrYNeb(8638); // 缺省常开
            A = DyyVDbaRvM1YfIq9il.KX0HrYNeb(5700); // 缺省常量接入
            Op = DyyVDbaRvM1YfIq9il.KX0HrYNeb(2938); // 缺省=
            B = ""; // 缺省右空
        } // 默认毕

        // 带参
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // 禁止内联
        public LsItem(string t, string a) // 带参
        {
            // The same defaults as the parameterless constructor are set first, then the type and
            // operand are overwritten, so Op and B keep their defaults.
            T = DyyVDbaRvM1YfIq9il.KX0HrYNeb(8638); // 类型
            A = DyyVDbaRvM1YfIq9il.KX0HrYNeb(5700); // 元件
            Op = DyyVDbaRvM1YfIq9il.KX0HrYNeb(2938); // 运算
            B = ""; // 右侧
            T = t; // 置类
            // A null operand is stored as empty, which LsTypes.TryConst reads as value 1.
            A = a ?? ""; // 置元件
        } // 带参毕

        // 工厂
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // 禁止内联
        public static LsItem No(string a) { return new LsItem(DyyVDbaRvM1YfIq9il.KX0HrYNeb(8638), a); } // 常开
        // 工厂:常闭
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // 禁止内联
        public static LsItem Nc(string a) { return new LsItem(DyyVDbaRvM1YfIq9il.KX0HrYNeb(8646), a); } // 常闭
        // 工厂:连线
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // 禁止内联
        public static LsItem Wire() { return new LsItem(DyyVDbaRvM1YfIq9il.KX0HrYNeb(8654), ""); } // 连线
        // 工厂:沿接点
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // 禁止内联
        public static LsItem Edge(string t, string a) { return new LsItem(t, a); } // 沿接点
        // 工厂:比较
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // 禁止内联
        public static LsItem Cmp(string op, string a, string b) { return new LsItem(DyyVDbaRvM1YfIq9il.KX0HrYNeb(8690), a) { Op = LsTypes.NormalizeOp(op), B = b ?? "" }; } // 比较

        // 克隆
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] // 禁止内联
        public LsItem Clone() { return new LsItem(T, A) { Op = Op, B = B }; } // 克隆
    } // 一条元件毕
} // 命名空间结束
