using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json;

namespace zenrelin.ModbusSimulator
{
    /// <summary>整个梯形图程序</summary>
    internal sealed class LsProject
    {
        [JsonProperty("name")] public string Name;
        [JsonProperty("rungs")] public List<LsRung> Rungs;

        /// <summary>本地新建的内置变量工程需要在编译前自动绑定到外部变量</summary>
        [JsonIgnore] public bool NeedAutoBind;

        public LsProject()
        {
            Name = "梯形图程序";
            Rungs = new List<LsRung>();
        }

        /// <summary>空白工程：一条「导线 + 输出」的程序</summary>
        public static LsProject CreateBlank()
        {
            LsProject p = new LsProject();
            p.Name = "梯形图程序";
            p.Rungs.Add(LsRung.Make(LsOutput.Make(LsTypes.OT, "", 1000), LsStage.Single(LsItem.Wire())));
            p.NeedAutoBind = false;
            return p;
        }

        /// <summary>
        /// 演示工程：优先用全局变量监视里的数字量点位，没有时用内置名称。
        /// </summary>
        public static LsProject CreateDemo(List<WatchItem> watch)
        {
            List<string> names = new List<string>();
            if (watch != null)
            {
                foreach (WatchItem w in watch)
                {
                    if (w == null || string.IsNullOrEmpty(w.Name)) continue;
                    if (w.DataType != MbDataType.Bool) continue;
                    if (names.Contains(w.Name)) continue;
                    names.Add(w.Name);
                }
            }
            string[] def =
            {
                "切刀提升原点", "倍长模式自动送消失", "触摸开始按钮", "送料中", "倍长送消失保持",
                "切刀下降触发", "铜带将到接近传感器", "防止下降中再下降定时器", "下降触发条件（切刀下降、定）", "定长下降后的闪光端子"
            };
            Func<int, string> gx = delegate(int i)
            {
                return names.Count > 0 ? names[i % names.Count] : def[i % def.Length];
            };

            LsProject p = new LsProject();
            p.Name = "长度控制：定时器梯形图";
            p.Rungs.Add(LsRung.Make(LsOutput.Make(LsTypes.OT, gx(1), 1000),
                LsStage.Parallel(LsItem.No(gx(0)), LsItem.No(gx(1))), LsStage.Single(LsItem.Nc(gx(2)))));
            p.Rungs.Add(LsRung.Make(LsOutput.Make(LsTypes.OTon, gx(3), 1500), LsStage.Single(LsItem.No(gx(1)))));
            p.Rungs.Add(LsRung.Make(LsOutput.Make(LsTypes.OT, gx(4), 1000), LsStage.Single(LsItem.No(gx(3)))));
            p.Rungs.Add(LsRung.Make(LsOutput.Make(LsTypes.OSet, gx(6), 1000), LsStage.Single(LsItem.No(gx(5)))));
            p.Rungs.Add(LsRung.Make(LsOutput.Make(LsTypes.ORst, gx(6), 1000), LsStage.Single(LsItem.No(gx(7)))));
            p.Rungs.Add(LsRung.Make(LsOutput.Make(LsTypes.OT, gx(9), 1000),
                LsStage.Single(LsItem.No(gx(6))), LsStage.Single(LsItem.Nc(gx(8)))));

            p.NeedAutoBind = names.Count == 0;
            return p;
        }

        // ===================== JSON 读写 =====================

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// 把内置变量依次换成外部数字量变量（同名换成同一个），返回替换次数。
        /// </summary>
        public int AutoBind(List<LogicVar> external)
        {
            List<string> pool = new List<string>();
            if (external != null)
            {
                foreach (LogicVar v in external)
                {
                    if (v == null || string.IsNullOrEmpty(v.Name)) continue;
                    if (v.Type != LogicVarType.Bool) continue;
                    if (!pool.Contains(v.Name)) pool.Add(v.Name);
                }
            }
            if (pool.Count == 0) return 0;

            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int used = 0;
            int changed = 0;
            // 只换内置变量（非数值字面量/非外部变量/非绝对地址）
            Func<string, string> addr = delegate(string a)
            {
                if (string.IsNullOrEmpty(a)) return a;
                if (LsTypes.IsLiteral(a)) return a;
                if (ExternalVars.IsAbsoluteAddress(a)) return a;
                if (ExternalVars.Find(external, a) != null) return a;
                string target;
                if (!map.TryGetValue(a, out target))
                {
                    target = pool[used % pool.Count];
                    used++;
                    map[a] = target;
                }
                changed++;
                return target;
            };
            foreach (LsRung r in Rungs)
            {
                foreach (LsStage s in r.Stages)
                {
                    foreach (LsItem i in s.Items)
                    {
                        if (i.T != LsTypes.Nop) i.A = addr(i.A);
                    }
                }
                if (r.Spans != null)
                {
                    foreach (LsSpan sp in r.Spans)
                    {
                        foreach (LsItem i in sp.Items)
                        {
                            if (i.T != LsTypes.Nop) i.A = addr(i.A);
                        }
                    }
                }
                foreach (LsOutput o in r.Outputs()) o.A = addr(o.A);
            }
            if (changed > 0) NeedAutoBind = false;
            return changed;
        }

        public static LsProject FromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return CreateBlank();
            try
            {
                if (json.IndexOf("\"needProgram\"", StringComparison.Ordinal) >= 0
                    && json.IndexOf("\"rungs\"", StringComparison.Ordinal) >= 0)
                    return CreateBlank();
                LsProject p = JsonConvert.DeserializeObject<LsProject>(json);
                if (p == null || p.Rungs == null || p.Rungs.Count == 0) return CreateBlank();
                p.Normalize();
                return p;
            }
            catch
            {
                return CreateBlank();
            }
        }

        public LsProject Clone()
        {
            LsProject p = new LsProject();
            p.Name = Name;
            p.NeedAutoBind = NeedAutoBind;
            foreach (LsRung r in Rungs) p.Rungs.Add(r.Clone());
            return p;
        }

        /// <summary>读入或编辑后，把各种字段兜成合法形式</summary>
        public void Normalize()
        {
            if (Name == null) Name = "梯形图程序";
            if (Rungs == null) Rungs = new List<LsRung>();
            if (Rungs.Count == 0) Rungs.Add(CreateBlank().Rungs[0]);

            foreach (LsRung r in Rungs)
            {
                if (r.Stages == null || r.Stages.Count == 0)
                {
                    r.Stages = new List<LsStage>();
                    r.Stages.Add(LsStage.Single(LsItem.Wire()));
                }
                foreach (LsStage s in r.Stages)
                {
                    if (s.Items == null || s.Items.Count == 0) s.Items = new List<LsItem>() { LsItem.Wire() };
                    for (int i = 0; i < s.Items.Count; i++)
                    {
                        if (s.Items[i] == null) s.Items[i] = LsItem.Wire();
                        LsItem it = s.Items[i];
                        if (!LsTypes.IsItem(it.T)) it.T = LsTypes.Con;
                        // 导线不带任何变量；其余触点地址补成空串
                        if (it.T == LsTypes.Nop) { it.A = ""; it.B = ""; }
                        else if (it.A == null) it.A = "";
                        if (it.B == null) it.B = "";
                        if (LsTypes.IsCompare(it.T))
                        {
                            it.Op = LsTypes.NormalizeOp(it.Op);
                            if (string.IsNullOrEmpty(it.B)) it.B = "0";
                        }
                        else
                        {
                            it.Op = LsTypes.OEq;
                            it.B = "";
                        }
                    }
                    s.Kind = s.Items.Count > 1 ? LsTypes.SParA : LsTypes.SNode;
                }
                if (r.Chain == null) r.Chain = new List<LsOutput>();
                for (int i = r.Chain.Count - 1; i >= 0; i--)
                {
                    if (r.Chain[i] == null || !LsTypes.IsOutput(r.Chain[i].T)) r.Chain.RemoveAt(i);
                }
                if (r.Out == null) r.Out = new LsOutput();
                if (!LsTypes.IsOutput(r.Out.T)) r.Out.T = LsTypes.OT;
                r.EnsureGaps();
                foreach (LsOutput o in r.Outputs()) CleanOutput(o);
                NormalizeSpans(r);
            }
        }

        /// <summary>把跨段列（Spans）规范化：去空、把地址补成合法形式、把 From/To 夹在 [0, Stages.Count-1]</summary>
        private static void NormalizeSpans(LsRung r)
        {
            if (r.Spans == null) r.Spans = new List<LsSpan>();
            int colCount = r.Stages.Count;
            for (int si = r.Spans.Count - 1; si >= 0; si--)
            {
                LsSpan sp = r.Spans[si];
                if (sp == null || sp.Items == null || sp.Items.Count == 0 || colCount == 0)
                {
                    r.Spans.RemoveAt(si);
                    continue;
                }
                sp.From = Math.Max(0, Math.Min(sp.From, colCount - 1));
                sp.To = Math.Max(sp.From, Math.Min(sp.To, colCount - 1));
                for (int ii = sp.Items.Count - 1; ii >= 0; ii--)
                {
                    LsItem it = sp.Items[ii];
                    if (it == null) { sp.Items[ii] = LsItem.Wire(); continue; }
                    if (!LsTypes.IsItem(it.T)) it.T = LsTypes.Con;
                    if (it.T == LsTypes.Nop) { it.A = ""; it.B = ""; }
                    else if (it.A == null) it.A = "";
                    if (it.B == null) it.B = "";
                    if (LsTypes.IsCompare(it.T))
                    {
                        it.Op = LsTypes.NormalizeOp(it.Op);
                        if (string.IsNullOrEmpty(it.B)) it.B = "0";
                    }
                    else
                    {
                        it.Op = LsTypes.OEq;
                        it.B = "";
                    }
                }
            }
        }

        private static void CleanOutput(LsOutput o)
        {
            if (o.A == null) o.A = "";
            if (o.R == null) o.R = "";
            if (o.B == null) o.B = "";
            if (o.C == null) o.C = "";
            if (!LsTypes.IsMath(o.T)) { o.B = ""; o.C = ""; }
            else if (o.T == LsTypes.OPut) o.C = "";   // 传送只用 B，不需要 C
            if (o.P <= 0) o.P = LsTypes.DefaultPreset(o.T);
        }

        // ===================== 跨段列展开 =====================

        /// <summary>默认把跨段列展开为并联；要共享结果请用 ExpandSpans(true)</summary>
        public LsProject ExpandSpans()
        {
            return ExpandSpans(false);
        }

        /// <summary>
        /// 跨段列展开：
        ///   asChain=false —— 「并联」：把 Spans 里每条项复制进 [From..To] 列并联组。
        ///   asChain=true  —— 「共享结果」：每条 span 在每列收敛成一个带 Chain 的节点，
        ///     用同一个 key 标识，探针只挂在起始列。
        /// 没有跨段列时直接返回本工程。
        /// </summary>
        public LsProject ExpandSpans(bool asChain)
        {
            bool any = false;
            foreach (LsRung r in Rungs)
                if (r.Spans != null && r.Spans.Count > 0) { any = true; break; }
            if (!any) return this;
            LsProject p = Clone();
            for (int ri = 0; ri < p.Rungs.Count; ri++)
            {
                LsRung r = p.Rungs[ri];
                if (r.Spans == null) continue;
                for (int i = 0; i < r.Spans.Count; i++)
                {
                    LsSpan sp = r.Spans[i];
                    if (sp == null || sp.Items == null || sp.Items.Count == 0) continue;
                    int colCount = r.Stages.Count;
                    if (colCount == 0) continue;
                    int from = Math.Max(0, Math.Min(sp.From, colCount - 1));
                    int to = Math.Max(from, Math.Min(sp.To, colCount - 1));
                    for (int c = from; c <= to; c++)
                    {
                        if (!asChain)
                        {
                            // 并联到列上（逐项复制）
                            foreach (LsItem it in sp.Items)
                                r.Stages[c].Items.Add(it == null ? LsItem.Wire() : it.Clone());
                        }
                        else
                        {
                            // 合成「共享结果」节点 —— 节点里挂全部 items 作 Chain
                            LsItem cn = LsItem.Wire();
                            cn.Chain = new List<LsItem>();
                            foreach (LsItem it in sp.Items)
                                cn.Chain.Add(it == null ? LsItem.Wire() : it.Clone());
                            cn.ChainKey = "rung" + ri.ToString() + "_" + i.ToString();
                            cn.ChainProbe = (c == from);     // 探针只挂在第一格
                            r.Stages[c].Items.Add(cn);
                        }
                    }
                }
                r.Spans.Clear();
            }
            p.Normalize();
            return p;
        }

        /// <summary>统计元件个数（触点、跨段列项和输出），用于统计</summary>
        public int ElementCount()
        {
            int n = 0;
            foreach (LsRung r in Rungs)
            {
                foreach (LsStage s in r.Stages) n += s.Items.Count;
                if (r.Spans != null)
                    foreach (LsSpan sp in r.Spans) n += sp.Items.Count;
                n += r.OutputCount;
            }
            return n;
        }

        /// <summary>列出全部地址（去重），用于校验引用的外部变量是否存在</summary>
        public List<string> AllAddresses()
        {
            List<string> list = new List<string>();
            Action<string> add = delegate(string a)
            {
                if (string.IsNullOrEmpty(a)) return;
                string t = a.Trim();
                if (LsTypes.IsLiteral(t)) return;
                if (!list.Contains(t)) list.Add(t);
            };
            foreach (LsRung r in Rungs)
            {
                foreach (LsStage s in r.Stages)
                    foreach (LsItem i in s.Items) {
                        if (i.T == LsTypes.Nop) continue;
                        add(i.A);
                        if (LsTypes.IsCompare(i.T)) add(i.B);
                    }
                if (r.Spans != null)
                    foreach (LsSpan sp in r.Spans)
                        foreach (LsItem i in sp.Items) {
                            if (i.T == LsTypes.Nop) continue;
                            add(i.A);
                            if (LsTypes.IsCompare(i.T)) add(i.B);
                        }
                foreach (LsOutput o in r.Outputs())
                {
                    add(o.A);
                    if (!string.IsNullOrEmpty(o.R)) add(o.R);
                    if (LsTypes.IsMath(o.T)) { add(o.B); add(o.C); }
                }
            }
            return list;
        }

        /// <summary>
        /// 梯形图里「被读取」的地址（读接点、比较的左右、算术的右值），去掉其中的输出地址。
        /// 手填的额外读地址排在最前面；一个都没有时给出默认的几个名称。
        /// </summary>
        public List<string> InputAddresses(List<string> manual)
        {
            List<string> outputs = OutputAddresses();
            List<string> list = new List<string>();
            if (manual != null) foreach (string m in manual)
            {
                if (string.IsNullOrEmpty(m) || outputs.Contains(m) || list.Contains(m)) continue;
                list.Add(m);
            }
            Action<string> add = delegate(string token)
            {
                string t = (token ?? "").Trim();
                if (t.Length == 0 || LsTypes.IsLiteral(t)) return;
                if (outputs.Contains(t)) return;
                if (list.Contains(t)) return;
                list.Add(t);
            };
            foreach (LsRung r in Rungs)
            {
                foreach (LsStage s in r.Stages)
                    foreach (LsItem i in s.Items) {
                        if (i.T == LsTypes.Nop) continue;
                        add(i.A);
                        if (LsTypes.IsCompare(i.T)) add(i.B);
                    }
                if (r.Spans != null)
                    foreach (LsSpan sp in r.Spans)
                        foreach (LsItem i in sp.Items) {
                            if (i.T == LsTypes.Nop) continue;
                            add(i.A);
                            if (LsTypes.IsCompare(i.T)) add(i.B);
                        }
                foreach (LsOutput o in r.Outputs())
                {
                    if (!LsTypes.IsMath(o.T)) continue;
                    add(o.B); add(o.C);
                }
            }
            if (list.Count == 0)
            {
                list.Add("切刀提升原点");
                list.Add("触摸开始按钮");
                list.Add("切刀下降触发");
                list.Add("防止下降中再下降定时器");
            }
            return list;
        }

        /// <summary>梯形图里被写的地址（各种输出的目标地址，去重，去掉常量）</summary>
        public List<string> OutputAddresses()
        {
            List<string> list = new List<string>();
            foreach (LsRung r in Rungs)
            {
                foreach (LsOutput o in r.Outputs())
                {
                    string a = (o.A ?? "").Trim();
                    if (a.Length == 0 || LsTypes.IsConst(a)) continue;
                    if (!list.Contains(a)) list.Add(a);
                }
            }
            return list;
        }

        // ===================== 梯形图 IL 发射 =====================

        private static string Expr(LsItem it)
        {
            if (it == null || it.T == LsTypes.Nop || string.IsNullOrEmpty(it.A)) return "1";
            if (LsTypes.IsCompare(it.T)) return it.A + " " + LsTypes.NormalizeOp(it.Op) + " " + (string.IsNullOrEmpty(it.B) ? "0" : it.B);
            if (LsTypes.IsEdge(it.T)) return (it.T == LsTypes.Pd ? "up(" : "down(") + it.A + ")";
            if (it.T == LsTypes.Ni) return "!" + it.A;
            return it.A;
        }

        /// <summary>
        /// 把整条梯形图的列写成一条表达式：列间是「与」，列内（并联触点）是「或」。
        /// </summary>
        private static string RungExpression(LsRung r)
        {
            List<string> parts = new List<string>();
            foreach (LsStage s in r.Stages)
            {
                List<string> terms = new List<string>();
                foreach (LsItem it in s.Items) terms.Add(Expr(it));
                if (terms.Count == 0) terms.Add("1");
                string body = string.Join(" || ", terms.ToArray());
                parts.Add(terms.Count > 1 ? "(" + body + ")" : body);
            }
            if (parts.Count == 0) return "1";
            return string.Join(" && ", parts.ToArray());
        }

        public string BuildIl()
        {
            List<LsRung> rungs = ExpandSpans().Rungs;
            StringBuilder L = new StringBuilder();
            L.AppendLine("﻿.include \"ModbusDB.h\"");
            L.AppendLine("// 梯形图：" + Name);
            L.AppendLine();
            Action<LsItem, bool> writeSeries = delegate(LsItem it, bool first)
            {
                string a = it == null || it.T == LsTypes.Nop ? "" : it.A;
                if (LsTypes.IsCompare(it.T))
                {
                    L.AppendLine((first ? "0				Expression		" : "1				Expression_AND		")
                        + LsTypes.NormalizeOp(it.Op) + " " + a + ", " + (string.IsNullOrEmpty(it.B) ? "0" : it.B));
                }
                else
                {
                    bool flagCondition = first;
                    if (LsTypes.IsEdge(it.T))
                    {
                        L.AppendLine((first ? "0				LdP			" : "3				AndP	") + "\t" + a);
                        L.AppendLine(it.T == LsTypes.Pd ? "21				AndP" : "22				AndNP");
                    }
                    else if (string.IsNullOrEmpty(a))
                    {
                        L.AppendLine((first ? "0				LdP			" : "3				AndP	") + "[ true ]");
                    }
                    else
                    {
                        bool neg = it.T == LsTypes.Ni;
                        L.AppendLine((flagCondition ? (neg ? "0				LdNP	" : "0				LdP			") : (neg ? "3				AndNP	" : "3				AndP	")) + "\t" + a);
                    }
                }
            };
            for (int ri = 0; ri < rungs.Count; ri++)
            {
                LsRung r = rungs[ri];
                List<LsOutput> outputs = r.Outputs();
                StringBuilder chainText = new StringBuilder();
                foreach (LsOutput o in outputs) chainText.Append("[" + o.T + " " + o.A);
                L.AppendLine("// 第" + (ri + 1).ToString() + "段 " + RungExpression(r) + chainText.ToString());
                bool flagCondition = false;
                foreach (LsStage s in r.Stages)
                {
                    List<LsItem> items = s.Items.Count > 0 ? s.Items : new List<LsItem>() { LsItem.No("1") };
                    if (!flagCondition)
                    {
                        writeSeries(items[0], true);
                        for (int i = 1; i < items.Count; i++) writeSeries(items[i], true);
                        if (items.Count > 1) L.AppendLine("22				AndNP");
                        flagCondition = true;
                    }
                    else if (s.IsParallel)
                    {
                        writeSeries(items[0], true);
                        for (int i = 1; i < items.Count; i++) writeSeries(items[i], true);
                        L.AppendLine("22				AndNP");
                        L.AppendLine("41				Push");
                    }
                    else
                    {
                        writeSeries(items[0], false);
                    }
                }
                foreach (LsOutput o in outputs)
                {
                    string t = o.T;
                    if (t == LsTypes.ORst)
                    {
                        L.AppendLine("16				Out_RST		" + o.A);
                    }
                    else if (t == LsTypes.OSet)
                    {
                        L.AppendLine("16				Out_SET		" + o.A);
                    }
                    else if (t == LsTypes.OTon || t == LsTypes.OTf)
                    {
                        L.AppendLine(o.T + "\t" + o.A + ", " + Math.Round((o.P > 0 ? o.P : 1000) / 100.0).ToString("0", CultureInfo.InvariantCulture) + " (x100ms)");
                    }
                    else if (t == LsTypes.OCtu)
                    {
                        L.AppendLine("15				Out_TMMDH	" + o.A + ", " + (o.P > 0 ? o.P : 1).ToString() + (string.IsNullOrEmpty(o.R) ? "" : ", " + o.R));
                    }
                    else if (t == LsTypes.OPut)
                    {
                        L.AppendLine("14				Mov32		" + (string.IsNullOrEmpty(o.B) ? "0" : o.B) + ", " + o.A);
                    }
                    else if (LsTypes.IsMath(t))
                    {
                        L.AppendLine(LsTypes.IlMathOp(t).PadRight(8)
                            + (string.IsNullOrEmpty(o.B) ? "0" : o.B) + ", " + (string.IsNullOrEmpty(o.C) ? "0" : o.C) + ", " + o.A);
                    }
                    else
                    {
                        L.AppendLine("16				Out			" + o.A);
                    }
                }
                L.AppendLine();
            }
            return L.ToString();
        }

        /// <summary>
        /// 生成 ST 程序。跨段列先走 <see cref="ExpandSpans()"/>；
        /// 外部变量换成它的真实地址，常量换成 0 / 1。
        /// </summary>
        public string BuildSt(List<LogicVar> external)
        {
            List<LsRung> rungs = ExpandSpans().Rungs;
            Func<string, string> addr = delegate(string a)
            {
                if (string.IsNullOrEmpty(a)) return "1";
                double k;
                if (LsTypes.TryConst(a, out k)) return k == 0 ? "0" : "1";
                if (LsTypes.IsNumber(a)) return a.Trim();
                LogicVar v = ExternalVars.Find(external, a);
                if (v != null && v.Address != null && !string.IsNullOrEmpty(v.Address.Raw)) return v.Address.Raw;
                return a;
            };
            Func<LsItem, string, string> itemExpr = delegate(LsItem it, string key)
            {
                if (it == null || it.T == LsTypes.Nop) return "1";
                string a = addr(it.A);
                if (LsTypes.IsCompare(it.T))
                    return "(" + a + " " + LsTypes.NormalizeOp(it.Op) + " " + (string.IsNullOrEmpty(it.B) ? "0" : addr(it.B)) + ")";
                if (LsTypes.IsEdge(it.T))
                    return it.T + "(LIGHTER.FB." + key + "," + a + ")";
                if (it.T == LsTypes.Ni) return "!" + a;
                return a;
            };
            Func<LsStage, string, string> stageExpr = delegate(LsStage s, string key)
            {
                List<string> terms = new List<string>();
                for (int i = 0; i < s.Items.Count; i++) terms.Add(itemExpr(s.Items[i], key + "_" + i.ToString()));
                if (terms.Count == 0) return "1";
                if (terms.Count == 1) return terms[0];
                return "(" + string.Join(" || ", terms.ToArray()) + ")";
            };
            Func<LsRung, string, string> rungExpression = delegate(LsRung r, string key)
            {
                List<string> parts = new List<string>();
                for (int i = 0; i < r.Stages.Count; i++) parts.Add(stageExpr(r.Stages[i], key + "_" + i.ToString()));
                if (parts.Count == 0) return "1";
                return string.Join(" && ", parts.ToArray());
            };
            StringBuilder D = new StringBuilder();
            D.AppendLine("﻿debugversion: 203");
            D.AppendLine("// 梯形图：" + Name);
            D.AppendLine();
            for (int ri = 0; ri < rungs.Count; ri++)
            {
                LsRung r = rungs[ri];
                string expr = rungExpression(r, "rung" + (ri + 1).ToString());
                D.AppendLine("// 第" + (ri + 1).ToString());
                foreach (LsOutput o in r.Outputs())
                {
                    string a = addr(o.A);
                    string t = o.T;
                    if (t == LsTypes.OSet)
                    {
                        D.AppendLine("if (" + expr + ") {");
                        D.AppendLine("	写出 " + a + " 1;");
                        D.AppendLine("}");
                        continue;
                    }
                    if (t == LsTypes.ORst)
                    {
                        D.AppendLine("if (" + expr + ") {");
                        D.AppendLine("	写出 " + a + " 0;");
                        D.AppendLine("}");
                        continue;
                    }
                    if (t == LsTypes.OTon || t == LsTypes.OTf)
                    {
                        D.AppendLine(a + " = " + o.T + "(LIGHTER.FB." + a + "," + expr + ", " + (o.P > 0 ? o.P : 1000).ToString() + ");");
                        continue;
                    }
                    if (t == LsTypes.OCtu)
                    {
                        D.AppendLine(a + " = CTU(" + a + "," + expr + ", " + (o.P > 0 ? o.P : 1).ToString() + ", "
                            + (string.IsNullOrEmpty(o.R) ? "0" : addr(o.R)) + ");");
                        continue;
                    }
                    if (t == LsTypes.OPut)
                    {
                        D.AppendLine("if (" + expr + ") {");
                        D.AppendLine("	写出 " + a + " = " + addr(o.B) + ";");
                        D.AppendLine("}");
                        continue;
                    }
                    if (LsTypes.IsMath(t))
                    {
                        D.AppendLine("if (" + expr + ") {");
                        D.AppendLine("	写出 " + a + " = " + addr(o.B) + " " + LsTypes.MathOp(t) + " " + addr(o.C) + ";");
                        D.AppendLine("}");
                        continue;
                    }
                    D.AppendLine(a + " = " + expr + ";");
                }
                D.AppendLine();
            }
            return D.ToString();
        }
    }
}
