/*
 * Compiles Structured Text into a LogicCompileResult. Compile builds a parser seeded with external
 * variables and runs StLexer.Tokenize. Run then reads one VAR section, gives every variable a
 * register key, parses the remaining tokens as a statement list and packs the diagnostics. All
 * parsing methods share the token cursor _pos, which only moves forward, and Current and Peek
 * never read past the closing Eof token. Statements are parsed by recursive descent, and
 * expressions through a precedence chain from ParseOr down to ParsePrimary. Errors are recorded in
 * _errors rather than thrown, and every error path consumes at least one token so loops keep
 * making progress.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace zenrelin.ModbusSimulator
{
    /// <summary>
    /// IEC 61131 Structured Text (ST) 子集解析器。
    ///
    /// 支持语法：
    ///   VAR ... END_VAR
    ///   项目名 [, 项目名]* : 类型 [:= 初值] ;
    ///   IF 条件 THEN ... [ELSIF 条件 THEN ...]* [ELSE ...] END_IF ;
    ///   WHILE 条件 DO ... END_WHILE ;
    ///   FOR 项目 := 初值 TO 终值 [BY 步长] DO ... END_FOR ;
    ///   REPEAT ... UNTIL 条件 END_REPEAT ;
    ///   CASE 项目 OF 标签 : 语句 ... ELSE 语句 END_CASE ;
    ///   RETURN ;  /  EXIT ;
    ///   := = <> < > <= >= + - * / 运算符、MOD 取模、AND OR NOT XOR
    ///   函数：abs min max mod | 等于 大于 大于等于 小于 小于等于 不等于 字符串
    ///        以及任意 NAME(参数) 调用、墙[...] 寻址
    /// </summary>
    internal sealed class StParser
    {
        /// <summary>
        /// Invariant culture makes "1.5" parse with '.' as the decimal separator whatever the
        /// machine's regional settings are.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private readonly string _source;
        /// <summary>
        /// Every diagnostic added by Error has severity "error", so any entry here makes Success
        /// false.
        /// </summary>
        private readonly List<LogicDiagnostic> _errors;
        /// <summary>
        /// Declared variables by name, compared ignoring case; a later declaration of the same name
        /// replaces the earlier entry after the error is reported.
        /// </summary>
        private readonly Dictionary<string, LogicVar> _vars;
        /// <summary>
        /// Register-key index filled in Run and by forced COIL:/DI: references in ResolveRef. Two
        /// key formats share it: the four-part key built in Run and the two-part forced key such as
        /// "CO:5".
        /// </summary>
        private readonly Dictionary<string, LogicVar> _byKey;
        /// <summary>
        /// The three external tables are filled once in the constructor; for a repeated name or
        /// register key, the first variable in the input list is kept.
        /// </summary>
        private readonly HashSet<string> _externalNames;       // 外部变量名（小写）
        private readonly Dictionary<string, LogicVar> _externalPool;  // 外部变量池（小写名→变量）
        private readonly Dictionary<string, LogicVar> _externalByKey; // 外部变量池（key→变量）
        private readonly LogicProgram _program;

        /// <summary>
        /// Holds only the latest placeholder made by Dummy; each call replaces it.
        /// </summary>
        private LogicVar _dummy;
        private List<StToken> _tokens;
        /// <summary>
        /// Index into _tokens of the current token; it only ever increases, through Advance.
        /// </summary>
        private int _pos;

        /// <summary>
        /// Names that ParseFunc treats as calls even without a following "(", compared ignoring
        /// case.
        /// </summary>
        internal static readonly HashSet<string> FunctionNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ABS", "MIN", "MAX", "MOD",
            "等于", "大于", "大于等于", "小于", "小于等于", "不等于", "字符串"
        };

        [MethodImpl(MethodImplOptions.NoInlining)]
        private StParser(string source, List<LogicVar> externalVars)
        {
            _source = source ?? "";
            _errors = new List<LogicDiagnostic>();
            _vars = new Dictionary<string, LogicVar>(StringComparer.OrdinalIgnoreCase);
            _byKey = new Dictionary<string, LogicVar>(StringComparer.OrdinalIgnoreCase);

            _externalNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _externalPool = new Dictionary<string, LogicVar>(StringComparer.OrdinalIgnoreCase);
            _externalByKey = new Dictionary<string, LogicVar>(StringComparer.OrdinalIgnoreCase);

            _program = new LogicProgram();

            if (externalVars != null)
            {
                foreach (LogicVar v in externalVars)
                {
                    // Only variables whose Kind is exactly "external" enter the pools; null
                    // entries and all other kinds are ignored.
                    if (v == null || v.Kind != "external") continue;
                    _externalNames.Add(v.Name);
                    if (!_externalPool.ContainsKey(v.Name)) _externalPool[v.Name] = v;
                    // The key is Symbol.Area:Address.Area:Address.Offset:DataType, the same format
                    // Run builds, so a declared variable and an external one can be matched by
                    // register.
                    string key = v.Symbol.Area + ":" + v.Symbol.Address.Area + ":" + v.Symbol.Address.Offset + ":" + v.Symbol.DataType;
                    if (!_externalByKey.ContainsKey(key)) _externalByKey[key] = v;
                }
            }
        }

        // ---------------- 入口 ----------------

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static LogicCompileResult Compile(string source)
        {
            // Same as passing no external variables, so every declared name goes through
            // LogicVar.FromDeclaration.
            return Compile(source, null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static LogicCompileResult Compile(string source, List<LogicVar> externalVars)
        {
            try
            {
                var p = new StParser(source ?? "", externalVars);
                // Tokenize gets the same null-coalesced text, so a null source lexes to just Eof
                // and yields no statements.
                p._tokens = new List<StToken>(StLexer.Tokenize(source ?? ""));
                return p.Run();
            }
            catch (Exception ex)
            {
                var r = new LogicCompileResult();
                r.Errors.Add(new LogicDiagnostic("error", "语言.解析异常",
                                                "<ST>", 0, 0, ex.Message));
                r.Success = false;
                return r;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private LogicCompileResult Run()
        {
            // Declarations are read first because ResolveRef looks names up in _vars while
            // statements are parsed, and the key loop below needs _vars filled.
            ParseVarSection();

            var result = new LogicCompileResult();
            result.Variables.Clear();
            foreach (LogicVar v in _vars.Values)
            {
                // A declared variable whose key matches an external one is left out here. External
                // variables named in VAR are the pool instances themselves, so they carry that
                // key; the next loop adds the external instance instead.
                string k = v.Symbol.Area + ":" + v.Symbol.Address.Area + ":" + v.Symbol.Address.Offset + ":" + v.Symbol.DataType;
                if (_externalByKey.ContainsKey(k)) continue; // 跳过外部复用变量，稍后单独添加
                v.RegisterKey = k;
                // When two declared variables share a key, the later one wins in _byKey, but both
                // stay in Variables.
                _byKey[k] = v;
                result.Variables.Add(v);
            }

            // 添加外部变量池中通过键名复用到的外部变量（即使在 VAR 中未声明也保留）
            foreach (LogicVar v in _externalByKey.Values)
            {
                // Every external variable reachable by key is added with its RegisterKey set,
                // whether or not VAR declares it; the Contains check keeps an instance from being
                // added twice.
                v.RegisterKey = v.Symbol.Area + ":" + v.Symbol.Address.Area + ":" + v.Symbol.Address.Offset + ":" + v.Symbol.DataType;
                if (!_byKey.ContainsKey(v.RegisterKey)) _byKey[v.RegisterKey] = v;
                if (!result.Variables.Contains(v)) result.Variables.Add(v);
            }

            // 语句列表直到 EOF
            if (!AtEnd)
            {
                // Statements are parsed only when tokens remain after the VAR section; otherwise
                // result.Statements and AllowCaseStructure are not set here.
                var stmts = ParseStatementList();
                _program.Statements.AddRange(stmts);
                result.Statements = new List<LogicStmt>(_program.Statements);
                result.AllowCaseStructure = _program.AllowCaseStructure;
            }

            // ParseStatementList stops at a stray ')', ';' or block-end keyword with no open
            // block, and the leftover is reported once here. For example, the second ';' in "x :=
            // 1;;" ends the top-level list and produces this error.
            if (!AtEnd)
            {
                Error(Current.Line, "语言.解析中断: " + Current.Kind + " " + Current.Text);
            }

            // Success is true only when no diagnostic has severity "error". Diagnostics receives
            // every entry, and Errors receives only the error ones.
            result.Success = _errors.FindIndex(e => e.Severity == "error") < 0;
            // The message counts top-level statements and names in _vars, not nested statements or
            // variables that come only from the external pool.
            result.Message = result.Success
                ? ("ST 编译成功；程序包含 " + _program.Statements.Count + " 条顶层语句，" + _vars.Count + " 个变量。")
                : ("ST 编译失败：" + _errors.Count + " 处语言.错误。");
            result.Diagnostics = new List<LogicDiagnostic>(_errors);
            result.Errors = new List<LogicDiagnostic>();
            foreach (var d in _errors) if (d.Severity == "error") result.Errors.Add(d);
            return result;
        }

        // ---------------- 游标 ----------------

        private bool AtEnd => Current.Kind == StTokenKind.Eof;
        /// <summary>
        /// Current assumes _pos stays inside _tokens; Advance never moves past Eof, which keeps
        /// that true.
        /// </summary>
        private StToken Current => _tokens[_pos];
        /// <summary>
        /// Any index past the end is clamped to the last token, which Tokenize always makes Eof.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private StToken Peek(int offset) { int i = _pos + offset; return i < _tokens.Count ? _tokens[i] : _tokens[_tokens.Count - 1]; }
        [MethodImpl(MethodImplOptions.NoInlining)]

        private void Advance() { if (!AtEnd) _pos++; }

        /// <summary>
        /// A token matches only if its Kind is Keyword and its text matches, so words missing from
        /// StLexer.Keywords never match here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]

        private bool IsKeyword(string word) { return Current.Kind == StTokenKind.Keyword && string.Equals(Current.Text, word, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Only the text is compared, whatever the token kind; string tokens keep their quotes, so
        /// they never match punctuation.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]

        private bool IsSymbol(string text) { return Current.Text == text; }

        [MethodImpl(MethodImplOptions.NoInlining)]

        private bool IsVarStart() { return Current.Kind == StTokenKind.Identifier || Current.Kind == StTokenKind.Keyword; }
        /// <summary>
        /// Match methods consume a token only on success and report nothing; callers use them for
        /// optional parts such as a trailing ';'.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]

        private bool MatchKeyword(string word) { if (IsKeyword(word)) { Advance(); return true; } return false; }
        [MethodImpl(MethodImplOptions.NoInlining)]

        private bool MatchSymbol(string text) { if (IsSymbol(text)) { Advance(); return true; } return false; }

        /// <summary>
        /// Unlike MatchKeyword, this records an error and still consumes the token when it does not
        /// match, so a misspelt END_IF does not stall the parser; at Eof, Advance does nothing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]

        private bool ExpectKeyword(string word)
        {
            if (IsKeyword(word)) { Advance(); return true; }
            Error(Current.Line, "语言.应当是关键字【" + word + "】，实际为 " + Current.Kind.ToString() + "（" + Current.Text + "）");
            Advance();
            return false;
        }
        /// <summary>
        /// Uses the same recovery as ExpectKeyword: a wrong token is reported and then skipped.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]

        private bool ExpectSymbol(string text)
        {
            if (IsSymbol(text)) { Advance(); return true; }
            Error(Current.Line, "语言.应当是符号【" + text + "】，实际为 " + Current.Kind.ToString() + "（" + Current.Text + "）");
            // 宽容：强制前进避免死循环
            if (!AtEnd) Advance();
            return false;
        }

        /// <summary>
        /// The column is always 0 and the file name is "&lt;ST&gt;", so only the line locates the
        /// error.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Error(int line, string message)
        {
            _errors.Add(new LogicDiagnostic("error", "语言.解析", "<ST>", line, 0, message));
        }

        // ---------------- VAR 段 ----------------

        // 变量声明段（由 "VAR" 开始）
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ParseVarSection()
        {
            // Stray END_VAR tokens, each with an optional ';', are skipped before VAR. If the
            // first token is anything else, the method returns and the text from that point is
            // parsed as statements.
            while (true)
            {
                if (IsKeyword("VAR_GLOBAL") || IsKeyword("VAR_TEMP") || IsKeyword("VAR_INPUT") || IsKeyword("VAR_OUTPUT") || IsKeyword("VAR_IN_OUT"))
                {
                    Advance();
                    continue;
                }
                // 跳过多余的 END_VAR
                if (IsKeyword("END_VAR"))
                {
                    Advance();
                    if (IsSymbol(";")) Advance();
                    continue;
                }
                if (!IsKeyword("VAR")) return;
                Advance();
                break;
            }

            // Only one VAR...END_VAR block is read; a second block later in the text reaches the
            // statement parser instead.
            while (!IsKeyword("END_VAR") && !AtEnd)
            {
                // Keyword tokens are accepted as names as well, so a name on the lexer's keyword
                // list can still be declared.
                if (Current.Kind != StTokenKind.Identifier && Current.Kind != StTokenKind.Keyword)
                {
                    Error(Current.Line, "语言.变量声明名称无效: 【" + Current.Text + "】");
                    SkipToSemicolon();
                    continue;
                }
                string name = Current.Text;
                int nameLine = Current.Line;
                Advance();

                // When ':' is missing, ExpectSymbol has already consumed the token after the name,
                // and SkipToSemicolon drops the rest of the declaration.
                if (!ExpectSymbol(":")) { SkipToSemicolon(); continue; }

                // The type must lex as a keyword such as INT or BOOL; KeywordToken.DeclarationType
                // turns it into the type string passed to FromDeclaration.
                if (Current.Kind != StTokenKind.Keyword)
                {
                    Error(nameLine, "语言.变量声明类型无效，应当是关键字但实际为: " + Current.Text);
                    SkipToSemicolon();
                    continue;
                }
                string typ = KeywordToken.DeclarationType(Current.Text);
                Advance();

                LogicVar v;
                // An external name reuses the pool instance and skips both FromDeclaration and the
                // redefinition check, so the type written here does not change that variable.
                if (_externalNames.Contains(name))
                {
                    if (!_externalPool.TryGetValue(name, out v))
                    {
                        Error(nameLine, "语言.内部错误：外部变量池缺少变量【" + name + "】");
                        SkipToSemicolon();
                        continue;
                    }
                }
                else
                {
                    v = LogicVar.FromDeclaration(name, typ);
                    if (v == null)
                    {
                        Error(nameLine, "语言.不支持的类型或寻址: " + name + " : " + typ);
                        SkipToSemicolon();
                        continue;
                    }
                    // A redefinition is reported but not skipped; the assignment below replaces
                    // the earlier variable.
                    if (_vars.ContainsKey(name))
                    {
                        Error(nameLine, "语言.变量重定义变量名：" + name);
                    }
                }
                _vars[name] = v;

                // ST 允许单条声明中定义多个变量（用逗号分隔，共享一个类型）
                while (MatchSymbol(","))
                {
                    // Extra names follow the type, for example "a : INT, b, c;" declares a, b and
                    // c. Unlike the first name, an extra name is dropped without a diagnostic when
                    // FromDeclaration fails or the pool lacks it. Redefinitions of extra names are
                    // reported at the first name's line, and a non-name token after a comma ends
                    // the list quietly.
                    if (Current.Kind != StTokenKind.Identifier && Current.Kind != StTokenKind.Keyword) break;
                    string n = Current.Text;
                    Advance();

                    LogicVar v2;
                    if (_externalNames.Contains(n))
                    {
                        if (!_externalPool.TryGetValue(n, out v2)) continue;
                    }
                    else
                    {
                        v2 = LogicVar.FromDeclaration(n, typ);
                        if (v2 == null) continue;
                        if (_vars.ContainsKey(n))
                        {
                            Error(nameLine, "语言.变量重定义变量名：" + n);
                        }
                    }
                    _vars[n] = v2;
                }

                // 可选：初始值
                if (MatchSymbol(":="))
                {
                    // 解析但丢弃
                    ParseExpr();
                }

                // The initializer above is parsed only for its syntax errors, though ResolveRef
                // may still add forced COIL:/DI: references to _byKey while it runs.
                ExpectSymbol(";");
            }
            // END_VAR is optional at the very end; if the loop stopped at Eof, MatchKeyword
            // reports nothing.
            MatchKeyword("END_VAR");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SkipToSemicolon()
        {
            // Stops at END_VAR without consuming it, so the declaration loop can see the end of
            // the section; a found ';' is consumed.
            while (!IsSymbol(";") && !AtEnd && !IsKeyword("END_VAR"))
                Advance();
            if (IsSymbol(";")) Advance();
        }

        // ---------------- 语句 ----------------

        [MethodImpl(MethodImplOptions.NoInlining)]
        private LogicStmt ParseStatement()
        {
            // 赋值或调用语句
            if (Current.Kind == StTokenKind.Identifier || Current.Kind == StTokenKind.Keyword)
            {
                // The token after the name decides the path. ":=" or "[" means an assignment. "("
                // also leads to ParseAssign unless the word is IF, WHILE or CASE, so "IF (a) THEN"
                // still reaches ParseIf.
                if (Peek(1).Kind == StTokenKind.Operator && Peek(1).Text == ":=") return ParseAssign();
                if (Peek(1).Kind == StTokenKind.Punct && Peek(1).Text == "("
                    && !IsKeyword("IF") && !IsKeyword("WHILE") && !IsKeyword("CASE")) return ParseAssign();
                if (Peek(1).Kind == StTokenKind.Punct && Peek(1).Text == "[") return ParseAssign();
            }

            if (IsKeyword("IF")) return ParseIf();
            if (IsKeyword("WHILE")) return ParseWhile();
            if (IsKeyword("FOR")) return ParseFor();
            if (IsKeyword("CASE")) return ParseCase();
            if (IsKeyword("REPEAT")) return ParseRepeat();
            if (IsKeyword("RETURN"))
            {
                int line = Current.Line; Advance();
                MatchSymbol(";");
                return new LogicStmt(LogicStmtType.Return, line);
            }
            if (IsKeyword("EXIT") || IsKeyword("CONTINUE"))
            {
                // 跳过 EXIT/CONTINUE（目前不支持跳出循环）
                int line = Current.Line; Advance();
                MatchSymbol(";");
                // EXIT and CONTINUE are consumed and become empty Block statements.
                return new LogicStmt(LogicStmtType.Block, line);
            }

            // The unknown token is consumed before returning, so ParseStatementList always
            // advances; the placeholder Block takes the line of the token after it.
            Error(Current.Line, "语言.无法识别的语句起始: " + Current.Text);
            Advance();
            return new LogicStmt(LogicStmtType.Block, Current.Line);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private LogicStmt ParseAssign()
        {
            int line = Current.Line;
            // 目标也可以是下标表达式，例如 "墙[...]"
            LogicExpr target = ParsePrimary();
            while (IsSymbol("[") || IsSymbol("."))
            {
                if (IsSymbol("["))
                {
                    Advance();
                    LogicExpr idx = ParseExpr();
                    ExpectSymbol("]");
                    // Example: "x[i]" becomes an ArrayIndex node with Args [x, i], and each
                    // further "[...]" wraps the previous node.
                    var n = new LogicExpr(LogicExprType.ArrayIndex, target.Line);
                    n.Args.Add(target); n.Args.Add(idx);
                    target = n;
                }
                else // 成员
                {
                    Advance();
                    if (Current.Kind != StTokenKind.Identifier && Current.Kind != StTokenKind.Keyword)
                    { Error(Current.Line, "语言.成员无效"); break; }
                    // A member access replaces the target with a new Ident whose Name is the
                    // previous Text plus "." and the member; the previous node is not kept as an
                    // argument.
                    var n = new LogicExpr(LogicExprType.Ident, target.Line);
                    n.Name = target.Symbol != null ? target.Text + "." + Current.Text : target.Text + "." + Current.Text;
                    target = n;
                    Advance();
                }
            }

            // A constant or string on the left is reported, but the Assign statement is still
            // built and returned.
            if (target.LogicType != LogicExprType.Ident && target.LogicType != LogicExprType.ArrayIndex)
            {
                // 左侧应当是变量或数组元素
                Error(line, "语言.赋值左侧 不是目标到: " + target.LogicType);
            }

            // ":=" is matched rather than expected, so a missing ":=" produces no diagnostic of
            // its own.
            MatchSymbol(":=");
            LogicExpr value = ParseExpr();
            ExpectSymbol(";");

            var assign = LogicStmt.Assign(target, value, line);
            return assign;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private LogicStmt ParseIf()
        {
            int line = Current.Line;
            ExpectKeyword("IF");
            LogicExpr cond = ParseExpr();
            ExpectKeyword("THEN");
            var branch = ParseStatementList();
            var stmt = LogicStmt.If(cond, branch, line);

            // Each ELSIF adds a LogicElsifBranch in source order, and ELSE statements go into
            // FalseBranch; every body ends where ParseStatementList meets ELSIF, ELSE or END_IF.
            while (IsKeyword("ELSIF"))
            {
                int el = Current.Line; Advance();
                LogicExpr ec = ParseExpr();
                ExpectKeyword("THEN");
                var body = ParseStatementList();
                stmt.ElseBranches.Add(new LogicElsifBranch(ec, body, el));
            }
            if (IsKeyword("ELSE"))
            {
                Advance();
                stmt.FalseBranch.AddRange(ParseStatementList());
            }
            ExpectKeyword("END_IF");
            // The ';' after END_IF is optional, as it is after the other block ends.
            MatchSymbol(";");
            return stmt;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private LogicStmt ParseCase()
        {
            int line = Current.Line;
            ExpectKeyword("CASE");
            // 选择表达式
            LogicExpr selector = ParsePrimary();
            ExpectKeyword("OF");

            var cases = new List<StCase>();
            // Each pass reads one "labels :" group and the statements up to the next label, ELSE
            // or END_CASE.
            while (Current.Kind != StTokenKind.Eof && !IsKeyword("ELSE") && !IsKeyword("END_CASE"))
            {
                var labels = ParseCaseLabels();
                var stmts = ParseCaseBody();
                cases.Add(new StCase(labels, stmts));
            }
            List<LogicStmt> elseStmts = null;
            if (IsKeyword("ELSE"))
            {
                Advance();
                elseStmts = ParseStatementList();
            }
            ExpectKeyword("END_CASE");
            MatchSymbol(";");

            var node = LogicStmt.CaseSt(selector, cases, line);
            // ELSE statements are stored in FalseBranch, as they are for IF.
            if (elseStmts != null) node.FalseBranch.AddRange(elseStmts);
            return node;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private List<StCaseLabel> ParseCaseLabels()
        {
            var labels = new List<StCaseLabel>();
            while (true)
            {
                StCaseLabel lab;
                // Only a NumberLit or an Identifier is accepted as a label; for example, "16#0A"
                // gives the label 10.
                if (Current.Kind == StTokenKind.NumberLit)
                {
                    double v = ParseNumberToken(Current);
                    Advance();
                    if (MatchSymbol(".."))
                    {
                        Error(Current.Line, "语言.范围 符在 中支持");
                    }
                    lab = new StCaseLabel(v);
                }
                else if (Current.Kind == StTokenKind.Identifier)
                {
                    // 标识符标签：暂按 0 处理
                    lab = new StCaseLabel(0);
                    Advance();
                }
                else
                {
                    Error(Current.Line, "语言.case标签无效: ");
                    Advance();
                    lab = new StCaseLabel(0);
                }
                labels.Add(lab);
                // Comma-separated labels share one body, so "1, 2, 3:" yields three labels for the
                // statements that follow.
                if (!MatchSymbol(",")) break;
            }
            ExpectSymbol(":");
            return labels;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private List<LogicStmt> ParseCaseBody()
        {
            var stmts = new List<LogicStmt>();
            // The body stops at a NUMBER ":" or NAME ":" pair, which is how the next label is
            // found. Because ":=" is lexed as one Operator token, an assignment such as "x := 1;"
            // is never mistaken for a label.
            while (Current.Kind != StTokenKind.Eof && !IsKeyword("ELSE") && !IsKeyword("END_CASE")
                   && !((Current.Kind == StTokenKind.NumberLit || Current.Kind == StTokenKind.Identifier)
                        && Peek(1).Kind == StTokenKind.Punct && Peek(1).Text == ":"))
            {
                var s = ParseStatement();
                if (s != null) stmts.Add(s);
            }
            return stmts;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private LogicStmt ParseFor()
        {
            int line = Current.Line;
            ExpectKeyword("FOR");
            // The loop variable is taken as raw token text, with no lookup and no kind check.
            string var = Current.Text;
            Advance();
            ExpectSymbol(":=");
            LogicExpr start = ParseExpr();
            ExpectKeyword("TO");
            LogicExpr end = ParseExpr();
            LogicExpr step;
            // Without BY the step is the constant expression 1, for example in "FOR i := 0 TO 9
            // DO".
            if (MatchKeyword("BY"))
                step = ParseExpr();
            else
                step = Const(1, line);
            ExpectKeyword("DO");
            var body = ParseStatementList();
            ExpectKeyword("END_FOR");
            MatchSymbol(";");
            return LogicStmt.ForSt(var, start, end, step, body, line);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private LogicStmt ParseWhile()
        {
            int line = Current.Line;
            ExpectKeyword("WHILE");
            LogicExpr cond = ParseExpr();
            ExpectKeyword("DO");
            var body = ParseStatementList();
            ExpectKeyword("END_WHILE");
            MatchSymbol(";");
            return LogicStmt.While(cond, body, line);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private LogicStmt ParseRepeat()
        {
            int line = Current.Line;
            ExpectKeyword("REPEAT");
            // UNTIL is passed as a stop word because it is not in ParseStatementList's fixed set
            // of block ends; without it, UNTIL would be parsed as a statement start.
            var body = ParseStatementList("UNTIL");
            ExpectKeyword("UNTIL");
            LogicExpr cond = ParseExpr();
            ExpectKeyword("END_REPEAT");
            MatchSymbol(";");
            // The loop condition goes into Expr and the statements into Body.
            var n = new LogicStmt(LogicStmtType.Repeat, line);
            n.Expr = cond;
            n.Body.AddRange(body);
            return n;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private List<LogicStmt> ParseStatementList(params string[] stopWords)
        {
            var list = new List<LogicStmt>();
            // Nothing that ends the list is consumed; the caller expects and consumes the closing
            // keyword. The fixed set does not depend on which block is open, so an END_FOR inside
            // an IF body also ends that body.
            while (Current.Kind != StTokenKind.Eof)
            {
                bool stop = false;
                foreach (string kw in stopWords)
                {
                    if (IsKeyword(kw)) { stop = true; break; }
                }
                // 遇到块结束关键字、右括号、分号或 case 标签时结束
                if (stop || IsSymbol(")") || IsSymbol(";")
                    || IsKeyword("ELSE") || IsKeyword("ELSIF") || IsKeyword("END_IF") || IsKeyword("END_FOR") || IsKeyword("END_WHILE") || IsKeyword("END_CASE") || IsKeyword("END_REPEAT")
                    || ((Current.Kind == StTokenKind.NumberLit || Current.Kind == StTokenKind.Identifier)
                        && Peek(1).Kind == StTokenKind.Punct && Peek(1).Text == ":"))
                    break;
                var stmt = ParseStatement();
                if (stmt != null)
                    list.Add(stmt);
            }
            return list;
        }

        // ---------------- 表达式 ----------------

        [MethodImpl(MethodImplOptions.NoInlining)]
        private LogicExpr ParseExpr()
        {
            // Precedence from loosest to tightest is OR, XOR, AND, comparison, + -, * / MOD, POW,
            // NOT, then calls and primaries. For example, "a + b * 2 = c OR d" parses as OR((a +
            // (b * 2)) = c, d).
            return ParseOr();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private LogicExpr ParseOr()
        {
            // The binary loops fold to the left, so "a OR b OR c" becomes OR(OR(a, b), c).
            LogicExpr left = ParseXor();
            while (IsKeyword("OR"))
            {
                int line = Current.Line; Advance();
                LogicExpr right = ParseXor();
                left = MakeBinary("OR", left, right, line);
            }
            return left;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private LogicExpr ParseXor()
        {
            LogicExpr left = ParseAnd();
            while (IsKeyword("XOR"))
            {
                int line = Current.Line; Advance();
                LogicExpr right = ParseAnd();
                left = MakeBinary("XOR", left, right, line);
            }
            return left;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private LogicExpr ParseAnd()
        {
            LogicExpr left = ParseCompare();
            while (IsKeyword("AND"))
            {
                int line = Current.Line; Advance();
                LogicExpr right = ParseCompare();
                left = MakeBinary("AND", left, right, line);
            }
            return left;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private LogicExpr ParseCompare()
        {
            LogicExpr left = ParseAdd();
            // A comparison is taken at most once, with no loop, so in "a < b < c" the second '<'
            // is left for the caller. This node is built directly rather than through MakeBinary.
            if (Current.Kind == StTokenKind.Operator &&
                (Current.Text == "=" || Current.Text == "<>" || Current.Text == "<" || Current.Text == ">" || Current.Text == "<=" || Current.Text == ">="))
            {
                string op = Current.Text;
                int line = Current.Line; Advance();
                LogicExpr right = ParseAdd();
                var node = new LogicExpr(LogicExprType.Binary, line);
                node.Name = op;
                node.Args.Add(left);
                node.Args.Add(right);
                return node;
            }
            return left;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private LogicExpr ParseAdd()
        {
            LogicExpr left = ParseMul();
            while (Current.Kind == StTokenKind.Operator && (Current.Text == "+" || Current.Text == "-"))
            {
                string op = Current.Text;
                int line = Current.Line; Advance();
                LogicExpr right = ParseMul();
                left = MakeBinary(op, left, right, line);
            }
            return left;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private LogicExpr ParseMul()
        {
            LogicExpr left = ParsePower();
            while ((Current.Kind == StTokenKind.Operator && (Current.Text == "*" || Current.Text == "/")) || IsKeyword("MOD"))
            {
                // MOD is a keyword token, so it is tested with IsKeyword and its operator name is
                // always "MOD" whatever case was written.
                string op = IsKeyword("MOD") ? "MOD" : Current.Text;
                int line = Current.Line; Advance();
                LogicExpr right = ParsePower();
                left = MakeBinary(op, left, right, line);
            }
            return left;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private LogicExpr ParsePower()
        {
            LogicExpr left = ParseUnary();
            if (IsKeyword("POW"))
            {
                int line = Current.Line; Advance();
                LogicExpr right = ParseUnary();
                var n = new LogicExpr(LogicExprType.FuncCall, line);
                n.Name = "POW";
                n.Args.Add(left);
                n.Args.Add(right);
                return n;
            }
            return left;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private LogicExpr ParseUnary()
        {
            // NOT is the only prefix operator and it recurses, so "NOT NOT a" nests two Unary
            // nodes. Since NOT binds tighter than comparisons, "NOT a = b" parses as (NOT a) = b.
            if (IsKeyword("NOT"))
            {
                int line = Current.Line; Advance();
                LogicExpr operand = ParseUnary();
                var n = new LogicExpr(LogicExprType.Unary, line);
                n.Name = "NOT";
                n.Args.Add(operand);
                return n;
            }
            return ParseFunc();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private LogicExpr ParsePrimary()
        {
            // Every branch consumes at least one token and returns a non-null expression;
            // unexpected tokens are reported and replaced by the constant 0.
            StToken t = Current;
            switch (t.Kind)
            {
                case StTokenKind.NumberLit:
                {
                    double v = ParseNumberToken(t);
                    Advance();
                    return Const(v, t.Line);
                }
                case StTokenKind.StringLit:
                {
                    // Modbus 地址
                    string s = t.Text;
                    string direct = s.Substring(1, s.Length - 2); // 去掉两侧引号
                    string addr = direct;
                    string modbusDt = "word";
                    // 解析 "[size][,]@" 前缀
                    int atIdx = addr.IndexOf('@');
                    // The text between the quotes is split at the first '@', and the part after it
                    // is the address. A prefix made only of non-letters sets the data type from
                    // its last digit or comma: "2@ADDR" gives "word" and "1,@ADDR" gives "bit".
                    // With no '@', the whole text is the address and the type stays "word".
                    if (atIdx >= 0)
                    {
                        string prefix = addr.Substring(0, atIdx).Trim();
                        addr = addr.Substring(atIdx + 1);
                        bool isSize = true;
                        foreach (char ch in prefix) { if (char.IsLetter(ch) && ch != ',') { isSize = false; break; } }
                        if (isSize)
                        {
                            foreach (char ch in prefix)
                            {
                                if (char.IsDigit(ch)) modbusDt = "word";
                                else if (ch == ',') modbusDt = "bit";
                            }
                        }
                    }
                    bool isBitLike = IsBitRef(MbAddress.TryParse(addr, out MbAddress ma) ? ma : null);

                    // The literal becomes an MbVar named "__mb_const" wrapped by LogicExpr.MbRef,
                    // and the node's Text keeps the quoted token.
                    var v = new MbVar("__mb_const", "文本", addr, modbusDt, "只读常量");
                    Advance();
                    var expr = LogicExpr.MbRef(t.Line, v);
                    expr.Text = s;
                    return expr;
                }
                case StTokenKind.TimeLit:
                {
                    // T#1S / T#200MS
                    double ms = ParseTimeLiteral(t.Text);
                    // Time literals become constants in milliseconds; for example, T#1.5S gives
                    // 1500.
                    Advance();
                    return Const(ms, t.Line);
                }
                case StTokenKind.Identifier:
                {
                    // The node uses the resolved variable's Name and DataType, not the token text;
                    // an undeclared name yields the "__dummy" placeholder with no diagnostic here.
                    LogicVar v = ResolveRef(t, false);
                    Advance();
                    return LogicExpr.ReadReg(t.Line, v.Name, v.DataType);
                }
                case StTokenKind.Keyword:
                {
                    // TRUE / FALSE
                    if (string.Equals(t.Text, "TRUE", StringComparison.OrdinalIgnoreCase))
                    {
                        // TRUE and FALSE become the numbers 1 and 0.
                        Advance(); return Const(1, t.Line);
                    }
                    if (string.Equals(t.Text, "FALSE", StringComparison.OrdinalIgnoreCase))
                    {
                        Advance(); return Const(0, t.Line);
                    }
                    // 类型修饰 BOOL#1 / INT#100
                    if (t.Text.IndexOf('#') >= 0)
                    {
                        string body = t.Text.Substring(t.Text.IndexOf('#') + 1);
                        string num = body.TrimEnd(new char[] { 'S', 's', 'M', 'm' });
                        double v = ParseNumberToken(new StToken(StTokenKind.NumberLit, num, t.Line, t.Column, num.Length));
                        Advance();
                        return Const(v, t.Line);
                    }
                    // 关键字作为函数名被直接引用（例如 "等于"）：暂当普通标识符处理
                    if (FunctionNames.Contains(t.Text))
                    {
                        LogicVar v = ResolveRef(t, false);
                        Advance();
                        return LogicExpr.ReadReg(t.Line, v.Name, v.DataType);
                    }
                    Error(t.Line, "表达式解析异常: 遇到关键字：" + t.Text);
                    Advance();
                    return Const(0, t.Line);
                }
                case StTokenKind.Punct:
                {
                    // Parentheses are kept as an explicit Paren node around the inner expression.
                    if (t.Text == "(")
                    {
                        Advance();
                        LogicExpr e = ParseExpr();
                        ExpectSymbol(")");
                        var p = new LogicExpr(LogicExprType.Paren, t.Line);
                        p.Args.Add(e);
                        return p;
                    }
                    Error(t.Line, "表达式解析异常：意外的符号token【" + t.Text + "】");
                    Advance();
                    return Const(0, t.Line);
                }
                default:
                    Error(t.Line, "表达式解析异常：无法解析token " + t.Kind);
                    Advance();
                    return Const(0, t.Line);
            }
        }

        // 支持：
        //   * 墙[o1,2]                                   RawAddress 访问
        //   * 字符串(s, start, count), 附加(a, b)       函数调用
        [MethodImpl(MethodImplOptions.NoInlining)]
        private LogicExpr ParseFunc()
        {
            // A name counts as a call when it is in FunctionNames or is directly followed by "(".
            // Arguments are full expressions separated by commas; the loop stops at ')', at Eof,
            // or after an argument with no ',' after it.
            if (Current.Kind == StTokenKind.Identifier || Current.Kind == StTokenKind.Keyword)
            {
                string name = Current.Text;

                // ---- 函数/墙块调用：NAME ( args ) ----
                if (FunctionNames.Contains(name) ||
                    ((Current.Kind == StTokenKind.Identifier || Current.Kind == StTokenKind.Keyword) && Peek(1).Kind == StTokenKind.Punct && Peek(1).Text == "("))
                {
                    // "墙" with "(" gives a WallBlockRef node, and any other name gives a FuncCall
                    // carrying the name as written.
                    bool isWall = string.Equals(name, "墙", StringComparison.OrdinalIgnoreCase);
                    Advance(); // 跳过名称
                    Advance(); // 跳过 (
                    var args = new List<LogicExpr>();
                    while (!IsSymbol(")") && Current.Kind != StTokenKind.Eof)
                    {
                        args.Add(ParseExpr());
                        if (!MatchSymbol(",")) break;
                    }
                    ExpectSymbol(")");

                    // The node's line is read after ')' has been consumed, so it is the line of
                    // the token that follows.
                    var call = new LogicExpr(isWall ? LogicExprType.WallBlockRef : LogicExprType.FuncCall, Current.Line);
                    call.Name = name;
                    call.Args = args;
                    return call;
                }

                // ---- 墙地址：墙[o1] 或 墙[o1,2] ----
                if (string.Equals(name, "墙", StringComparison.OrdinalIgnoreCase))
                {
                    Advance();
                    ExpectSymbol("[");
                    LogicExpr addr = ParseExpr();
                    ExpectSymbol("]");
                    var n = new LogicExpr(LogicExprType.WallRef, Current.Line);
                    n.Name = name;
                    n.Args.Add(addr);
                    return n;
                }
            }
            // Anything else, including a plain name, falls through to ParsePrimary.
            return ParsePrimary();
        }

        // ---------------- 辅助 ----------------

        [MethodImpl(MethodImplOptions.NoInlining)]
        private double ParseNumberToken(StToken t)
        {
            string raw = t.Text;
            try
            {
                string s = raw;
                // Radix prefixes are checked before the decimal parse: "16#FF" gives 255, "2#1010"
                // gives 10 and "0x1F" gives 31. All other text must parse as an invariant-culture
                // double. On failure the number is reported and 0 is returned: a bad digit such as
                // in "16#FG" makes Convert.ToInt64 throw, which the catch below records, and other
                // text fails TryParse.
                if (s.StartsWith("16#", StringComparison.OrdinalIgnoreCase))
                    return (double)Convert.ToInt64(s.Substring(3), 16);
                if (s.StartsWith("2#", StringComparison.OrdinalIgnoreCase))
                    return (double)Convert.ToInt64(s.Substring(2), 2);
                if (s.StartsWith("0X", StringComparison.OrdinalIgnoreCase))
                    return (double)Convert.ToInt64(s.Substring(2), 16);
                double v;
                if (double.TryParse(s, NumberStyles.Float, Inv, out v))
                    return v;
                Error(t.Line, "语言.常量转换无效: '" + raw + "'");
                return 0;
            }
            catch (Exception ex)
            {
                Error(t.Line, "常量解析异常: '" + raw + "' " + ex.Message);
                return 0;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static double ParseTimeLiteral(string body)
        {
            // Drops the "T#" prefix. The text up to the first character that is not a digit, '.'
            // or space is the value, and the rest, upper-cased and trimmed, is the unit. For
            // example, "T#2MIN" gives value 2 and unit "MIN", so 120000 ms.
            string b = body.Substring(2);
            string unit = "";
            for (int i = 0; i < b.Length; i++)
            {
                char c = b[i];
                if (!char.IsDigit(c) && c != '.' && c != ' ')
                { unit = b.Substring(i); b = b.Substring(0, i).Trim(); break; }
            }
            // double.Parse throws when no digits come before the unit, as in "T#S"; Compile turns
            // that into its exception diagnostic.
            double val = double.Parse(b.Trim(), Inv);
            unit = unit.ToUpperInvariant().Trim();
            // MS and M return the value unchanged, as does an unknown or missing unit; for
            // example, "T#250" gives 250.
            switch (unit)
            {
                case "MS": case "M": return val;
                case "S": case "SEC": return val * 1000;
                case "MIN": return val * 60_000;
                case "H": return val * 3_600_000;
                case "D": return val * 86_400_000;
                default: return val;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static LogicExpr Const(double v, int line)
        {
            return LogicExpr.Constant(v, line);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static LogicExpr MakeBinary(string op, LogicExpr left, LogicExpr right, int line)
        {
            return LogicExpr.Binary(op, left, right, line, false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsBitRef(MbAddress a)
        {
            // Only the coil (Co) and discrete input (Di) areas count as bit references, and a null
            // address is not one.
            if (a == null) return false;
            return a.Area == MbArea.Co || a.Area == MbArea.Di;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private LogicVar ResolveRef(StToken t, bool isTarget)
        {
            // The lookup order is a declared name in _vars, then a forced "COIL:" or "DI:" prefix,
            // then a fresh placeholder from Dummy. No diagnostic is recorded for an unknown name.
            string name = t.Text;

            // 1. 强制前缀：COIL:0 / DI:0
            string forced = "";
            // Upper-casing the first five or three characters makes the prefix test ignore case,
            // so "coil:3" is forced to CO as well.
            if (name.Length >= 5 && name.Substring(0, 5).ToUpperInvariant().StartsWith("COIL:"))
                forced = "CO";
            else if (name.Length >= 3 && name.Substring(0, 3).ToUpperInvariant().StartsWith("DI:"))
                forced = "DI";

            LogicVar cached;
            if (_vars.TryGetValue(name, out cached)) return cached;

            if (forced.Length > 0)
            {
                // 去掉前缀，剩下的就是地址  CO:0 -> 0
                string addrOnly = (forced == "CO") ? name.Substring(5) : name.Substring(3);
                // For example, "COIL:5" gives the key "CO:5" and "DI:2" gives "DI:2". The first
                // reference creates the variable through FromForcedRef, and later references
                // return the same instance from _byKey.
                string key = forced + ":" + addrOnly;
                LogicVar existing;
                if (_byKey.TryGetValue(key, out existing)) return existing;

                var v = LogicVar.FromForcedRef(name, forced);
                v.RegisterKey = key;
                _byKey[key] = v;
                return v;
            }

            // Each unknown reference gets its own placeholder, marked Synthesized.
            LogicVar lv = Dummy();
            lv.Synthesized = true;
            return lv;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private LogicVar Dummy()
        {
            // A new instance is created on every call, so placeholders are never shared; _dummy
            // keeps only the last one.
            _dummy = new LogicVar("__dummy", new MbVar("__dummy", "被引用无声明", "0", "bool", "未知"));
            return _dummy;
        }
    }
}
