/*
 * Holds what compilation produces. A LogicCompileResult carries a success flag, an error list and
 * a LogicProgram with its variables, top-level block and source text. GetAddressKeys walks Vars to
 * gather the keys of variables bound to an address.
 */
using System;
using System.Collections.Generic;

namespace zenrelin.ModbusSimulator
{
    // ============================================================
    // 编译产物
    // ============================================================

    /// <summary>
    /// 编译后的逻辑程序：变量表、语句体与源代码。
    /// </summary>
    internal sealed class LogicProgram
    {
        public List<LogicVar> Vars = new List<LogicVar>();
        public BlockStmt Body = new BlockStmt();
        public string Source = "";

        /// <summary>
        /// 返回所有绑定了地址的变量的唯一 Key。
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public List<string> GetAddressKeys()
        {
            List<string> keys = new List<string>();
            foreach (LogicVar v in Vars)
                if (v.Address != null && !keys.Contains(v.Key)) keys.Add(v.Key);
            return keys;
        }
    }

    /// <summary>
    /// 编译结果
    /// </summary>
    internal sealed class LogicCompileResult
    {
        public bool Success;
        public LogicProgram Program;
        public List<LogicDiagnostic> Errors = new List<LogicDiagnostic>();
    }
}
