/*
 * Builds and filters completion suggestions for a Structured Text editor, with no UI involved.
 * Build assembles one pool from bound external variables, tokens of the current source, fixed
 * address samples, parser function names, lexer keywords, type names and snippets, and drops any
 * later entry whose insert text repeats an earlier one. Query narrows that pool for the word that
 * CurrentWord extracts at the caret. IsInCommentOrString tells a caller when the caret sits in a
 * comment or string. The numeric order of the kinds drives both sorting and the round-robin mix
 * shown for an empty word.
 */
using System;
using System.Collections.Generic;

namespace zenrelin.ModbusSimulator
{
    /// <summary>补全候选来源。</summary>
    internal enum StCompletionKind
    {
        /// <summary>
        /// The numeric value of each kind is its sort rank in Compare and its bucket index in
        /// Query, which allocates exactly seven buckets, so adding or reordering kinds changes
        /// both.
        /// </summary>
        Variable,
        Address,
        Local,
        Function,
        Type,
        Keyword,
        Snippet,
    }

    /// <summary>一条补全候选（显示 / 插入 / 说明 / 光标偏移）。</summary>
    internal sealed class StCompletionItem
    {
        /// <summary>
        /// Text shown in the list and the second sort key after Kind.
        /// </summary>
        public string Display;
        /// <summary>
        /// Text placed into the editor; AddItem rejects empty values and de-duplicates on this
        /// field case-insensitively.
        /// </summary>
        public string Insert;
        /// <summary>
        /// Side description, typically a bound address or type followed by a remark, or a function
        /// signature.
        /// </summary>
        public string Detail;
        public StCompletionKind Kind;
        /// <summary>
        /// Caret position counted from the start of Insert; AddItem turns zero, negative or
        /// too-large values into Insert.Length, so the caret lands at the end.
        /// </summary>
        public int CaretOffset;
        /// <summary>
        /// Strings tested by Matches against the typed word; when null, AddItem fills it with
        /// Display and Insert.
        /// </summary>
        public string[] Match;
    }

    /// <summary>
    /// Structured Text 输入补全（纯逻辑、无 UI）。候选按类别排序；
    /// 输入时按「前缀匹配优先、否则包含匹配」过滤。
    /// </summary>
    internal static class StCompletion
    {
        /// <summary>
        /// Detail text for keywords, looked up case-insensitively; keywords missing here get a
        /// generic fallback in Build.
        /// </summary>
        private static readonly Dictionary<string, string> KeywordDesc =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "VAR", "变量声明区" },
            { "END_VAR", "声明区结束" }, { "VAR_INPUT", "输入形参区" }, { "VAR_OUTPUT", "输出形参区" },
            { "VAR_IN_OUT", "输入输出形参区" },
            { "OF", "数组元素类型/范围" }, { "CONSTANT", "常量修饰" },
            { "RETURN", "提前返回" }, { "IF", "条件语句" }, { "THEN", "IF 分支" },
            { "ELSIF", "ELSIF 分支" }, { "ELSE", "ELSE 分支" }, { "END_IF", "IF 结束" },
            { "CASE", "分支语句" }, { "END_CASE", "CASE 结束" }, { "FOR", "FOR 循环" },
            { "TO", "FOR 上限" }, { "BY", "FOR 步长" }, { "DO", "循环体开始" },
            { "END_FOR", "FOR 结束" }, { "WHILE", "WHILE 循环" }, { "END_WHILE", "WHILE 结束" },
            { "REPEAT", "REPEAT 循环" }, { "UNTIL", "REPEAT 结束条件" }, { "END_REPEAT", "REPEAT 结束" },
            { "TRUE", "布尔真" }, { "FALSE", "布尔假" }, { "AND", "逻辑与" },
            { "OR", "逻辑或" }, { "XOR", "逻辑异或" }, { "NOT", "逻辑非" },
            { "MOD", "取模" },
        };

        /// <summary>
        /// Signature and help text for built-in functions, keyed case-insensitively; a function
        /// name absent here falls back to a generic description.
        /// </summary>
        private static readonly Dictionary<string, string> FunctionDesc =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "ABS", "ABS(/* IN1 */)  - 绝对值。" },
            { "MAX", "MAX(/* IN1 */, /* IN2 */)  - 返回 IN1,IN2 中的较大值。" },
            { "MIN", "MIN(/* IN1 */, /* IN2 */)  - 返回 IN1,IN2 中的较小值。" },
            { "LIMIT", "LIMIT(MIN := /* MN */, IN := /* IN1 */, MAX := /* MX */)  - 将 MIN,MAX 值范围外的值限制为 MIN 或 MAX。" },
            { "SEL", "SEL(G := /* G */, IN0 := /* IN0 */, IN1 := /* IN1 */)  - 选择 IN0 或 IN1；G=false 时返回 IN0，G=true 时返回 IN1。" },
            { "MUX", "MUX(K := /* K */, /* IN0... */)  - 从 IN0... 中选择 K 所在索引的值（0 为 IN0，1 为 IN1...）。" },
            { "SQRT", "SQRT(/* IN1 */)  - 返回输入值的平方根（负值返回 0）。" },
            { "TRUNC", "TRUNC(/* IN */)  - 返回输入值的整数部分。" },
            { "LN", "LN(/* IN1 */)  - 返回输入值的自然对数。" },
            { "LOG", "LOG(/* IN1 */)  - 返回输入值的以 10 为底的对数。" },
        };

        /// <summary>内建类型名。</summary>
        private static readonly string[] TypeNames =
        {
            "BOOL", "SINT", "INT", "DINT", "USINT", "UINT", "UDINT", "REAL", "STRING",
        };

        /// <summary>地址常量样例。</summary>
        private static readonly string[] DeviceSamples =
        {
            "%I0.0", "%I0.1", "%I0.2", "%I0.3", "%I0.4", "%I0.5", "%I0.6", "%I0.7",
            "%I1.0", "%I1.1", "%I1.2", "%I1.3", "%I1.4", "%I1.5", "%I1.6", "%I1.7",
            "%IX0.0", "%IX0.1", "%IX0.2",
        };

        /// <summary>
        /// 依据当前上下文构建全量候选池（变量 → 地址 → 局部 → 内建 → 关键字 → 类型 → 模板）。
        /// 变量名/地址来自绑定；局部变量通过简单启发提取（`VAR` 区内的 `Ident : Type;` 形式）；
        /// 其余全内置。
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static List<StCompletionItem> Build(List<LogicVar> externalVars, string source)
        {
            // Candidates in insertion order; Query re-sorts, so this order only decides which
            // duplicate survives.
            var pool = new List<StCompletionItem>();
            // Holds every Insert already added, ignoring case; an earlier source wins, e.g. a
            // local declared with the same name as an external variable is dropped.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // External variables are added first, so their entries take precedence over any later
            // duplicate.
            if (externalVars != null)
            {
                foreach (var v in externalVars)
                {
                    // Entries without a name produce no candidate at all, not even an address one.
                    if (v == null || string.IsNullOrEmpty(v.Name)) continue;
                    string typ = LogicTypes.Name(v.Type);
                    // A null Address or an empty Raw both count as unbound and yield null here.
                    string addr = v.Address != null && !string.IsNullOrEmpty(v.Address.Raw) ? v.Address.Raw : null;
                    // The address item carries the variable name and type in Match, so typing the
                    // name also finds its address.
                    if (addr != null)
                    {
                        AddItem(pool, seen, new StCompletionItem
                        {
                            Display = addr,
                            Insert = addr,
                            Detail = v.Name + "  // " + typ + "（外部）",
                            Kind = StCompletionKind.Address,
                            Match = new[] { addr, v.Name, typ },
                        });
                    }
                    // Names with non-ASCII characters or a leading digit are not offered as
                    // identifiers; such a variable is still reachable through its address item.
                    if (IsAsciiIdent(v.Name))
                    {
                        AddItem(pool, seen, new StCompletionItem
                        {
                            Display = v.Name,
                            Insert = v.Name,
                            Detail = (addr ?? "未绑定") + "  // " + typ + "（外部变量）",
                            Kind = StCompletionKind.Variable,
                            Match = new[] { v.Name, addr ?? "", typ },
                        });
                    }
                }
            }

            // 局部变量：扫描 VAR 区（VAR/VAR CONSTANT）内的 Ident : Type 形式。
            var toks = StLexer.Tokenize(source ?? "");
            // True between a VAR-family keyword and END_VAR; it is not nested, so the first
            // END_VAR closes any open section.
            bool inVar = false;
            for (int i = 0; i < toks.Count; i++)
            {
                var t = toks[i];
                // Address tokens are collected anywhere in the source, not only inside
                // declarations.
                if (t.Kind == StTokenKind.Address)
                {
                    AddItem(pool, seen, new StCompletionItem
                    {
                        Display = t.Text,
                        Insert = t.Text,
                        Detail = "地址常量（直插入）",
                        Kind = StCompletionKind.Address,
                        Match = new[] { t.Text },
                    });
                }
                if (t.Kind == StTokenKind.Keyword)
                {
                    // VAR, VAR_INPUT, VAR_OUTPUT and VAR_IN_OUT all start with "VAR" and open a
                    // section; END_VAR does not, so it reaches the next check.
                    if (t.Text.StartsWith("VAR", StringComparison.OrdinalIgnoreCase)) { inVar = true; continue; }
                    if (t.Text.StartsWith("END_VAR", StringComparison.OrdinalIgnoreCase)) { inVar = false; continue; }
                }
                // VAR 区内：Ident 后跟 ":"，或跟 "AT 地址 :"
                int colon = i + 1;
                if (inVar && i + 3 < toks.Count && string.Equals(toks[i + 1].Text, "AT", StringComparison.OrdinalIgnoreCase)) colon = i + 3;
                if (inVar && colon < toks.Count && toks[colon].Kind == StTokenKind.Symbol && toks[colon].Text == ":")
                {
                    // Keyword tokens are accepted too, so a keyword-spelled name before ":" still
                    // becomes a local.
                    if (t.Kind == StTokenKind.Ident || t.Kind == StTokenKind.Keyword)
                    {
                        // The token after ":" is taken as the type text; at the end of the token
                        // list the type is left empty.
                        string type = (colon + 1 < toks.Count) ? toks[colon + 1].Text : "";
                        AddItem(pool, seen, new StCompletionItem
                        {
                            Display = t.Text,
                            Insert = t.Text,
                            Detail = type + "  // 局部变量",
                            Kind = StCompletionKind.Local,
                            Match = new[] { t.Text },
                        });
                    }
                }
            }

            // Fixed samples come after bound and source addresses, so a sample already seen there
            // is skipped.
            foreach (var sample in DeviceSamples)
            {
                AddItem(pool, seen, new StCompletionItem
                {
                    Display = sample,
                    Insert = sample,
                    Detail = "地址操作数（运行前补齐站内全部映射项）",
                    Kind = StCompletionKind.Address,
                    Match = new[] { sample },
                });
            }

            // 内建函数/FB（来自 StParser.FunctionNames）
            var fns = new List<string>(StParser.FunctionNames);
            // Sorting only fixes insertion order; Query sorts again by kind and display.
            fns.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (var f in fns)
            {
                string desc;
                // Example: "ABS" finds its entry, while a parser function with no entry gets the
                // generic text.
                if (!FunctionDesc.TryGetValue(f, out desc)) desc = f + "  // IEC 61131-3 内建函数";
                // For "ABS" Insert is "ABS()" and CaretOffset is 4, between the parentheses.
                AddItem(pool, seen, new StCompletionItem
                {
                    Display = f + "()",
                    Insert = f + "()",
                    Detail = desc,
                    Kind = StCompletionKind.Function,
                    Match = new[] { f },
                    CaretOffset = f.Length + 1, // 光标落入括号内
                });
            }

            // 关键字
            var kws = new List<string>(StLexer.Keywords);
            // Sorted case-insensitively so insertion order is stable regardless of the lexer's own
            // ordering.
            kws.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (var kw in kws)
            {
                // Words that are parser functions or parse as types are left to the function and
                // type sections, so each appears once under the more specific kind.
                if (StParser.FunctionNames.Contains(kw)) continue;
                if (IsTypeName(kw)) continue;
                string desc;
                // Keywords missing from KeywordDesc get the generic reserved-word text.
                if (!KeywordDesc.TryGetValue(kw, out desc)) desc = "IEC 61131-3 预留字";
                AddItem(pool, seen, new StCompletionItem
                {
                    Display = kw,
                    Insert = kw,
                    Detail = desc,
                    Kind = StCompletionKind.Keyword,
                    Match = new[] { kw },
                });
            }

            // 类型名
            foreach (var tn in TypeNames)
            {
                // A name already added earlier, for example as a keyword, is dropped here by the
                // seen set.
                AddItem(pool, seen, new StCompletionItem
                {
                    Display = tn,
                    Insert = tn,
                    Detail = "内建数据类型",
                    Kind = StCompletionKind.Type,
                    Match = new[] { tn },
                });
            }

            // 代码模板片段
            AddItem(pool, seen, new StCompletionItem
            {
                Display = "VAR … END_VAR",
                Insert = "VAR\n    \nEND_VAR",
                Detail = "局部变量声明块。",
                Kind = StCompletionKind.Snippet,
                Match = new[] { "VAR … END_VAR", "END_VAR", "var" },
                CaretOffset = 3, // 光标放在 VAR 之后
            });
            // No CaretOffset is set, so AddItem places the caret at the end of the inserted text.
            AddItem(pool, seen, new StCompletionItem
            {
                Display = "IF … THEN … END_IF",
                Insert = "IF :=  THEN \n    \nEND_IF;",
                Detail = "空块 IF 条件语句。",
                Kind = StCompletionKind.Snippet,
                Match = new[] { "IF … THEN … END_IF", "END_IF", "then" },
            });
            // The Match list includes ELSE and END_IF, so typing either word also offers this
            // template.
            AddItem(pool, seen, new StCompletionItem
            {
                Display = "IF … ELSE … END_IF",
                Insert = "IF :=  THEN \n    \nELSE\n    \nEND_IF;",
                Detail = "空块 IF/ELSE 条件语句。",
                Kind = StCompletionKind.Snippet,
                Match = new[] { "IF … ELSE … END_IF", "ELSE", "END_IF" },
                CaretOffset = 6,
            });
            // No CaretOffset, so the caret goes to the end of the inserted text.
            AddItem(pool, seen, new StCompletionItem
            {
                Display = "FOR … DO … END_FOR",
                Insert = "FOR  :=  TO  DO\n    \nEND_FOR;",
                Detail = "空块 FOR 循环语句（固定次数）。",
                Kind = StCompletionKind.Snippet,
                Match = new[] { "FOR … DO … END_FOR", "END_FOR", "for" },
            });
            // The Match list adds END_WHILE and lowercase "while"; matching ignores case.
            AddItem(pool, seen, new StCompletionItem
            {
                Display = "WHILE … DO … END_WHILE",
                Insert = "WHILE  DO\n    \nEND_WHILE;",
                Detail = "空块 WHILE 循环语句（条件为假时停止）。",
                Kind = StCompletionKind.Snippet,
                Match = new[] { "WHILE … DO … END_WHILE", "END_WHILE", "while" },
                CaretOffset = 6,
            });
            // UNTIL and END_REPEAT in Match let those words bring up this template as well.
            AddItem(pool, seen, new StCompletionItem
            {
                Display = "REPEAT … UNTIL … END_REPEAT",
                Insert = "REPEAT\n    \nUNTIL \nEND_REPEAT;",
                Detail = "空块 REPEAT 循环语句（条件为真时停止，至少执行一次）。",
                Kind = StCompletionKind.Snippet,
                Match = new[] { "REPEAT … UNTIL … END_REPEAT", "UNTIL", "END_REPEAT" },
                CaretOffset = 9,
            });

            // The caller keeps this pool and passes it to Query for each keystroke.
            return pool;
        }

        /// <summary>按输入词过滤：`word` 前缀匹配优先，否则包含匹配，最多返回 max 条。</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static List<StCompletionItem> Query(List<StCompletionItem> pool, string word, int max)
        {
            var list = new List<StCompletionItem>();
            if (pool == null) return list;
            // A zero or negative limit falls back to 12 items.
            if (max < 1) max = 12;
            // Surrounding whitespace is ignored, so a blank word takes the empty-input branch.
            string t = (word ?? "").Trim();
            if (t.Length == 0)
            {
                // 空输入：按类别轮流取候选，给出混合列表（受 max 截断）。
                var all = new List<StCompletionItem>(pool);
                // Sorting first means each bucket is in case-insensitive display order before the
                // round-robin starts.
                all.Sort(Compare);
                var buckets = new List<StCompletionItem>[7];
                for (int i = 0; i < buckets.Length; i++) buckets[i] = new List<StCompletionItem>();
                foreach (var item in all) buckets[(int)item.Kind].Add(item);
                // Round r takes the r-th item of every bucket. With max 12 and all seven kinds
                // present, round 0 gives one item per kind and round 1 adds five more, taken from
                // the first five kinds that still have a second item. At most 30 rounds run.
                for (int round = 0; round < 30 && list.Count < max; round++)
                {
                    bool any = false;
                    for (int b = 0; b < buckets.Length && list.Count < max; b++)
                    {
                        if (round < buckets[b].Count)
                        {
                            list.Add(buckets[b][round]);
                            any = true;
                        }
                    }
                    // Stops early once every bucket is exhausted, before reaching the round limit.
                    if (!any) break;
                }
                return list;
            }
            var prefix = new List<StCompletionItem>();
            var contains = new List<StCompletionItem>();
            foreach (var item in pool)
            {
                // An item matched by prefix is not also placed in the contains list, so it appears
                // at most once.
                if (Matches(item, t, true)) prefix.Add(item);
                else if (Matches(item, t, false)) contains.Add(item);
            }
            // Each group is sorted by kind, then display, before concatenation, so prefix hits of
            // every kind precede all substring hits.
            prefix.Sort(Compare);
            contains.Sort(Compare);
            foreach (var it in prefix) { if (list.Count >= max) break; list.Add(it); }
            foreach (var it in contains) { if (list.Count >= max) break; list.Add(it); }
            return list;
        }

        /// <summary>
        /// 由全文与 caret 推断当前正在输入的单词（字母/数字/下划线/点/#）。
        /// `start` 为单词起始索引（用于整词替换）；全文为空时返回空串。
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string CurrentWord(string text, int caret, out int start)
        {
            // start is set before clamping, so for empty text it returns the caller's caret
            // unchanged.
            start = caret;
            if (string.IsNullOrEmpty(text)) return "";
            if (caret < 0) caret = 0;
            if (caret > text.Length) caret = text.Length;
            int s = caret;
            // Walks left from the caret over letters, digits, '_', '.' and '#'.
            // char.IsLetterOrDigit also accepts non-ASCII letters. '%' stops the scan, so for
            // "%I0." the word is "I0.", which matches the address samples only by substring.
            while (s > 0)
            {
                char c = text[s - 1];
                if (!(char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == '#')) break;
                s--;
            }
            start = s;
            // Only text left of the caret counts; characters after it are not part of the returned
            // word.
            return text.Substring(s, caret - s);
        }

        /// <summary>
        /// caret 落在行注释 `//…`、块注释 `(* … *)` / `/* … */` 或字符串 `'…'` / `"…"` 内时返回 true。
        /// 未闭合的字符串/注释一直算到 caret 为止。
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool IsInCommentOrString(string text, int pos)
        {
            // A position at or before the first character can't be inside anything.
            if (string.IsNullOrEmpty(text) || pos <= 0) return false;
            if (pos > text.Length) pos = text.Length;
            // At most one of line, block or str is true at a time, since each state consumes
            // characters until its own terminator.
            bool line = false, block = false;
            char blockCloser = '\0';
            bool str = false;
            char quote = '\0';
            int i = 0;
            while (i < pos)
            {
                char c = text[i];
                // The lookahead may read the character at pos itself, so a "//" starting one
                // character before the caret already counts as a comment.
                char c2 = (i + 1 < text.Length) ? text[i + 1] : '\0';
                if (line)
                {
                    // The newline ends the line comment and is itself consumed, so the next line
                    // starts in normal code.
                    if (c == '\n') line = false;
                    i++;
                    continue;
                }
                if (block)
                {
                    if (c == '*' && c2 == blockCloser) { block = false; i += 2; }
                    else i++;
                    continue;
                }
                if (str)
                {
                    // There is no escape handling: the next matching quote closes the string, the
                    // other quote character is plain text inside it, and a doubled quote closes
                    // and reopens it.
                    if (c == quote) str = false;
                    i++;
                    continue;
                }
                if (c == '/' && c2 == '/') { line = true; i += 2; continue; }
                if (c == '(' && c2 == '*') { block = true; blockCloser = ')'; i += 2; continue; }
                if (c == '/' && c2 == '*') { block = true; blockCloser = '/'; i += 2; continue; }
                // Example: for "x := 'ab" with pos 8, the quote at index 5 opens a string that
                // never closes, so the result is true.
                if (c == '\'' || c == '"') { str = true; quote = c; i++; continue; }
                i++;
            }
            return line || block || str;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void AddItem(List<StCompletionItem> pool, HashSet<string> seen, StCompletionItem item)
        {
            if (item == null || string.IsNullOrEmpty(item.Insert)) return;
            // HashSet.Add returns false for an Insert already present, ignoring case, so the first
            // item added wins.
            if (!seen.Add(item.Insert)) return; // 相同插入文本去重
            if (item.Match == null) item.Match = new[] { item.Display, item.Insert };
            // A value of 0 counts as unset, so an offset pointing before the first character
            // cannot be expressed.
            if (item.CaretOffset <= 0 || item.CaretOffset > item.Insert.Length) item.CaretOffset = item.Insert.Length;
            pool.Add(item);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool IsTypeName(string s)
        {
            LogicVarType t;
            // Whatever LogicTypes.TryParse accepts counts as a type, independent of the TypeNames
            // list.
            return LogicTypes.TryParse(s, out t);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool IsAsciiIdent(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            char c = name[0];
            // Only ASCII letters and '_' may start the name; digits are accepted from the second
            // character on.
            if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || c == '_')) return false;
            for (int i = 1; i < name.Length; i++)
            {
                char x = name[i];
                if (!((x >= 'A' && x <= 'Z') || (x >= 'a' && x <= 'z') || (x >= '0' && x <= '9') || x == '_')) return false;
            }
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool Matches(StCompletionItem item, string word, bool prefixOnly)
        {
            if (item.Match == null) return false;
            foreach (var s in item.Match)
            {
                // Null or empty match strings are skipped, such as the "" placed for an unbound
                // variable's address.
                if (string.IsNullOrEmpty(s)) continue;
                if (prefixOnly)
                {
                    // Prefix test ignoring case: "if" matches "IF" and "IF … THEN … END_IF".
                    if (s.StartsWith(word, StringComparison.OrdinalIgnoreCase)) return true;
                }
                else
                {
                    // Substring test ignoring case: "VAR" matches "END_VAR" here when no match
                    // string starts with it.
                    if (s.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }
            return false;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static int Compare(StCompletionItem a, StCompletionItem b)
        {
            // Kind ranks first in enum order, Variable through Snippet, so a variable sorts above
            // a keyword whatever their names.
            int k = ((int)a.Kind).CompareTo((int)b.Kind);
            if (k != 0) return k;
            // Ties within a kind are ordered by display text, ignoring case.
            return string.Compare(a.Display, b.Display, StringComparison.OrdinalIgnoreCase);
        }
    }
}
