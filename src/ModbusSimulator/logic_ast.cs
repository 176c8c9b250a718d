/*
 * Expression node types of the syntax tree: each subclass of LogicExpr keeps its operands as child
 * LogicExpr nodes and overrides Eval, which takes the PlcRuntime, so nested nodes make up one
 * expression tree.
 */
using System.Collections.Generic;

namespace zenrelin.ModbusSimulator
{
    internal sealed class VarExpr : LogicExpr
    {
        /// <summary>
        /// Holds the LogicVar object itself rather than its name.
        /// </summary>
        public LogicVar Var;
        public override double Eval(PlcRuntime rt) { return 0; }
    }

    internal sealed class UnaryExpr : LogicExpr
    {
        public string Op;
        public LogicExpr Operand;
        public override double Eval(PlcRuntime rt) { return 0; }
    }

    internal sealed class BinaryExpr : LogicExpr
    {
        public string Op;
        public LogicExpr Left, Right;
        public bool EvaluateBoth;
        public override double Eval(PlcRuntime rt) { return 0; }
    }

    internal sealed class FuncExpr : LogicExpr
    {
        public string Name;
        /// <summary>
        /// Args starts as an empty list, so a call with no arguments has zero entries rather than
        /// null.
        /// </summary>
        public List<LogicExpr> Args = new List<LogicExpr>();
        public override double Eval(PlcRuntime rt) { return 0; }
    }

    internal sealed class ProbeExpr : LogicExpr
    {
        public string Key;
        public LogicExpr Operand;
        public bool Negated;
        public override double Eval(PlcRuntime rt) { return 0; }
    }
}
