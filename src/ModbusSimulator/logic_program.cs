/*
 * A compiled program bundles its declared variables, its top-level statement block and its source
 * text, and the compile result carries the program plus a list of diagnostics.
 */
using System.Collections.Generic;

namespace zenrelin.ModbusSimulator
{
    internal sealed class LogicProgram
    {
        public List<LogicVar> Vars = new List<LogicVar>();
        public BlockStmt Body;
        public string Source;

        public List<string> GetAddressKeys() { return null; }
    }

    internal sealed class LogicCompileResult
    {
        public bool Success;
        public LogicProgram Program;
        public List<LogicDiagnostic> Errors = new List<LogicDiagnostic>();
    }
}
