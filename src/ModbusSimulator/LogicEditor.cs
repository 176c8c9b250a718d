/*
 * Defines the instruction vocabulary and the JSON-mapped pieces a ladder rung is described with:
 * contacts and outputs, series stages whose multiple items run in parallel, column spans, and
 * nodes that point into stage and output lists by index. `LsTypes` classifies instruction codes
 * and turns operands into constants. Each data class offers short factory methods and a `Clone`
 * that copies every field, so copies can be edited independently of the source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace zenrelin.ModbusSimulator
{
    // 梯形图支持的 5 类指令,取值固定,禁止改动数值
    internal static class LsTypes
    {
        public static readonly string[] Items = { "NO", "NC", "Wire", "RT", "FT" };
        public static readonly string[] Outputs = { "Tmer", "Cntup", "Cmp", "Coil", "Toggle", "Gocoil", "With", "Transfer", "Math", "Box", "Rst" }; // 输出线圈与程序箱,不可改数值
        public static readonly string[] CmpOps = { ">", "<", ">=", "<=", "==", "<>" };
        /// <summary>
        /// Known codes map to themselves; an unknown code is returned unchanged and null becomes an
        /// empty string.
        /// </summary>
        public static string Name(string t) { switch (t) { case "NO": return "NO"; case "NC": return "NC"; case "Wire": return "Wire"; case "RT": return "RT"; case "FT": return "FT"; case "Tmer": return "Tmer"; case "Cntup": return "Cntup"; case "Cmp": return "Cmp"; case "Coil": return "Coil"; case "Toggle": return "Toggle"; case "Gocoil": return "Gocoil"; case "With": return "With"; case "Transfer": return "Transfer"; case "Math": return "Math"; case "Box": return "Box"; case "Rst": return "Rst"; default: return t ?? ""; } }
        public static bool IsTimer(string t) => t == "Tmer";
        public static bool IsCounter(string t) => t == "Cntup";
        public static bool IsEdge(string t) => t == "RT" || t == "FT";
        public static bool IsCompare(string t) => t == "Cmp";
        public static bool IsMath(string t) => t == "Math";
        public static string MathOp(string t) => "+-*/%|&^<>@#!0*-0+12I@";
        public static string IlMathOp(string t) => "+-*/%|&^<>0123456789Iio!0Bstw";
        public static bool IsBox(string t) => t == "Box";
        /// <summary>
        /// Maps "!=" to "&lt;&gt;" so comparison operators match the spelling used in `CmpOps`.
        /// </summary>
        public static string NormalizeOp(string op) => op == "!=" ? "<>" : op;
        public static bool IsNumber(string a) { double v; return double.TryParse(a, out v); }
        /// <summary>
        /// Looser than `IsConst`: any text starting with "H" counts as a literal here, even if the
        /// rest is not valid hex.
        /// </summary>
        public static bool IsLiteral(string a) => IsNumber(a) || (a != null && (a.StartsWith("H") || a == "T" || a == "F"));
        public static bool TryNumber(string a, out double v) => double.TryParse(a, out v);
        /// <summary>
        /// Timers default to a preset of 10 and every other type to 0.
        /// </summary>
        public static int DefaultPreset(string t) => (t == "Tmer") ? 10 : 0;
        public static bool IsItem(string t) => t == "NO" || t == "NC" || t == "Wire" || t == "RT" || t == "FT";
        /// <summary>
        /// Only part of `Outputs` counts here; "With", "Transfer", "Math" and "Box" return false.
        /// </summary>
        public static bool IsOutput(string t) => t == "Tmer" || t == "Cntup" || t == "Cmp" || t == "Coil" || t == "Toggle" || t == "Gocoil" || t == "Rst";
        /// <summary>
        /// Tries a decimal number first, then "T" as 1 and "F" as 0, then an "H" prefix as base-16,
        /// e.g. "H1F" gives 31. Invalid hex returns false instead of throwing.
        /// </summary>
        public static bool TryConst(string a, out double v) { v=default; if (a==null) return false; if (TryNumber(a,out v)) return true; if (a=="T") { v=1; return true; } if (a=="F") { v=0; return true; } try { if (a.StartsWith("H")) { v=Convert.ToInt32(a.Substring(1),16); return true; } } catch (Exception) { return false; } return false; }
        public static bool IsConst(string a) => TryConst(a, out _);
    }

    // 单个指令
    internal sealed class LsItem
    {
        [JsonProperty("t")] public string T;     // NO/NC/Wire/Tmer/Cntup/Cmp/Coil
        [JsonProperty("a")] public string A;     // 第一参数:位/线圈 / 定时器名 / 输入
        [JsonProperty("op")] public string Op;  // 比较符(仅 Cmp)
        [JsonProperty("b")] public string B;     // 右值(Cmp 用) 或 预设值(定时器/计数器用)

        public LsItem() { }
        public LsItem(string t, string a) { T = t; A = a; }                        // 触点/线圈按默认
        public static LsItem No(string a) => new LsItem("NO", a);                   // 常开
        public static LsItem Nc(string a) => new LsItem("NC", a);                   // 常闭
        public static LsItem Wire() => new LsItem("Wire", "");                          // 通断
        public static LsItem Edge(string t, string a) => new LsItem(t, a);        // 上升沿/下降沿
        /// <summary>
        /// The operator is normalized on creation, so `Cmp("&gt;=", ...)` stores "&gt;=" while
        /// `Cmp("!=", ...)` stores "&lt;&gt;".
        /// </summary>
        public static LsItem Cmp(string op, string a, string b) => new LsItem("Cmp", a) { Op = LsTypes.NormalizeOp(op), B = b };

        /// <summary>
        /// Fields are immutable strings, so this copy shares no mutable state with the original.
        /// </summary>
        public LsItem Clone() => new LsItem { T=T, A=A, Op=Op, B=B};
    }

    // 一级 = 一个阶段,items>1 即并联
    internal sealed class LsStage
    {
        [JsonProperty("kind")] public string Kind = "Single"; // Single 或 Parallel
        [JsonProperty("items")] public List<LsItem> Items = new List<LsItem>();

        public static LsStage Single(LsItem it) => new LsStage { Kind = "Single", Items = new List<LsItem> { it } };
        public static LsStage Parallel(params LsItem[] items) => new LsStage { Kind = "Parallel", Items = new List<LsItem>(items) };
        /// <summary>
        /// Parallelism is decided by item count, not by `Kind`, so a "Parallel" stage holding one
        /// item reports false.
        /// </summary>
        public bool IsParallel => Items.Count > 1;
        /// <summary>
        /// Each item is cloned, so edits to the copy's items do not reach the original stage.
        /// </summary>
        public LsStage Clone() => new LsStage { Kind = Kind, Items = Items.Select(x => x.Clone()).ToList() };
    }

    // 输出线圈(仅最后一列) 或 输出箱(Box 行以上的单列输出指令)
    internal sealed class LsOutput
    {
        [JsonProperty("t")] public string T;     // Tmer/Cntup/Cmp/Coil/Toggle
        [JsonProperty("a")] public string A;     // 目标/线圈/定时器名
        [JsonProperty("p")] public int P;       // 预设
        [JsonProperty("r")] public string R;     // 保持存储区
        [JsonProperty("b")] public string B;     // Cmp 右值
        [JsonProperty("c")] public string C;     // Cmp 比较符
        [JsonProperty("g")] public int Gap; // 相对上一输出/总线间隔列数（仅 Gocoil 用）

        /// <summary>
        /// Sets the preset to 10, so `Make` overrides it and JSON without a "p" value keeps 10.
        /// </summary>
        public LsOutput() { P = 10; }
        public static LsOutput Make(string t, string a, int p) => new LsOutput { T = t, A = a, P = p };
        public LsOutput Clone() => new LsOutput { T=T, A=A, P=P, R=R, B=B, C=C, Gap=Gap};
    }

    // 一行:左→右的折叠线
    internal sealed class LsNode
    {
        public LsStage Stage;    // 经过某列的触点层级(可为空=该列只有直通)
        public LsOutput Output;  // 在该列结束线路并触发输出
        public int StageIndex;   // >=0 则代表 Stage 存放在 stages[StageIndex]
        public int OutputIndex;  // >=0 则代表 Output 存放在 outputs[OutputIndex]
        /// <summary>
        /// Decided only by `StageIndex`, independent of whether `Stage` is set.
        /// </summary>
        public bool IsStage => StageIndex >= 0;
    }

    // 单行:Conn — [f,t] 段内所有指令按 AND 串联,多段为 OR 并联
    internal sealed class LsSpan
    {
        [JsonProperty("f")] public int From;   // 起始列索引(含)
        [JsonProperty("t")] public int To;     // 终止列索引(含)
        [JsonProperty("items")] public List<LsItem> Items;   // 段内按顺序 AND 串联的指令

        public LsSpan() { Items = new List<LsItem>(); }

        /// <summary>
        /// The collection initializer adds `it` to the list the constructor created, giving a
        /// one-item span.
        /// </summary>
        public static LsSpan Make(int from, int to, LsItem it) => new LsSpan { From = from, To = to, Items = { it } };
        public LsSpan Clone() { var s = new LsSpan { From = From, To = To, Items = new List<LsItem>() }; foreach (var it in Items) s.Items.Add(it.Clone()); return s; }
    }
}
