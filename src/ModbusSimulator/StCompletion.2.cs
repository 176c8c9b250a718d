/*
 * Builds and filters an autocompletion list for Structured Text source. Build merges the fixed
 * keyword, function and type tables, the caller's external variables, names declared in the
 * source, and fixed device samples into one pool. It drops duplicates within each kind and sorts
 * by kind, then text. The caller keeps that pool and passes it to Query with the word that
 * CurrentWord finds before the caret, and gets back at most max prefix matches.
 * IsInCommentOrString lets the caller tell when the caret sits after a line comment or inside a
 * quoted string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace zenrelin.ModbusSimulator
{
    internal static class StCompletion
    {
        /// <summary>
        /// Keys become keyword items and values become their descriptions; with the
        /// OrdinalIgnoreCase comparer, two keys that differ only in case cannot both be added.
        /// </summary>
        private static readonly Dictionary<string, string> KeywordDesc = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"IF", "IF condition THEN ... END_IF; selective execution."},
            {"ELSIF", "Else if branch inside IF."},
            {"THEN", "Begins the statement block of IF."},
            {"END_IF", "End of IF statement."},
            {"CASE", "CASE expression OF ... END_CASE; selects by discrete values."},
            {"OF", "Used by CASE."},
            {"END_CASE", "End of CASE statement."},
            {"FOR", "FOR i := first TO last [BY step] DO ... END_FOR;"},
            {"TO", "Used by FOR."},
            {"BY", "Used by FOR."},
            {"DO", "Used by FOR/WHILE/...DO."},
            {"END_FOR", "End of FOR loop."},
            {"WHILE", "WHILE cond DO ... END_WHILE;"},
            {"END_WHILE", "End of WHILE loop."},
            {"REPEAT", "REPEAT ... UNTIL cond END_REPEAT;"},
            {"UNTIL", "Repeat loop exit condition."},
            {"END_REPEAT", "End of REPEAT loop."},
            {"EXIT", "Leave the innermost loop (or method)."},
            {"RETURN", "Return from a method."},
            {"VAR", "Start a VAR block."},
            {"END_VAR", "End of a VAR block."},
            {"AND", "Logical/bitwise AND operator."},
            {"OR", "Logical/bitwise OR operator."},
            {"XOR", "Logical/bitwise exclusive OR."},
            {"NOT", "Logical/bitwise NOT operator."},
            {"MOD", "Modulo operator."},
            {"MIN", "Function: smaller of two arguments."},
            {"MAX", "Function: larger of two arguments."}
        };

        /// <summary>
        /// Function items insert the name plus an opening parenthesis, so SQRT inserts "SQRT(" and
        /// leaves the caret ready for the argument.
        /// </summary>
        private static readonly Dictionary<string, string> FunctionDesc = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"ABS", "ABS(x): absolute value."},
            {"SQRT", "SQRT(x): returns the square root."},
            {"LN", "LN(x): returns the natural logarithm."},
            {"EXP", "EXP(x): returns the exponential."},
            {"SIN", "SIN(x): trigonometric sine function."},
            {"COS", "COS(x): trigonometric cosine function."},
            {"TAN", "TAN(x): trigonometric tangent function."},
            {"ASIN", "ASIN(x): trigonometric arcsine function."},
            {"ACOS", "ACOS(x): trigonometric arccosine function."},
            {"ATAN", "ATAN(x): trigonometric arctangent function."}
        };

        /// <summary>
        /// IsTypeName also reads this list, and Build's declaration regex repeats the same names in
        /// its alternation; a type added here alone is not picked up from declarations.
        /// </summary>
        private static readonly string[] TypeNames = new[]
        {
            "BOOL", "INT", "DINT", "REAL", "STRING", "BYTE", "WORD", "DWORD", "TIME"
        };

        /// <summary>
        /// Offered verbatim as Device items; CurrentWord accepts dots, so a partly typed name such
        /// as "PM200.Dev" still prefix-matches.
        /// </summary>
        private static readonly string[] DeviceSamples = new[]
        {
            "SimpleIwbJmz50A.Device1", "Big3AJmz50A.TEST", "M5QNew.Device1", "M2QNew.Device1", "PM200.Device1",
            "WT11M.Device1", "TP100_V3.Device1", "AFE200.Device1", "iCTA.Device1", "RCGD5X.RCGD5X_1", "SMART4F.SMART4F_1",
            "Acrel.Acrel_1", "SAS4X.SAS4X1", "ST2030.ST2030_1", "MEDC20_051Z.MEDC20_DevID1", "ESC300.ESC300", "DM4.SN_1",
            "FP2DM6_8.SN_1", "ISG40XE20.ISG40XE20"
        };

        /// <summary>
        /// Deduplication keys on kind plus lowercased text, so a name repeated within one kind
        /// keeps its first entry, while the same text under two kinds yields two items (the INT
        /// type and an external variable named INT). The closing sort decides the final order.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static List<StCompletionItem> Build(List<LogicVar> externalVars, string source)
        {
            var pool = new List<StCompletionItem>(256);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in KeywordDesc)
                AddItem(pool, seen, new StCompletionItem { Text = kv.Key, Kind = StCompletionKind.Keyword, Description = kv.Value, InsertText = kv.Key });
            foreach (var kv in FunctionDesc)
                AddItem(pool, seen, new StCompletionItem { Text = kv.Key, Kind = StCompletionKind.Function, Description = kv.Value, InsertText = kv.Key + "(" });
            foreach (var t in TypeNames)
                AddItem(pool, seen, new StCompletionItem { Text = t, Kind = StCompletionKind.Type, Description = "IEC-61131 data type: " + t, InsertText = t });
            if (externalVars != null)
            {
                foreach (var v in externalVars)
                {
                    if (v == null) continue;
                    // An external variable named like a data type is labelled, for example "INT
                    // (device)", so it can be told apart from the Type item with the same text.
                    string label = IsTypeName(v.Name) ? v.Name + " (device)" : v.Name;
                    string desc = "Variable " + (v.Name ?? "") + " (" + (v.Type ?? "INT") + ")";
                    // With RegisterType "HR" and Address 40, the description ends " register
                    // HR40"; a null Address adds nothing after the register type.
                    if (!string.IsNullOrEmpty(v.RegisterType)) desc += " register " + v.RegisterType + (v.Address == null ? "" : v.Address.ToString());
                    // Variables whose Name is null or blank reach this call but are dropped by
                    // AddItem.
                    AddItem(pool, seen, new StCompletionItem { Text = v.Name, Kind = StCompletionKind.Variable, Description = desc, InsertText = v.Name, DisplayText = label });
                }
            }
            // A set, so a name declared twice with different casing is added once, keeping the
            // first casing found.
            var vars = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Matches declarations such as "speed : REAL := 1.5;" and captures speed. The
            // lookbehind stops a match from starting inside a longer identifier, and the
            // initializer may not contain a semicolon. The whole source is scanned, comments
            // included.
            foreach (Match m in Regex.Matches(source ?? "", @"(?<![A-Za-z0-9_])([A-Za-z_][A-Za-z0-9_]*)\s*:\s*(BOOL|INT|DINT|REAL|STRING|BYTE|WORD|DWORD|TIME)\s*(?::=[^;]+)?;", RegexOptions.IgnoreCase))
                vars.Add(m.Groups[1].Value);
            foreach (string v in vars.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
                AddItem(pool, seen, new StCompletionItem { Text = v, Kind = StCompletionKind.Variable, Description = "Variable defined in this program.", InsertText = v });
            foreach (string sample in DeviceSamples)
                AddItem(pool, seen, new StCompletionItem { Text = sample, Kind = StCompletionKind.Device, Description = "Device name for external variable access.", InsertText = sample });
            // Compare orders by kind first, then by text ignoring case.
            pool.Sort(Compare);
            return pool;
        }

        /// <summary>
        /// A blank word makes every item eligible; the stable OrderBy keeps the pool's text order
        /// within each kind. Otherwise only prefix matches remain, and an exact match ranks first
        /// regardless of kind: for word "int", the INT type comes ahead of a variable "interval". A
        /// max of zero or less returns an empty list.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static List<StCompletionItem> Query(List<StCompletionItem> pool, string word, int max)
        {
            if (pool == null) return new List<StCompletionItem>();
            if (string.IsNullOrWhiteSpace(word))
                return pool.OrderBy(item => (int)item.Kind).Take(max).ToList();
            return pool.Where(item => Matches(item, word, true))
                .OrderBy(item => item.Text.Equals(word, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(item => (int)item.Kind)
                .ThenBy(item => item.Text, StringComparer.OrdinalIgnoreCase)
                .Take(max).ToList();
        }

        /// <summary>
        /// Walks left from the caret over letters, digits, underscore and dot; for "x := Dev.Te"
        /// with the caret at the end, it returns "Dev.Te". start receives the caret clamped to
        /// 0..length, not the word's first index, so the word begins at start minus the returned
        /// length. Null text gives start 0 and an empty word.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string CurrentWord(string text, int caret, out int start)
        {
            start = Math.Max(0, Math.Min(caret, (text ?? "").Length));
            int i = start;
            while (i > 0)
            {
                char ch = text[i - 1];
                if (!(char.IsLetterOrDigit(ch) || ch == '_' || ch == '.')) break;
                i--;
            }
            return (text ?? "").Substring(i, Math.Max(0, start - i));
        }

        /// <summary>
        /// Examines only the caret's line. It returns true if "//" appears between the line start
        /// and pos. Otherwise it toggles on each single quote, so an odd count means inside a
        /// string: "s := 'ab" gives true, "s := 'ab'" gives false.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool IsInCommentOrString(string text, int pos)
        {
            if (string.IsNullOrEmpty(text) || pos <= 0) return false;
            // The search starts at pos-1, so a newline just before pos makes the line start equal
            // pos and the scanned range empty.
            int line = text.LastIndexOf('\n', Math.Min(pos, text.Length) - 1); line = line < 0 ? 0 : line + 1;
            if (text.IndexOf("//", line, Math.Min(pos, text.Length) - line, StringComparison.Ordinal) >= 0) return true;
            bool inString = false;
            int p = line; while (p < pos && p < text.Length) { if (text[p] == '\'') inString = !inString; p++; }
            return inString;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void AddItem(List<StCompletionItem> pool, HashSet<string> seen, StCompletionItem item)
        {
            // Blank text is rejected before ToLowerInvariant, so a null Text never reaches it.
            if (string.IsNullOrWhiteSpace(item.Text)) return;
            if (!seen.Add((item.Kind.ToString() + "|" + item.Text.ToLowerInvariant()))) return;
            pool.Add(item);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool IsTypeName(string s)
        {
            // Case-insensitive, so "real" counts as a type name; null matches nothing and returns
            // false.
            foreach (string typ in TypeNames) if (string.Equals(typ, s, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Accepts an ASCII letter or underscore first, then ASCII letters, digits or underscores;
        /// null or blank returns false.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool IsAsciiIdent(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            char c0 = name[0]; if (!(c0 == '_' || (c0>='A'&&c0<='Z') || (c0>='a'&&c0<='z'))) return false;
            for (int i=1;i<name.Length;i++) { char c=name[i]; if (!(c=='_'||(c>='A'&&c<='Z')||(c>='a'&&c<='z')||(c>='0'&&c<='9'))) return false; }
            return true;
        }

        /// <summary>
        /// An IndexOf of 0 means Text starts with word, ignoring case; an empty word matches every
        /// item, and a null Text is compared as empty.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool Matches(StCompletionItem item, string word, bool prefixOnly)
        {
            return (item.Text ?? "").IndexOf(word ?? "", StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Compares the numeric values of Kind, so items of one kind stay together in enum order;
        /// ties are broken by text ignoring case.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static int Compare(StCompletionItem a, StCompletionItem b)
        {
            int c = ((int)a.Kind).CompareTo((int)b.Kind);
            if (c != 0) return c;
            return string.Compare(a.Text, b.Text, StringComparison.OrdinalIgnoreCase);
        }
    }
}
