/*
 * Maps between the simulator's watch list, named variables and absolute addresses for the ladder
 * generator. Watch items become address-bound LogicVars, and tokens are looked up by name, by raw
 * address text, then by parsed Key with bit and word addresses kept apart. ResolveStrict returns a
 * temporary variable for an unknown address, while Resolve adds each new address once to both the
 * byKey table and the program's variable list.
 */
using System;
using System.Collections.Generic;

namespace zenrelin.ModbusSimulator
{
    internal static class ExternalVars
    {
        /// <summary>仿真器"监控"里的变量 → 梯形图外部变量。</summary>
        public static List<LogicVar> FromWatchItems(List<WatchItem> items)
        {
            List<LogicVar> r = new List<LogicVar>();
            if (items == null) return r;
            foreach (WatchItem w in items)
            {
                if (w == null || string.IsNullOrEmpty(w.Name) || string.IsNullOrEmpty(w.Address)) continue;
                // Reparse may fill Parsed on the item itself, so the watch item is changed by this
                // call.
                if (w.Parsed == null) w.Reparse();
                if (w.Parsed == null) continue;          // 地址解析失败的跳过
                LogicVar v = new LogicVar();
                v.Name = w.Name;
                v.Address = w.Parsed;
                // Type comes from the address alone, since watch items carry no declared type
                // here.
                v.Type = LogicTypes.Infer(w.Parsed);
                v.Key = LogicTypes.Key(w.Parsed);
                r.Add(v);
            }
            return r;
        }

        /// <summary>变量名是否为合法标识符。</summary>
        public static bool IsValidIdent(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            char c0 = name[0];
            // char.IsLetter accepts any Unicode letter, so "温度1" is valid and "1a" is not.
            if (!char.IsLetter(c0) && c0 != '_') return false;
            for (int i = 1; i < name.Length; i++)
            {
                char ch = name[i];
                if (!char.IsLetterOrDigit(ch) && ch != '_') return false;
            }
            return true;
        }

        private static bool IsPlainNumber(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            bool digit = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (char.IsDigit(c)) { digit = true; continue; }
                // Only checks the characters, so "1e5" and even "1-2" count as numbers, and "-"
                // does not because it has no digit.
                if (c != '.' && c != '-' && c != '+' && c != 'e' && c != 'E') return false;
            }
            return digit;
        }

        /// <summary>按名称或地址匹配全局变量。</summary>
        public static LogicVar Find(List<LogicVar> vars, string token)
        {
            if (vars == null || string.IsNullOrEmpty(token)) return null;
            // An exact name wins over an address, so a variable named like another one's address
            // is returned first.
            foreach (LogicVar v in vars)
                if (string.Equals(v.Name, token, StringComparison.OrdinalIgnoreCase)) return v;
            foreach (LogicVar v in vars)
                if (v.Address != null && string.Equals(v.Address.Raw, token, StringComparison.OrdinalIgnoreCase)) return v;
            // 地址等价匹配：解析后 Key 相同的地址视为同一变量，
            // 但必须区分位/非位寄存器，否则整字寄存器会被误当成位变量。
            MbAddress pa; string perr;
            if (MbAddress.TryParse(token, out pa, out perr))
            {
                bool tokenIsBit = pa.BitIndex >= 0;
                string pk = LogicTypes.Key(pa);
                foreach (LogicVar v in vars)
                {
                    if (!string.Equals(v.Key, pk, StringComparison.OrdinalIgnoreCase)) continue;
                    bool vIsBit = v.Address != null && v.Address.BitIndex >= 0;
                    if (vIsBit == tokenIsBit) return v;
                }
            }
            return null;
        }

        /// <summary>是否为绝对地址（如 "IX0.0"、"%QW10"）。</summary>
        public static bool IsAbsoluteAddress(string token)
        {
            MbAddress a; string e;
            return TryParseAbsolute(token, out a, out e);
        }

        /// <summary>解析绝对地址。</summary>
        public static bool TryParseAbsolute(string token, out MbAddress addr, out string error)
        {
            return MbAddress.TryParse(token, out addr, out error);
        }

        /// <summary>严格解析：token 必须是命名变量或绝对地址，数字字面量不会被当成匿名地址变量。</summary>
        public static LogicVar ResolveStrict(List<LogicVar> vars, string token)
        {
            LogicVar v = Find(vars, token);
            if (v != null) return v;
            // A bare number such as "10" returns null here instead of falling through to the
            // address parse.
            if (token != null && token.Trim().Length > 0 && IsPlainNumber(token.Trim())) return null;
            MbAddress addr; string err;
            if (!MbAddress.TryParse(token, out addr, out err)) return null;
            // A fresh variable that is not added to vars, so each call returns a new instance.
            return new LogicVar
            {
                Name = addr.Raw,
                Address = addr,
                Type = LogicTypes.Infer(addr),
                Key = LogicTypes.Key(addr)
            };
        }

        /// <summary>生成梯形图专用的变量解析：先查外部，再当绝对地址，并按 key 合并到 byKey。</summary>
        public static LogicVar Resolve(string token, List<LogicVar> external,
            Dictionary<string, LogicVar> byKey, LogicProgram program)
        {
            if (string.IsNullOrEmpty(token)) return null;
            MbAddress addr;
            LogicVarType type;
            string name;
            LogicVar ext = Find(external, token);
            if (ext != null)
            {
                // A matched external variable gives its own name and type instead of ones inferred
                // from the token.
                addr = ext.Address; type = ext.Type; name = ext.Name;
            }
            else
            {
                string err;
                if (!MbAddress.TryParse(token, out addr, out err)) return null;
                type = LogicTypes.Infer(addr);
                name = token;
            }
            if (addr == null) return null;
            string k = LogicTypes.Key(addr);
            LogicVar v;
            // The first token that reaches a given Key sets the name; later aliases of that
            // address return the same variable.
            if (!byKey.TryGetValue(k, out v))
            {
                v = new LogicVar();
                v.Name = name;
                v.Address = addr;
                v.Type = type;
                v.Key = k;
                byKey[k] = v;
                // byKey and program must be non-null and are assumed to describe the same variable
                // list.
                program.Vars.Add(v);
            }
            return v;
        }
    }
}
