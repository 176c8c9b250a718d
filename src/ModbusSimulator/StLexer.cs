/*
 * Turns structured-text source into a flat list of StToken values in one left-to-right pass.
 * Tokenize skips whitespace and comments while counting lines, then chooses a branch by the
 * current character: quoted strings, words, numbers that start with a dot, two-character
 * operators, then one-character ones. Words go to ClassifyWord, which tries keyword, numeric
 * literal, address and finally identifier, in that order. Every list ends with an End token.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace zenrelin.ModbusSimulator
{
    /// <summary>词法单元。</summary>
    internal struct StToken
    {
        public StTokenKind Kind;
        public string Text;
        /// <summary>
        /// Line is 1-based. Start is the zero-based character offset in the source, and Length is
        /// the raw span, so a string token's Length includes its quotes while its Text does not.
        /// </summary>
        public int Line, Start, Length;

        public StToken(StTokenKind kind, string text, int line, int start, int length)
        {
            Kind = kind;
            Text = text;
            Line = line;
            Start = start;
            Length = length;
        }
    }

    /// <summary>
    /// IEC 61131-3 Structured Text 词法器。关键字不区分大小写；
    /// 识别字符串、数字、带 # 类型前缀的字面量以及地址字面量如 %MX0.0 / %IW0.32 / %QW100。
    /// 支持 //行注释、(* *) 与 /* */ 块注释。
    /// </summary>
    internal static class StLexer
    {
        /// <summary>
        /// Compared case-insensitively, so "if" and "IF" both give a Keyword token whose Text keeps
        /// the source spelling.
        /// </summary>
        internal static readonly HashSet<string> Keywords = new HashSet<string>(new[]
        {
            // functions / blocks
            "FUNCTION","FUNCTION_BLOCK","PROGRAM","VAR","VAR_INPUT","VAR_OUTPUT","VAR_IN_OUT",
            "VAR_GLOBAL","VAR_TEMP","END_VAR","END_FUNCTION","END_FUNCTION_BLOCK","END_PROGRAM",
            "TYPE","END_TYPE","STRUCT","END_STRUCT",
            // statements
            "IF","THEN","ELSIF","ELSE","END_IF","CASE","OF","END_CASE","FOR","TO","BY","DO","END_FOR",
            "WHILE","END_WHILE","REPEAT","UNTIL","END_REPEAT","EXIT","RETURN",
            // expressions
            "AND","OR","XOR","NOT","MOD",
            // general types
            "BOOL","INT","DINT","UDINT","REAL","TIME",
            // type keywords (fixed-width)
            "SINT","USINT","LINT","ULINT","BYTE","WORD","DWORD","LWORD",
            "LREAL","STRING","WSTRING",
            // timers / functions
            "TON","TOF","TP","RANDOM",
            "RETAIN","CONSTANT", // storage class keywords
            "AAD_BIT","AAD_MASK",
            "AT","TRUE","FALSE","VARIABLES","END_VARIABLES"
        }, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// “前缀#值” 形式字面量（如 INT#5、T#1s）允许的类型前缀。
        /// </summary>
        private static readonly HashSet<string> LiteralPrefixes = new HashSet<string>(new[]
        {
            "INT","DINT","REAL","BOOL","CHAR","T","TIME","STRING","TIM","TIMER",
            "SINT","USINT","LINT","ULINT","BYTE","WORD","DWORD","LWORD",
            "LREAL","WSTRING","16","8","2"
        }, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Fixes '.' as the decimal separator whatever the machine culture is.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static List<StToken> Tokenize(string src)
        {
            var list = new List<StToken>();
            // A null source is lexed as empty and yields only the End token.
            if (src == null) src = "";
            int i = 0, line = 1, n = src.Length;
            while (i < n)
            {
                char c = src[i];
                // 空白
                if (char.IsWhiteSpace(c))
                {
                    // Only '\n' advances the line count, so a \r\n pair counts once.
                    if (c == '\n') line++;
                    i++; continue;
                }
                // 行注释 //
                if (c == '/' && i + 1 < n && src[i + 1] == '/')
                {
                    // The newline is left unconsumed so the whitespace branch counts it.
                    i += 2;
                    while (i < n && src[i] != '\n') i++;
                    continue;
                }
                // 块注释 (* *) 或 /* */
                if ((c == '(' || c == '/') && i + 1 < n && src[i + 1] == '*') {
                    char close=c=='('?')':'/';
                    i += 2;
                    // Newlines inside the comment are counted here because the whitespace branch
                    // is bypassed.
                    while (i + 1 < n && !(src[i] == '*' && src[i + 1] == close)) { if (src[i] == '\n') line++; i++; }
                    // An unclosed comment consumes the rest of the source.
                    if (i + 1 < n) i += 2; else i = n;
                    continue;
                }
                // start and tline keep where the token begins before i moves on.
                int start = i, tline = line;
                // 字符串字面量
                if (c == '\'' || c == '"')
                {
                    char quote = c;
                    i++;
                    var sb = new System.Text.StringBuilder();
                    // A string cannot span lines; reaching a newline ends it.
                    while (i < n && src[i] != '\n')
                    {
                        // A doubled quote stands for one quote character: 'it''s' gives the text
                        // it's.
                        if (src[i] == quote && i + 1 < n && src[i + 1] == quote)
                        { sb.Append(quote); i += 2; }
                        else if (src[i] == quote) break;
                        else { sb.Append(src[i]); i++; }
                    }
                    // The closing quote is consumed only if present, so an unterminated string
                    // still becomes a token and lexing goes on.
                    if (i < n && src[i] == quote) i++;
                    list.Add(new StToken(StTokenKind.String, sb.ToString(), tline, start, i - start));
                    continue;
                }
                // 标识符 / 数字 / 关键字
                if (char.IsLetterOrDigit(c) || c == '_')
                {
                    i++;
                    while (i < n)
                    {
                        char d = src[i];
                        // 允许 # 用于带前缀的字面量（如 T#1s500ms）
                        if (char.IsLetterOrDigit(d) || d == '_' || d=='#') { i++; continue; }
                        // 允许 .（如 %MX0.0、小数），但遇到 .. 时停止
                        if (d == '.' && !(i + 1 < n && src[i+1]=='.'))  { i++; continue; }
                        // 允许指数符号（如 1.5e-3），仅当 e 之前是数值
                        double mant;
                        if ((d == '-' || d == '+') && (src[i - 1] == 'e' || src[i - 1] == 'E') &&
                            i + 1 < n && char.IsDigit(src[i + 1]) && char.IsDigit(src[start]) &&
                            double.TryParse(src.Substring(start, i - 1 - start), NumberStyles.Float, Inv, out mant))
                        { i++; continue; }
                        // Any other character ends the word. Because '#' and a single '.' are
                        // kept, T#1s500ms, 1.5 and a.b each come out as one word, while in 3..7
                        // the word stops after 3.
                        break;
                    }
                    // The word is raw source text; ClassifyWord decides its kind.
                    string word = src.Substring(start, i - start);
                    list.Add(ClassifyWord(word, tline, start, i - start));
                    continue;
                }
                // 以 . 开头的数字，如 .5
                if (c == '.' && i + 1 < n && char.IsDigit(src[i+1]))
                {
                    // After the dot, letters, digits, '_' and '#' are taken, but not a second '.'.
                    i++;
                    while (i < n && (char.IsLetterOrDigit(src[i]) || src[i] == '_' || src[i] == '#')) i++;
                    string word = src.Substring(start, i - start);
                    list.Add(ClassifyWord(word, tline, start, i - start));
                    continue;
                }
                // 双字符运算符
                if (i + 1 < n)
                {
                    // Two-character operators are tried before single characters so that := is not
                    // split into : and =, and && and || stay Symbols instead of being turned into
                    // keywords below.
                    string two = src.Substring(i, 2);
                    if (two == ":=" || two == "<>" || two == ">=" || two == "<=" ||
                        two == "==" || two == "**" || two == "&&" || two == "||" || two == ".." || two == "=>")
                    {
                        i += 2;
                        list.Add(new StToken(StTokenKind.Symbol, two, tline, start, 2));
                        continue;
                    }
                }
                // 单字符运算符
                if (c == '&' || c == '|' || c == '!')
                {
                    // A lone &, | or ! becomes the keyword AND, OR or NOT, with Length 1 pointing
                    // at the source character.
                    string kw = c == '&' ? "AND" : c == '|' ? "OR" :  "NOT";
                    i++;
                    list.Add(new StToken(StTokenKind.Keyword, kw, tline, start, 1));
                    continue;
                }
                if ("=<>!+-*/(),;:.[]&|".IndexOf(c) >= 0)
                {
                    i++;
                    list.Add(new StToken(StTokenKind.Symbol, c.ToString(), tline, start, 1));
                    continue;
                }
                // 未知字符：产出 Symbol，留给 Parser 报错
                i++;
                // Anything else is passed on as a one-character Symbol.
                list.Add(new StToken(StTokenKind.Symbol, c.ToString(), tline, start, 1));
            }
            // The End token is always appended at the source length on the last line, so the list
            // is never empty.
            list.Add(new StToken(StTokenKind.End, "", line, src.Length, 0));
            return list;
        }

        /// <summary>将标识符分类为关键字、数字字面量、地址或普通标识符。</summary>
        private static StToken ClassifyWord(string word, int line, int start, int length)
        {
            // Order matters: a keyword is never reclassified, and a word that parses as a number
            // is never tried as an address.
            if (Keywords.Contains(word))
                return new StToken(StTokenKind.Keyword, word, line, start, length);
            if(IsNumericLiteral(word))
                return new StToken(StTokenKind.Number, word, line, start, length);
            MbAddress tmpAddr;string errMsg;
            // The parsed address and the error message are discarded; only success matters here.
            if (MbAddress.TryParse(word, out tmpAddr, out errMsg))
                return new StToken(StTokenKind.Address, word, line, start, length);
            return new StToken(StTokenKind.Ident, word, line, start, length);
        }
                /// <summary>检测数值（含小数、指数）及“前缀#值”形式的字面量。</summary>
        private static bool IsNumericLiteral(string w)
        {
            // 纯数值（含小数、指数）
            double tmp;
            // Text that starts with a digit or '.' and that double.TryParse accepts with Float style
            // and invariant culture counts, such as 12, 1.5 or 2e3; Infinity and NaN stay names.
            if ((char.IsDigit(w[0]) || w[0] == '.') && double.TryParse(w, NumberStyles.Float, Inv, out tmp)) return true;
            // 前缀#值 形式的字面量
            int hash=w.IndexOf('#');
            // Needs a non-empty prefix and at least one character after '#'. INT#5 splits at index
            // 3 into INT, which is listed, so it is a Number; INT# alone is not.
            if (hash>0 && hash+1<w.Length) {
                string pre=w.Substring(0,hash);
                if (LiteralPrefixes.Contains(pre)) return true;
            }
            return false;
        }        
    }
}
