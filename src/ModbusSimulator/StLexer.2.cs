/*
 * Turns Structured Text source into a flat list of StToken values in one left-to-right pass,
 * keeping a line counter as it goes. Each loop pass either skips whitespace or a comment, or emits
 * exactly one token: a string, a word, a number or time literal, or an operator or punctuation
 * mark. ClassifyWord then sorts each word into keyword, numeric literal or identifier. The list
 * always ends with one Eof token, which the parser uses as its end marker. Token offsets are
 * absolute character indices into the whole source, not positions within a line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace zenrelin.ModbusSimulator
{
    /// <summary>
    /// IEC 61131 Structured Text (ST) 子集词法分析器。
    ///
    /// 支持：
    ///   * 关键字（VAR / IF / WHILE / CASE / ARRAY / BOOL 等）
    ///   * 标识符（含中文）
    ///   * 数字字面量（含 16#FF / 2#1010 / 0x1F）
    ///   * 运算符（:= = <> < > <= >= + - * / MOD AND OR NOT XOR ( ) [ ] : ; , ..）
    ///   * 行注释 //，块注释 (* ... *) { ... }
    ///   * 时间字面量 T#1S / T#200MS / T#1500MS 等
    ///
    /// 注：ST 关键字大小写不敏感。
    /// </summary>
    internal static class StLexer
    {
        // 保留关键字（大小写不敏感）
        internal static readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "VAR", "END_VAR", "IF", "THEN", "ELSIF", "ELSE", "END_IF",
            "FOR", "TO", "BY", "DO", "END_FOR", "WHILE", "END_WHILE",
            "CASE", "OF", "END_CASE", "EXIT", "RETURN", "CONTINUE",
            "BOOL", "INT", "SINT", "DINT", "LINT",
            "USINT", "UDINT", "ULINT", "BYTE", "WORD", "DWORD", "LWORD",
            "REAL", "LREAL", "TRUE", "FALSE",
            "MOD", "NOT", "AND", "OR", "XOR", "ARRAY",
            "REPEAT", "UNTIL", "END_REPEAT",
            "TIME", "TIME_OF_DAY", "TOD", "DATE_AND_TIME", "DT",
            "STRING", "WSTRING", "CHAR", "WCHAR",
            "POINTER", "REF_TO", "NULL",
            "FUNCTION", "FUNCTION_BLOCK", "METHOD", "PROGRAM", "TYPE", "STRUCT", "END_TYPE", "END_STRUCT", "END_FUNCTION", "END_FUNCTION_BLOCK", "END_METHOD", "END_PROGRAM",
            "CONTINUOUS", "ST",
            "MODBUS", "TCP", "CO", "DI", "IR", "HR", "HRW",
            "MOVE", "SELECT", "MUX", "MAX", "MIN", "LIMIT", "GT", "GE", "EQ", "NE", "LE", "LT"
        };

        // 前缀类关键字（形如 "16#FF"）
        private static readonly HashSet<string> LiteralPrefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "16", "2", "8", "10", "0X"
        };

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // ---------------- 入口 ----------------

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<StToken> Tokenize(string src)
        {
            var tokens = new List<StToken>();
            // line is 1-based; i is the absolute index, used both for scanning and as each token's
            // start offset.
            int line = 1, i = 0;
            int n = src.Length;

            while (i < n)
            {
                char c = src[i];

                // 换行
                if (c == '\n') { line++; i++; continue; }
                // A CR is dropped without counting, so CRLF and LF endings both advance line
                // exactly once, at the LF.
                if (c == '\r') { i++; continue; }

                // 空白
                if (char.IsWhiteSpace(c)) { i++; continue; }

                // 行注释 //
                if (c == '/' && i + 1 < n && src[i + 1] == '/')
                {
                    while (i < n && src[i] != '\n') i++;
                    // The scan stops on the LF without consuming it, so the next pass still counts
                    // that line break.
                    continue;
                }

                // 块注释 (* ... *) 或 { ... }
                if (c == '(' && i + 1 < n && src[i + 1] == '*')
                {
                    // Skips the opening "(*"; the loop then stops when "*)" begins at i, counting
                    // newlines inside the comment.
                    i += 2;
                    while (i + 1 < n && !(src[i] == '*' && src[i + 1] == ')'))
                    {
                        if (src[i] == '\n') line++;
                        i++;
                    }
                    // Steps over the closing "*)"; if the comment is never closed the loop ends at
                    // n-1 and this moves i past n, which still ends the outer loop.
                    i += 2;
                    continue;
                }
                if (c == '{')
                {
                    i++;
                    while (i < n && src[i] != '}')
                    {
                        if (src[i] == '\n') line++;
                        i++;
                    }
                    // Brace comments do not nest: the first '}' ends them, and an unclosed one
                    // runs to the end of the source.
                    if (i < n) i++;
                    continue;
                }

                // 字符串字面量
                if (c == '\'' || c == '"')
                {
                    // Both single and double quotes open a string, and only the same quote
                    // character closes it.
                    char quote = c;
                    int start = i;
                    i++;
                    while (i < n && src[i] != quote)
                    {
                        // A backslash skips the following character, so an escaped quote does not
                        // close the string.
                        if (src[i] == '\\' && i + 1 < n) i++;
                        if (src[i] == '\n') line++;
                        i++;
                    }
                    if (i < n) i++;
                    // The token text keeps both quotes, which ParsePrimary strips later. The line
                    // stored is the counter after scanning, so a string spanning lines carries the
                    // line of its closing quote.
                    tokens.Add(new StToken(StTokenKind.StringLit, src.Substring(start, i - start), line, start, i - start));
                    continue;
                }

                // 时间字面量 T#...
                bool timeStart = (c == 'T' || c == 't') && i + 1 < n && src[i + 1] == '#';

                // 标识符或关键字
                if (!timeStart && (char.IsLetter(c) || c == '_' || c == '$' || (c >= 0x4E00 && c <= 0x9FFF)))
                {
                    int start = i;
                    // Words may contain letters, digits, '_', '$', '.' and CJK ideographs in
                    // U+4E00..U+9FFF, so a dotted name such as a.b comes out as one word.
                    while (i < n && (char.IsLetterOrDigit(src[i]) || src[i] == '_' || src[i] == '$' || src[i] == '.' || (src[i] >= 0x4E00 && src[i] <= 0x9FFF)))
                        i++;
                    string word = src.Substring(start, i - start);
                    tokens.Add(ClassifyWord(word, line, start, word.Length));
                    continue;
                }

                // 数字（含 T# 时间字面量）
                if (timeStart || char.IsDigit(c))
                {
                    int start = i;
                    bool isTime = false;
                    // Numbers greedily take letters, digits, '_', '.' and '#', so 16#FF, 0x1F, 1.5
                    // and T#200MS each become one token, and a word like 3abc also stays one
                    // NumberLit.
                    while (i < n && (char.IsLetterOrDigit(src[i]) || src[i] == '_' || (src[i] == '.' && !(i + 1 < n && src[i + 1] == '.')) || (src[i] == '#' && i + 1 < n)))
                    {
                        // On '#' the character after it is consumed as well, whatever it is; a '#'
                        // that is the last source character is not part of the token.
                        if (src[i] == '#') i++;
                        i++;
                    }
                    string raw = src.Substring(start, i - start);
                    // "T#1S" / "T#200MS" / "T#1.5H"
                    isTime = raw.Length >= 3 && (raw[0] == 'T' || raw[0] == 't') && raw[1] == '#';
                    // Example: "T#200MS" has length 7 and starts with "T#", so it becomes a
                    // TimeLit, while "16#FF" becomes a NumberLit.
                    tokens.Add(new StToken(isTime ? StTokenKind.TimeLit : StTokenKind.NumberLit, raw, line, start, raw.Length));
                    continue;
                }

                // 操作符 / 标点（最长匹配）
                int len = 0;
                // Two-character operators are tried first so that ":=" is not split into ":" and
                // "="; any other character, including ones no rule mentions such as '@', becomes a
                // one-character token.
                if      (i + 1 < n && src[i] == ':' && src[i + 1] == '=') len = 2;
                else if (i + 1 < n && src[i] == '<' && src[i + 1] == '=') len = 2;
                else if (i + 1 < n && src[i] == '>' && src[i + 1] == '=') len = 2;
                else if (i + 1 < n && src[i] == '<' && src[i + 1] == '>') len = 2;
                else if (i + 1 < n && src[i] == '.' && src[i + 1] == '.') len = 2;
                else                                                      len = 1;

                if (len > 0)
                {
                    string text = src.Substring(i, len);
                    // Assignment, comparisons and + - * / are Operator; everything else, such as (
                    // ) [ ] : ; , and "..", is Punct. The parser's lookahead depends on this
                    // split, for example its test for Punct ":" when it looks for CASE labels.
                    var kind = (text == ":=") ? StTokenKind.Operator : StTokenKind.Punct;
                    if (text == "=" || text == "<>" || text == "<" || text == ">" || text == "<=" || text == ">="
                        || text == "+" || text == "-" || text == "*" || text == "/")
                    {
                        kind = StTokenKind.Operator;
                    }
                    tokens.Add(new StToken(kind, text, line, i, len));
                    i += len;
                    continue;
                }
            }

            // The Eof token sits at offset n, on the last line counted.
            tokens.Add(StToken.Eof(line, n));
            return tokens;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static StToken ClassifyWord(string word, int line, int start, int length)
        {
            // Keyword matching ignores case, and the emitted text is whatever
            // KeywordToken.Normalize returns for the word.
            if (Keywords.Contains(word))
                return new StToken(StTokenKind.Keyword, KeywordToken.Normalize(word), line, start, length);

            // "16#FF" 等
            int hashPos = word.IndexOf('#');
            // The '#' needs at least one character on each side, and the part before it must be
            // one of the listed radix prefixes, compared ignoring case.
            if (hashPos > 0 && hashPos < word.Length - 1)
            {
                string prefix = word.Substring(0, hashPos);
                if (LiteralPrefixes.Contains(prefix))
                    return new StToken(StTokenKind.NumberLit, word, line, start, length);
            }

            // 纯数字
            if (IsNumericLiteral(word))
                return new StToken(StTokenKind.NumberLit, word, line, start, length);

            return new StToken(StTokenKind.Identifier, word, line, start, length);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsNumericLiteral(string w)
        {
            // Accepts an optional leading '-' followed only by digits, '.' and '_', such as
            // "-1_000.5"; an empty word or a lone "-" is not numeric.
            if (w.Length == 0) return false;
            int i = 0;
            if (w[i] == '-') i++;
            if (i >= w.Length) return false;
            for (; i < w.Length; i++)
            {
                char ch = w[i];
                if (!(ch >= '0' && ch <= '9') && ch != '.' && ch != '_') return false;
            }
            return true;
        }
    }
}
