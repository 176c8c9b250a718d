/*
 * Compiles structured-text source into a LogicProgram by recursive descent over the tokens from
 * StLexer. Compile seeds a fresh parser with external screen variables. Run then alternates
 * between VAR sections, which register variables, and statements, which are appended to the
 * program body. Errors are collected as line-numbered diagnostics, not thrown, and Success simply
 * means the list stayed empty. Names and addresses are resolved through shared lookup tables
 * (declared names, address keys, external pools), so each repeated reference yields the same
 * LogicVar object. Every parsing loop forces the cursor forward when an iteration consumed
 * nothing, which guarantees termination on malformed input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace zenrelin.ModbusSimulator
{
    /// <summary>
    /// ST 表达式/语句 递归下降解析器：将 Token 流编译为 <see cref="LogicProgram"/>。
    /// 顶层可包含 VAR ... END_VAR 声明块与语句；声明的变量注册到 <see cref="LogicProgram.Vars"/>。
    /// </summary>
    internal sealed class StParser
    {
        /// <summary>
        /// Invariant culture makes decimal literals such as 1.5 parse with a dot whatever the
        /// Windows locale is.
        /// </summary>
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        private readonly string _source;
        /// <summary>
        /// Filled only through Error, which drops exact duplicates of line plus message.
        /// </summary>
        private readonly List<LogicDiagnostic> _errors = new List<LogicDiagnostic>();
        // 查找用变量表(大小写不敏感)
        private readonly Dictionary<string, LogicVar> _vars = new Dictionary<string, LogicVar>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Address key to variable, so two references to the same address share one LogicVar; the
        /// first entry is kept by VAR declarations but ResolveRef may overwrite it.
        /// </summary>
        private readonly Dictionary<string, LogicVar> _byKey = new Dictionary<string, LogicVar>(StringComparer.OrdinalIgnoreCase);
        // 两步编译：按变量名/地址 Key 复用外部(屏幕)变量，避免地址引用与 VAR 块重复
        private readonly HashSet<string> _externalNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// External variables with a valid identifier name, looked up by name; an entry leaves the
        /// pool once it is used or redeclared.
        /// </summary>
        private readonly Dictionary<string, LogicVar> _externalPool = new Dictionary<string, LogicVar>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// External variables keyed by address key, first occurrence per key; entries are dropped
        /// when a VAR declaration claims the same address with the same bit/word nature.
        /// </summary>
        private readonly Dictionary<string, LogicVar> _externalByKey = new Dictionary<string, LogicVar>(StringComparer.OrdinalIgnoreCase);
        private readonly LogicProgram _program = new LogicProgram();
        // 数组变量名 → {下限, 上限}；功能块实例名 → 功能块类型
        private readonly Dictionary<string, int[]> _arrays = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _fbTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Function blocks that can be declared as instances, with their inputs in the order the
        /// runtime's function of the same name takes them after the instance name.
        /// </summary>
        static readonly Dictionary<string, string[]> FbInputs = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "TON", new[] { "IN", "PT" } }, { "TOF", new[] { "IN", "PT" } }, { "CTU", new[] { "CU", "PV", "R" } },
            { "R_TRIG", new[] { "CLK" } }, { "F_TRIG", new[] { "CLK" } }
        };
        /// <summary>
        /// Shared placeholder returned for unresolvable references so parsing can continue; created
        /// lazily by Dummy and never added to the program's variables.
        /// </summary>
        private LogicVar _dummy;

        /// <summary>
        /// Set by Run; every helper below assumes the list is non-empty because Current and Peek
        /// fall back to its last element.
        /// </summary>
        private List<StToken> _tokens;
        private int _pos;

        // 内置函数名集合。
        internal static readonly HashSet<string> FunctionNames = new HashSet<string>(new[]
        {
            "AND","OR","XOR","NOT","ABS","SQRT","LN","LOG","EXP","SIN",
            "TON","TOF","CTU","R_TRIG","F_TRIG","MIN","MAX","LIMIT",
            "REAL_TO_INT","SHL","SEL","BCD_TO_INT"
        }, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A null externalVars list is allowed. Within the list, the first variable wins both for a
        /// key and for a name. Variables whose names are not valid identifiers are still reachable
        /// by address key.
        /// </summary>
        StParser(string source, List<LogicVar> externalVars)
        {
            _source = source ?? "";
            _program.Source = _source;
            // 先登记外部(屏幕)变量池，供解析时复用（避免地址重复引用）
            if (externalVars != null)
                foreach (var v in externalVars)
                {
                    // Null entries are skipped rather than rejected.
                    if (v == null) continue;
                    if (!_externalByKey.ContainsKey(v.Key)) _externalByKey[v.Key] = v;
                    if (ExternalVars.IsValidIdent(v.Name) && !_externalPool.ContainsKey(v.Name))
                    {
                        _externalPool[v.Name] = v;
                        _externalNames.Add(v.Name);
                    }
                }
        }

        // ==============================================================
        //  入口
        // ==============================================================
        public static LogicCompileResult Compile(string source) => Compile(source, null);

        /// <summary>
        /// Each call builds a new parser, so no variables or errors carry over between
        /// compilations.
        /// </summary>
        public static LogicCompileResult Compile(string source, List<LogicVar> externalVars)
        {
            var p = new StParser(source, externalVars);
            return p.Run();
        }

        LogicCompileResult Run()
        {
            _tokens = StLexer.Tokenize(_source);
            _pos = 0;
            // 循环解析顶层声明块与语句
            while (!AtEnd)
            {
                // Progress guard: an iteration that ends with the cursor unmoved, for example
                // after a failed Expect, is forced one token ahead by the check after the branch.
                int before = _pos;
                if (IsVarStart())
                {
                    ParseVarSection();
                }
                else
                {
                    var st = ParseStatement();
                    if (st != null) _program.Body.Items.Add(st);
                }
                // 防止无限循环
                if (_pos <= before) _pos++;
            }
            // A program object is returned even when errors exist, holding whatever was parsed.
            return new LogicCompileResult
            {
                Program = _program,
                Errors = _errors,
                Success = _errors.Count == 0
            };
        }

        // ==============================================================
        //  Token 辅助
        // ==============================================================
        bool AtEnd => _pos >= _tokens.Count || _tokens[_pos].Kind == StTokenKind.End;
        /// <summary>
        /// Clamps to the last token, so lookahead past the end keeps seeing it instead of throwing.
        /// </summary>
        StToken Current => _pos < _tokens.Count ? _tokens[_pos] : _tokens[_tokens.Count - 1];
        StToken Peek(int offset) { int p = _pos + offset; return p < _tokens.Count ? _tokens[p] : _tokens[_tokens.Count - 1]; }
        /// <summary>
        /// Stops on the last token; only the progress guards increment _pos directly, which can
        /// push it past the list and make AtEnd true through its first clause.
        /// </summary>
        void Advance() { if (_pos < _tokens.Count - 1) _pos++; }

        /// <summary>
        /// Keywords match case-insensitively, so "if" and "IF" are equal; symbols below must match
        /// exactly.
        /// </summary>
        bool IsKeyword(string word)
        {
            var t = Current;
            return t.Kind == StTokenKind.Keyword && string.Equals(t.Text, word, StringComparison.OrdinalIgnoreCase);
        }
        bool IsSymbol(string text) { var t = Current; return t.Kind == StTokenKind.Symbol && t.Text == text; }

        /// <summary>判断当前位置是否为顶层 VAR 块起始（只用于外层循环）</summary>
        bool IsVarStart()
        {
            // All five section keywords are parsed the same way; the kind of section is not
            // recorded.
            return IsKeyword("VAR") || IsKeyword("VAR_INPUT") || IsKeyword("VAR_OUTPUT")
                || IsKeyword("VAR_IN_OUT") || IsKeyword("VAR_GLOBAL") || IsKeyword("VARIABLES");
        }

        bool MatchKeyword(string word) { if (IsKeyword(word)) { Advance(); return true; } return false; }
        bool MatchSymbol(string text) { if (IsSymbol(text)) { Advance(); return true; } return false; }
        /// <summary>
        /// On failure the token is reported but not consumed, so the caller continues on the same
        /// token.
        /// </summary>
        bool ExpectKeyword(string word) { if (MatchKeyword(word)) return true; Error(Current.Line, "期望关键字 " + word + "，实际为「" + Current.Text + "」"); return false; }
        bool ExpectSymbol(string text) { if (MatchSymbol(text)) return true; Error(Current.Line, "期望符号 " + text + "，实际为「" + Current.Text + "」"); return false; }

        /// <summary>
        /// Repeated failed attempts at the same token would otherwise log identical messages; this
        /// linear scan collapses them.
        /// </summary>
        void Error(int line, string message)
        {
            foreach (var e in _errors)
            {
                if (e.Line == line && e.Message == message) return;
            }
            _errors.Add(new LogicDiagnostic(line, message));
        }

        // ==============================================================
        //  声明块解析
        //  支持的顶层形式：
        //    VAR var1:INT AT M0; var2:REAL := D10; END_VAR
        //    VAR_INPUT / VAR_OUTPUT ... END_VAR
        //    VAR mAlarm:BOOL:=FALSE; END_VAR
        //  注册的变量写入 _program.Vars
        // ==============================================================
        void ParseVarSection()
        {
            // Consumes the section keyword; RETAIN or NON_RETAIN qualifiers after it are skipped
            // and have no effect.
            Advance(); // VAR / VAR_INPUT ...
            while (IsKeyword("RETAIN") || IsKeyword("NON_RETAIN")) Advance();

            while (!AtEnd && !IsKeyword("END_VAR") && !IsKeyword("END_VARIABLES"))
            {
                int before = _pos;
                // Empty declarations such as ";;" are consumed and ignored.
                if (MatchSymbol(";")) continue; // 空语句（连续分号）
                // 变量名 token 允许是关键字类 token，取其原文作为名字
                var nt = Current;
                // Keyword tokens are accepted as names. Any other token is reported, and the rest
                // of that declaration is skipped up to its semicolon.
                if (nt.Kind != StTokenKind.Ident && nt.Kind != StTokenKind.Keyword) { Error(nt.Line, "此处应为变量名，实际为「" + nt.Text + "」"); SkipToSemicolon(); continue; }
                Advance();
                MbAddress addr = null;
                if (MatchKeyword("AT")) // 名称 AT 地址 : 类型
                {
                    if (MbAddress.TryParse(Current.Text, out MbAddress a0, out string aerr0)) addr = a0;
                    else Error(Current.Line, "AT 后的地址无效：" + aerr0);
                    Advance();
                }
                ExpectSymbol(":");
                // The type token is consumed whatever it is, so a missing type still advances the
                // cursor.
                var typeTok = Current; Advance();
                int[] bounds = null;
                if (typeTok.Kind == StTokenKind.Ident && string.Equals(typeTok.Text, "ARRAY", StringComparison.OrdinalIgnoreCase)) // ARRAY [下限..上限] OF 类型
                {
                    ExpectSymbol("[");
                    bounds = new int[2];
                    bounds[0] = (int)ParseNumberToken(Current); Advance();
                    ExpectSymbol("..");
                    bounds[1] = (int)ParseNumberToken(Current); Advance();
                    ExpectSymbol("]");
                    ExpectKeyword("OF");
                    typeTok = Current; Advance();
                }
                string fbType = FbInputs.ContainsKey(typeTok.Text) ? typeTok.Text.ToUpperInvariant() : null;
                // An unknown type is reported, but the declaration is still registered, using the
                // value TryParse left in vt.
                if (!LogicTypes.TryParse(typeTok.Text, out LogicVarType vt) && fbType == null) Error(typeTok.Line, "未知的变量类型「" + typeTok.Text + "」，请改为 BOOL/INT/UINT/DINT/REAL");
                if (IsKeyword("AT")) // AT + 地址
                {
                    Advance();
                    var at = Current;
                    // An invalid AT address is reported and skipped, and the variable continues
                    // without an address.
                    if (MbAddress.TryParse(at.Text, out MbAddress a, out string aerr)) { addr = a; Advance(); }
                    else { Error(at.Line, "AT 后的地址无效：" + aerr); Advance(); }
                }
                // has stays false unless a constant initializer is found below.
                bool has = false; double initVal = 0;
                if (MatchSymbol(":=")) // 初始化：地址或常量
                {
                    // An address after := sets the address, replacing one given by AT earlier in
                    // the same declaration.
                    if (Current.Kind == StTokenKind.Address) // 地址初始化
                    {
                        var at2 = Current;
                        if (MbAddress.TryParse(at2.Text, out MbAddress a2, out string aerr2)) addr = a2; else Error(at2.Line, "无效的地址：" + (aerr2));
                        Advance();
                    }
                    else
                    {
                        var ie = ParseExpr();
                        // Only a bare literal is accepted because ParseExpr does no folding: 1+2
                        // yields a BinaryExpr and -5 a UnaryExpr, so both are reported here.
                        if (ie is ConstExpr ce) { has = true; initVal = ce.Value; }
                        else Error(nt.Line, "变量「" + nt.Text + "」初始值必须是常量表达式");
                    }
                }
                // 同名变量：已存在但属于外部(屏幕)变量 → 两步编译的重新注册，允许并替换
                bool replacingExternal = _externalNames.Contains(nt.Text);
                // replacingExternal is true only while the name is still unclaimed in the external
                // pool; once ResolveRef has used it, the name sits in _vars and this branch
                // reports it as already declared.
                if (_vars.ContainsKey(nt.Text) && !replacingExternal)
                { Error(nt.Line, "变量「" + nt.Text + "」已声明"); }
                else
                {
                    // Removing the name from the pool makes later identifier references find this
                    // declaration through _vars.
                    if (replacingExternal)
                    {
                        _externalPool.Remove(nt.Text); _externalNames.Remove(nt.Text);
                    }
                    // Address-less variables get the key "<" plus their name. An initial value is
                    // recorded only for them, since an addressed variable reads its value from
                    // device memory.
                    var v = new LogicVar { Name = nt.Text, Address = addr, Type = vt,
                        Key = addr != null ? LogicTypes.Key(addr) : "<" + nt.Text,
                        DeclaredInVar = true, HasInitValue = has && addr == null, InitValue = initVal };
                    _vars[v.Name] = v;
                    // The first declared variable for an address keeps the key slot; later
                    // same-address declarations are registered by name only.
                    if (addr != null && !_byKey.ContainsKey(v.Key)) _byKey[v.Key] = v;
                    // VAR 块声明优先：同一地址且位/字属性相同的外部变量条目从外部查找表移除
                    if (addr != null && _externalByKey.TryGetValue(v.Key, out LogicVar ev) && ev != null && ev.Address != null && IsBitRef(ev.Address) == IsBitRef(addr)) _externalByKey.Remove(v.Key);
                    // Appended even when an earlier variable shares its address, so Vars may hold
                    // several entries for one key.
                    _program.Vars.Add(v);
                    if (bounds != null) _arrays[v.Name] = bounds;
                    if (fbType != null) _fbTypes[v.Name] = fbType;
                }
                // The progress guard after this covers declarations where nothing could be
                // consumed.
                ExpectSymbol(";");
                if (_pos <= before) _pos++;
            }
            // Reaching the end of input without END_VAR is reported here.
            if (!MatchKeyword("END_VARIABLES")) ExpectKeyword("END_VAR");
            MatchSymbol(";");
        }

        /// <summary>
        /// Error recovery: discards tokens up to and including the next semicolon, or to the end.
        /// </summary>
        void SkipToSemicolon()
        {
            while (!AtEnd && !IsSymbol(";")) Advance();
            MatchSymbol(";");
        }

        // ==============================================================
        //  语句解析
        // ==============================================================
        LogicStmt ParseStatement()
        {
            if (AtEnd) return null;
            // A stray semicolon is consumed and produces no statement.
            if (IsSymbol(";")) { Advance(); return null; }
            if (IsKeyword("IF")) return ParseIf();
            if (IsKeyword("CASE")) return ParseCase();
            if (IsKeyword("FOR")) return ParseFor();
            if (IsKeyword("WHILE")) return ParseWhile();
            if (IsKeyword("REPEAT")) return ParseRepeat();
            // The trailing semicolon after EXIT and RETURN is optional.
            if (IsKeyword("EXIT")) { int ln = Current.Line; Advance(); MatchSymbol(";"); return new ExitStmt { Line = ln }; }
            if (IsKeyword("RETURN")) { int ln = Current.Line; Advance(); MatchSymbol(";"); return new ReturnStmt { Line = ln }; }
            if (Current.Kind == StTokenKind.Ident && _fbTypes.ContainsKey(Current.Text) && Peek(1).Text == "(") return ParseFbCall();
            // Anything else is treated as an assignment, so an unexpected token surfaces as an
            // invalid-target error from ResolveRef.
            return ParseAssign();
        }

        /// <summary>
        /// 功能块调用 inst(IN := 表达式, PT := 表达式, Q => 变量); becomes the call of the runtime
        /// function named after the block, keyed by the instance name, whose result Q is kept in
        /// the instance variable and copied to each Q output.
        /// </summary>
        LogicStmt ParseFbCall()
        {
            var nameTok = Current;
            Advance(); Advance(); // 实例名 (
            var inst = _vars[nameTok.Text];
            string fb = _fbTypes[nameTok.Text];
            string[] inputs = FbInputs[fb];
            var args = new List<LogicExpr> { new StringExpr { Text = inst.Name, Line = nameTok.Line } };
            foreach (var unused in inputs) args.Add(Const(0, nameTok.Line));
            var block = new BlockStmt { Line = nameTok.Line };
            block.Items.Add(new AssignStmt { Target = inst, Value = new FuncExpr { Name = fb, Args = args, Line = nameTok.Line }, Line = nameTok.Line });
            while (!AtEnd && !IsSymbol(")"))
            {
                var pt = Current; Advance();
                int idx = Array.IndexOf(inputs, pt.Text.ToUpperInvariant());
                if (idx >= 0 && MatchSymbol(":=")) args[idx + 1] = ParseExpr();
                else if (string.Equals(pt.Text, "Q", StringComparison.OrdinalIgnoreCase) && MatchSymbol("=>"))
                {
                    var o = Current; Advance();
                    block.Items.Add(new AssignStmt { Target = ResolveRef(o, isTarget: true), Value = new VarExpr { Var = inst, Line = o.Line }, Line = o.Line });
                }
                else { Error(pt.Line, fb + " 没有参数「" + pt.Text + "」"); break; }
                if (!MatchSymbol(",")) break;
            }
            ExpectSymbol(")");
            ExpectSymbol(";");
            return block;
        }

        LogicStmt ParseAssign()
        {
            var name = Current;
            // The target token is consumed unconditionally so that the error path still advances.
            Advance();
            var target = ResolveRef(name, isTarget: true);
            // With := missing, the error is logged but the value is still parsed and a statement
            // is built, keeping the cursor moving through the rest of the line.
            if (!ExpectSymbol(":="))
            {
                var v = ParseExpr();
                MatchSymbol(";");
                return new AssignStmt { Target = target, Value = v, Line = name.Line };
            }
            var val = ParseExpr();
            ExpectSymbol(";");
            return new AssignStmt { Target = target, Value = val, Line = name.Line };
        }

        LogicStmt ParseIf()
        {
            int line = Current.Line;
            Advance(); // IF
            var cond = ParseExpr();
            ExpectKeyword("THEN");
            // The THEN body stops at whichever of the three keywords comes first; nested IFs
            // consume their own END_IF inside ParseStatement.
            var stmt = new IfStmt { Condition = cond, ThenBody = ParseStatementList("ELSIF", "ELSE", "END_IF"), Line = line };
            // ELSIF branches become nested IfStmts. IF a THEN x ELSIF b THEN y ELSE z gives
            // If(a){x} else {If(b){y} else {z}}, and last tracks the innermost node so the final
            // ELSE attaches there.
            var last = stmt;
            while (IsKeyword("ELSIF"))
            {
                int l2 = Current.Line;
                Advance();
                var c = ParseExpr();
                ExpectKeyword("THEN");
                var inner = new IfStmt { Condition = c, ThenBody = ParseStatementList("ELSIF", "ELSE", "END_IF"), Line = l2 };
                last.ElseBody = new List<LogicStmt> { inner };
                last = inner;
            }
            if (MatchKeyword("ELSE"))
                last.ElseBody = ParseStatementList("END_IF");
            // A missing END_IF yields two messages: the Expect error at the current token and this
            // one at the IF line.
            if (!ExpectKeyword("END_IF")) Error(line, "IF 语句缺少 END_IF");
            MatchSymbol(";");
            return stmt;
        }

        LogicStmt ParseCase()
        {
            int line = Current.Line;
            Advance(); // CASE
            var sel = ParseExpr();
            ExpectKeyword("OF");
            var stmt = new CaseStmt { Selector = sel, Line = line };
            // Branches are read until ELSE or END_CASE; an unrecognised label token is reported
            // and skipped one at a time.
            while (!AtEnd && !IsKeyword("ELSE") && !IsKeyword("END_CASE"))
            {
                int before = _pos;
                var labels = ParseCaseLabels();
                if (labels != null)
                {
                    var branch = new StCaseBranch { Labels = labels, Body = ParseCaseBody() };
                    stmt.Branches.Add(branch);
                }
                else { Error(Current.Line, "无效的 CASE 分支标记「" + Current.Text + "」"); Advance(); }
                if (_pos <= before) _pos++;
            }
            if (MatchKeyword("ELSE"))
                stmt.ElseBody = ParseStatementList("END_CASE");
            if (!ExpectKeyword("END_CASE")) Error(line, "CASE 语句缺少 END_CASE");
            MatchSymbol(";");
            // A CASE with neither a branch nor an ELSE is reported after the whole statement has
            // been consumed.
            if (stmt.Branches.Count == 0 && stmt.ElseBody == null)
                Error(line, "CASE 语句至少需要一个分支或 ELSE");
            return stmt;
        }

        /// <summary>
        /// Scans with a local index and commits to _pos only on success, so a null result leaves
        /// the cursor untouched for the caller's error path.
        /// </summary>
        List<StCaseLabel> ParseCaseLabels()
        {
            int i = _pos;
            var labels = new List<StCaseLabel>();
            while (true)
            {
                double sign = 1;
                // Labels are numeric literals with an optional leading minus; named constants are
                // not accepted.
                if (i < _tokens.Count && _tokens[i].Kind == StTokenKind.Symbol && _tokens[i].Text == "-") { sign = -1; i++; }
                if (i >= _tokens.Count || _tokens[i].Kind != StTokenKind.Number) return null;
                double from = sign * ParseNumberToken(_tokens[i]); i++;
                double to = from;
                if (i < _tokens.Count && _tokens[i].Kind == StTokenKind.Symbol && _tokens[i].Text == "..")
                {
                    i++;
                    double sign2 = 1;
                    if (i < _tokens.Count && _tokens[i].Kind == StTokenKind.Symbol && _tokens[i].Text == "-") { sign2 = -1; i++; }
                    if (i >= _tokens.Count || _tokens[i].Kind != StTokenKind.Number) return null;
                    to = sign2 * ParseNumberToken(_tokens[i]); i++;
                }
                // Ranges are normalised. "1, 5..3, -2:" gives the labels [1,1], [3,5] and [-2,-2].
                labels.Add(new StCaseLabel { From = Math.Min(from, to), To = Math.Max(from, to) });
                if (i < _tokens.Count && _tokens[i].Kind == StTokenKind.Symbol && _tokens[i].Text == ",") { i++; continue; }
                break;
            }
            // The label list must end with a colon, otherwise nothing is consumed.
            if (i >= _tokens.Count || _tokens[i].Kind != StTokenKind.Symbol || _tokens[i].Text != ":") return null;
            _pos = i + 1;
            return labels;
        }

        List<LogicStmt> ParseCaseBody()
        {
            var list = new List<LogicStmt>();
            while (!AtEnd)
            {
                // A Number token, or a minus before one, ends the body because it starts the next branch's labels.
                if (IsKeyword("ELSE") || IsKeyword("END_CASE") || Current.Kind == StTokenKind.Number
                    || (IsSymbol("-") && Peek(1).Kind == StTokenKind.Number)) break;
                int before = _pos;
                var st = ParseStatement();
                if (st != null) list.Add(st);
                if (_pos <= before) _pos++;
            }
            return list;
        }

        LogicStmt ParseFor()
        {
            int line = Current.Line;
            Advance(); // FOR
            var varTok = Current; Advance();
            // The loop variable is resolved like an assignment target, so it can be an address or
            // a declared name.
            var fvar = ResolveRef(varTok, isTarget: true);
            ExpectSymbol(":=");
            var from = ParseExpr();
            ExpectKeyword("TO");
            var to = ParseExpr();
            LogicExpr by = null;
            // By stays null when no BY clause is given.
            if (MatchKeyword("BY")) by = ParseExpr();
            ExpectKeyword("DO");
            var body = ParseStatementList("END_FOR");
            var stmt = new ForStmt { Var = fvar, From = from, To = to, By = by, Body = body, Line = line };
            if (!ExpectKeyword("END_FOR")) Error(line, "FOR 循环缺少 END_FOR");
            MatchSymbol(";");
            return stmt;
        }

        LogicStmt ParseWhile()
        {
            int line = Current.Line;
            Advance();
            var cond = ParseExpr();
            ExpectKeyword("DO");
            var body = ParseStatementList("END_WHILE");
            var stmt = new WhileStmt { Condition = cond, Body = body, Line = line };
            if (!ExpectKeyword("END_WHILE")) Error(line, "WHILE 循环缺少 END_WHILE");
            MatchSymbol(";");
            return stmt;
        }

        LogicStmt ParseRepeat()
        {
            int line = Current.Line;
            Advance(); // REPEAT
            // The body runs up to UNTIL; the semicolon after the condition is optional, and
            // END_REPEAT must follow.
            var body = ParseStatementList("UNTIL");
            ExpectKeyword("UNTIL");
            var cond = ParseExpr();
            MatchSymbol(";");
            var stmt = new RepeatStmt { Body = body, Until = cond, Line = line };
            if (!ExpectKeyword("END_REPEAT")) Error(line, "REPEAT 循环缺少 END_REPEAT");
            MatchSymbol(";");
            return stmt;
        }

        /// <summary>
        /// Stops at the first of the given keywords without consuming it, leaving the caller to
        /// expect the closing keyword.
        /// </summary>
        List<LogicStmt> ParseStatementList(params string[] stopWords)
        {
            var list = new List<LogicStmt>();
            while (!AtEnd)
            {
                bool stop = false;
                foreach (var w in stopWords)
                    if (IsKeyword(w)) { stop = true; break; }
                if (stop) break;
                int before = _pos;
                var st = ParseStatement();
                if (st != null) list.Add(st);
                if (_pos <= before) _pos++;
            }
            return list;
        }

        // ==============================================================
        //  表达式：优先级递归下降  OR → XOR → AND → 比较 → 加减 → 乘除 → 幂(**) → 一元 → 主表达式
        // ==============================================================
        LogicExpr ParseExpr() => ParseOr();

        /// <summary>
        /// Each binary level loops, so operators of equal precedence associate left: a OR b OR c
        /// becomes (a OR b) OR c.
        /// </summary>
        LogicExpr ParseOr()
        {
            var left = ParseXor();
            while (IsKeyword("OR"))
            {
                var opLine = Current.Line;
                Advance();
                left = MakeBinary("OR", left, ParseXor(), opLine);
            }
            return left;
        }

        LogicExpr ParseXor()
        {
            var left = ParseAnd();
            while (IsKeyword("XOR"))
            {
                var opLine = Current.Line;
                Advance();
                left = MakeBinary("XOR", left, ParseAnd(), opLine);
            }
            return left;
        }

        LogicExpr ParseAnd()
        {
            var left = ParseCompare();
            while (IsKeyword("AND"))
            {
                var opLine = Current.Line;
                Advance();
                left = MakeBinary("AND", left, ParseCompare(), opLine);
            }
            return left;
        }

        /// <summary>
        /// Comparisons also chain left, so a &lt; b &lt; c builds (a &lt; b) &lt; c.
        /// </summary>
        LogicExpr ParseCompare()
        {
            var left = ParseAdd();
            while (true)
            {
                var t = Current;
                if (t.Kind != StTokenKind.Symbol) break;
                string op = null;
                switch (t.Text)
                {
                    case "=": op = "="; break;
                    case "<>": op = "<>"; break;
                    case ">": op = ">"; break;
                    case ">=": op = ">="; break;
                    case "<": op = "<"; break;
                    case "<=": op = "<="; break;
                }
                if (op == null) break;
                Advance();
                left = MakeBinary(op, left, ParseAdd(), t.Line);
            }
            return left;
        }

        LogicExpr ParseAdd()
        {
            var left = ParseMul();
            // Parsing 1 - 2 - 3 builds (1 - 2) - 3.
            while (IsSymbol("+") || IsSymbol("-"))
            {
                var t = Current;
                string op = t.Text;
                int opLine = t.Line;
                Advance();
                left = MakeBinary(op, left, ParseMul(), opLine);
            }
            return left;
        }

        LogicExpr ParseMul()
        {
            var left = ParsePower();
            // MOD is a keyword token while * and / are symbols, so both kinds are tested.
            while (IsSymbol("*") || IsSymbol("/") || IsKeyword("MOD"))
            {
                var t = Current;
                string op = IsKeyword("MOD") ? "MOD" : t.Text;
                // `*` 后紧跟 `**` 时停止，乘法层不消费它
                if (op == "*" && Peek(1).Text == "**") break;
                int opLine = t.Line;
                Advance();
                left = MakeBinary(op, left, ParsePower(), opLine);
            }
            return left;
        }

        /// <summary>
        /// Right-associative through recursion: 2**3**2 becomes 2**(3**2) = 512.
        /// </summary>
        LogicExpr ParsePower()
        {
            // The operand comes from ParseUnary, so -2**2 becomes (-2)**2 = 4.
            var left = ParseUnary();
            if (IsSymbol("**"))
            {
                int opLine = Current.Line;
                Advance();
                // 右结合
                left = MakeBinary("**", left, ParsePower(), opLine);
            }
            return left;
        }

        /// <summary>
        /// Unary operators bind tighter than every binary level, so NOT a = b parses as (NOT a) =
        /// b.
        /// </summary>
        LogicExpr ParseUnary()
        {
            if (IsKeyword("NOT"))
            {
                int line = Current.Line;
                Advance();
                return new UnaryExpr { Op = "NOT", Operand = ParseUnary(), Line = line };
            }
            if (IsSymbol("-"))
            {
                int line = Current.Line;
                Advance();
                return new UnaryExpr { Op = "-", Operand = ParseUnary(), Line = line };
            }
            // Unary plus is dropped without building a node.
            if (IsSymbol("+"))
            {
                Advance();
                return ParseUnary();
            }
            return ParsePrimary();
        }

        LogicExpr ParsePrimary()
        {
            var t = Current;
            // Input that ends in the middle of an expression yields constant 0 without an error
            // from this method.
            if (AtEnd) return Const(0, t.Line);
            switch (t.Kind)
            {
                case StTokenKind.Number:
                    Advance(); return Const(ParseNumberToken(t), t.Line);
                case StTokenKind.String:
                    Advance(); return new StringExpr { Text = t.Text, Line = t.Line };
                default:
                    break;
            }
            // TRUE and FALSE become the constants 1 and 0, as BOOL values are numeric here.
            if (IsKeyword("TRUE")) { Advance(); return Const(1, t.Line); }
            if (IsKeyword("FALSE")) { Advance(); return Const(0, t.Line); }
            if (IsSymbol("("))
            {
                Advance();
                var e = ParseExpr();
                ExpectSymbol(")");
                return e; // 括号表达式
            }
            // 函数调用
            if ((t.Kind == StTokenKind.Ident || (t.Kind == StTokenKind.Keyword && FunctionNames.Contains(t.Text)))
                && Peek(1).Kind == StTokenKind.Symbol && Peek(1).Text == "(")
            {
                return ParseFunc();
            }
            // 引用（地址或 ST 变量名）
            if (t.Kind == StTokenKind.Address || t.Kind == StTokenKind.Ident)
            {
                Advance();
                return new VarExpr { Var = ResolveRef(t, isTarget: false), Line = t.Line };
            }
            // The bad token is consumed and replaced by 0 so that parsing of the surrounding
            // statement continues.
            Error(t.Line, "无效的表达式元素「" + t.Text + "」");
            Advance();
            return Const(0, t.Line);
        }

        LogicExpr ParseFunc()
        {
            var nameTok = Current;
            Advance(); // 函数名
            Advance(); // (
            var args = new List<LogicExpr>();
            // Arguments are comma-separated expressions; their count is not checked here.
            if (!IsSymbol(")"))
            {
                args.Add(ParseExpr());
                while (MatchSymbol(","))
                    args.Add(ParseExpr());
            }
            ExpectSymbol(")");
            // Names are upper-cased, so abs(x) and ABS(x) produce the same FuncExpr.
            var fn = new FuncExpr { Name = nameTok.Text.ToUpperInvariant(), Args = args, Line = nameTok.Line };
            // Unknown functions are reported but still returned as a node.
            if (!FunctionNames.Contains(fn.Name))
                Error(nameTok.Line, "不支持的函数「" + nameTok.Text + "」（请参考内置转换函数清单）");
            return fn;
        }

        // ==============================================================
        //  数值字面量（含 16#/8#/2#进制、BOOL#、TIME 时间字面量）
        // ==============================================================
        double ParseNumberToken(StToken t)
        {
            var text = t.Text;
            int hash = text.IndexOf('#');
            // With no '#' (or one at index 0), the text is parsed as a plain decimal or exponent
            // number.
            if (hash <= 0)
            {
                if (double.TryParse(text, NumberStyles.Float, Inv, out double d)) return d;
                Error(t.Line, "无效的数字字面量：" + text); return 0;
            }
            string baseSpec = text.Substring(0, hash).ToUpperInvariant();
            string body = text.Substring(hash + 1);
            try
            {
                // 16#FF gives Convert.ToInt64("FF", 16) = 255, and 2#101 gives 5. Invalid digits
                // throw, land in the catch and are reported below.
                if (baseSpec == "16" || baseSpec == "8" || baseSpec == "2")
                {
                    int fb = baseSpec == "16" ? 16 : baseSpec == "8" ? 8 : 2;
                    return Convert.ToInt64(body, fb);
                }
                // BOOL#TRUE and BOOL#1 give 1; any other body gives 0.
                if (baseSpec == "BOOL") return string.Equals(body, "TRUE", StringComparison.OrdinalIgnoreCase) || body == "1" ? 1 : 0;
                // Time literals are converted to milliseconds, for example T#2s gives 2000.
                if (baseSpec == "T" || baseSpec == "TIME") return ParseTimeLiteral(body);
                // Any other prefix, such as REAL#1.5, falls back to parsing the body as a number.
                if (double.TryParse(body, NumberStyles.Float, Inv, out double d2)) return d2;
            }
            catch { }
            Error(t.Line, "无效的数字字面量：" + text); return 0;
        }

        /// <summary>
        /// Only the first number and its unit are read. "500ms" gives 500, "1.5m" gives 90000, and
        /// "1s500ms" gives 1000 because its unit text starts with "s".
        /// </summary>
        static double ParseTimeLiteral(string body)
        {
            string v = body.Trim().ToLowerInvariant();
            int i = 0;
            while (i < v.Length && (char.IsDigit(v[i]) || v[i] == '.' || v[i] == '-')) i++;
            // An unreadable number yields 0 silently, since this static method cannot log an
            // error.
            if (i == 0 || !double.TryParse(v.Substring(0, i), NumberStyles.Float, Inv, out double num)) return 0;
            string unit = v.Substring(i).Trim();
            // "ms" must be tested before "s" and "m", or 500ms would be read as seconds or
            // minutes.
            if (unit.StartsWith("ms")) return num;
            if (unit.StartsWith("s")) return num * 1000;
            if (unit.StartsWith("m")) return num * 60000;
            if (unit.StartsWith("h")) return num * 3600000;
            // A missing or unknown unit leaves the number as milliseconds.
            return num; // 默认按毫秒
        }

        // ==============================================================
        //  构建表达式/变量引用
        // ==============================================================
        static LogicExpr Const(double v, int line) => new ConstExpr { Value = v, Line = line };

        static LogicExpr MakeBinary(string op, LogicExpr left, LogicExpr right, int line) =>
            new BinaryExpr { Op = op, Left = left, Right = right, Line = line };

        /// <summary>
        /// A reference counts as a bit when it has a bit index or its area is a bit device, so a
        /// word with a bit index, like a bit of a register, counts as a bit.
        /// </summary>
        static bool IsBitRef(MbAddress a) => a != null && (a.BitIndex >= 0 || zenrelin.MbCore.PlcMemory.IsBitDevice(a.Area));

        /// <summary>
        /// Address lookup order is declared or earlier references with a matching bit/word nature,
        /// then external variables with that key, then a new variable. Identifier lookup order is
        /// declared names, then the external pool.
        /// </summary>
        LogicVar ResolveRef(StToken t, bool isTarget)
        {
            if (t.Kind == StTokenKind.Address)
            {
                if (!MbAddress.TryParse(t.Text, out MbAddress a, out string err))
                { Error(t.Line, "无效的地址：" + err + "（" + t.Text + "）"); return Dummy(); }
                string key = LogicTypes.Key(a);
                // 只复用位/字属性一致的已知变量，否则同一 key 会对应两种引用方式
                bool refBit = IsBitRef(a);
                // A key match with the other bit/word nature is not reused; execution falls
                // through to the later steps.
                if (_byKey.TryGetValue(key, out var existing) && existing.Address != null && IsBitRef(existing.Address) == refBit) return existing;
                // 命中外部变量池(地址 Key 相同、位/字属性一致)时复用同一变量对象
                if (_externalByKey.TryGetValue(key, out var ext) && ext != null && ext.Address != null && IsBitRef(ext.Address) == refBit)
                { _byKey[key] = ext; _program.Vars.Add(ext); return ext; }
                // The new variable is named after the address text, and its type is inferred from
                // the address.
                var v = new LogicVar { Name = t.Text, Address = a, Type = LogicTypes.Infer(a), Key = key };
                // This overwrites any same-key entry of the other bit/word nature, so later
                // references of the new nature find this variable.
                _byKey[key] = v;
                _program.Vars.Add(v);
                return v;
            }
            if (t.Kind == StTokenKind.Ident)
            {
                if (_vars.TryGetValue(t.Text, out var lv)) return _arrays.TryGetValue(t.Text, out var bounds) && IsSymbol("[") ? ArrayElement(lv, bounds) : lv;
                if (_externalPool.TryGetValue(t.Text, out var ex))
                {
                    // 复用外部(屏幕)变量并注册；后续 VAR 声明可替换它
                    _vars[t.Text] = ex; _byKey[ex.Key] = ex; _program.Vars.Add(ex);
                    // Removing the name ensures a second reference is served from _vars, and marks
                    // the name as claimed for ParseVarSection.
                    _externalPool.Remove(t.Text); _externalNames.Remove(t.Text);
                    return ex;
                }
                Error(t.Line, "未声明的变量「" + t.Text + "」——请在「ST 变量」窗口中声明或写入地址");
                return Dummy();
            }
            // Numbers, strings and symbols cannot be referenced; the message says whether the
            // token was meant as a target or a value.
            Error(t.Line, (isTarget ? "赋值目标" : "引用处") + "无效：「" + t.Text + "」");
            return Dummy();
        }

        /// <summary>
        /// arr[常量下标]: each element used becomes a variable of its own named "arr[i]", so it
        /// keeps its value between scans and shows among the program's variables.
        /// </summary>
        LogicVar ArrayElement(LogicVar arr, int[] bounds)
        {
            Advance(); // [
            var it = Current;
            int i = it.Kind == StTokenKind.Number ? (int)ParseNumberToken(it) : 0;
            if (it.Kind != StTokenKind.Number) Error(it.Line, "数组「" + arr.Name + "」的下标必须是整数常量");
            else if (i < bounds[0] || i > bounds[1]) Error(it.Line, "数组「" + arr.Name + "」下标 " + i + " 超出 " + bounds[0] + ".." + bounds[1]);
            Advance();
            ExpectSymbol("]");
            string name = arr.Name + "[" + i + "]";
            if (_vars.TryGetValue(name, out var ev)) return ev;
            var v = new LogicVar { Name = name, Type = arr.Type, Key = "<" + name, DeclaredInVar = true };
            _vars[name] = v;
            _program.Vars.Add(v);
            return v;
        }

        /// <summary>
        /// A single Bool placeholder is shared by every failed reference in one compilation.
        /// </summary>
        LogicVar Dummy() => _dummy ?? (_dummy = new LogicVar { Name = "<dummy>", Address = null, Type = LogicVarType.Bool, Key = "<dummy>" });
    }
}
