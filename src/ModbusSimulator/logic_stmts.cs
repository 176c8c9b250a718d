/*
 * Statement node types: each LogicStmt records its source Line and overrides Exec, which takes the
 * PlcRuntime. Compound statements hold nested statement lists, so a program forms a tree of
 * statements. EXIT and RETURN are exceptions thrown from Exec, so they unwind out of every
 * enclosing Exec call until some caller catches them.
 */
using System;
using System.Collections.Generic;

namespace zenrelin.ModbusSimulator
{
    internal abstract class LogicStmt
    {
        public int Line;
        public abstract void Exec(PlcRuntime rt);
    }

    internal sealed class AssignStmt : LogicStmt
    {
        public LogicVar Target;
        public LogicExpr Value;
        public override void Exec(PlcRuntime rt) { }
    }

    internal sealed class IfStmt : LogicStmt
    {
        public LogicExpr Condition;
        /// <summary>
        /// Both bodies start as empty lists, so an IF without ELSE leaves ElseBody empty rather
        /// than null.
        /// </summary>
        public List<LogicStmt> ThenBody = new List<LogicStmt>();
        public List<LogicStmt> ElseBody = new List<LogicStmt>();
        public override void Exec(PlcRuntime rt) { }
    }

    internal sealed class BlockStmt : LogicStmt
    {
        public List<LogicStmt> Items = new List<LogicStmt>();
        public override void Exec(PlcRuntime rt) { }
    }

    /// <summary>EXIT 语句执行到的信号。</summary>
    internal sealed class StExitSignal : Exception { }
    /// <summary>RETURN 语句执行到的信号。</summary>
    internal sealed class StReturnSignal : Exception { }
    /// <summary>循环迭代次数保护。</summary>
    internal static class StLoopGuard
    {
        public static void Check(int iterations) { }
    }

    internal sealed class ExitStmt : LogicStmt
    {
        /// <summary>
        /// Throwing stops the current statement list here: no statement after EXIT in the same list
        /// runs, and control leaves through each enclosing Exec.
        /// </summary>
        public override void Exec(PlcRuntime rt) { throw new StExitSignal(); }
    }

    internal sealed class ReturnStmt : LogicStmt
    {
        /// <summary>
        /// Like EXIT, this unwinds through the callers, but with a different exception type, so a
        /// catcher can tell the two apart.
        /// </summary>
        public override void Exec(PlcRuntime rt) { throw new StReturnSignal(); }
    }

    internal sealed class WhileStmt : LogicStmt
    {
        public LogicExpr Condition;
        public List<LogicStmt> Body = new List<LogicStmt>();
        public override void Exec(PlcRuntime rt) { }
    }

    internal sealed class ForStmt : LogicStmt
    {
        /// <summary>
        /// The loop counter is held as a LogicVar reference, in the same way as AssignStmt.Target.
        /// </summary>
        public LogicVar Var;
        public LogicExpr From, To, By;
        public List<LogicStmt> Body = new List<LogicStmt>();
        public override void Exec(PlcRuntime rt) { }
    }

    internal sealed class RepeatStmt : LogicStmt
    {
        public List<LogicStmt> Body = new List<LogicStmt>();
        public LogicExpr Until;
        public override void Exec(PlcRuntime rt) { }
    }

    internal sealed class StCaseLabel
    {
        public double From, To;
        public bool Matches(double v) { return true; }
    }

    internal sealed class StCaseBranch
    {
        /// <summary>
        /// One branch can carry several labels, each with its own bounds, all sharing a single
        /// Body.
        /// </summary>
        public List<StCaseLabel> Labels = new List<StCaseLabel>();
        public List<LogicStmt> Body = new List<LogicStmt>();
    }

    internal sealed class CaseStmt : LogicStmt
    {
        public LogicExpr Selector;
        public List<StCaseBranch> Branches = new List<StCaseBranch>();
        /// <summary>
        /// ElseBody starts empty, so a CASE with no ELSE leaves it empty rather than null.
        /// </summary>
        public List<LogicStmt> ElseBody = new List<LogicStmt>();
        public override void Exec(PlcRuntime rt) { }
    }
}
