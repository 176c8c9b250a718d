/*
 * Executable statement nodes for counted loops, post-tested loops and multi-way branches, each run
 * by Exec against a PlcRuntime. Expressions yield doubles, so loop bounds, the REPEAT condition
 * and CASE selectors are all compared as numbers. Both loops pass their running pass count to
 * StLoopGuard.Check and end quietly when an StExitSignal escapes their body. CASE runs at most one
 * branch.
 */
using System;
using System.Collections.Generic;

namespace zenrelin.ModbusSimulator
{
    // ============================================================
    // 语句 AST
    // ============================================================

    /// <summary>
    /// FOR 循环：Var := From TO To [BY By] DO ... END_FOR
    /// </summary>
    internal sealed class ForStmt : LogicStmt
    {
        public LogicVar Var;          // loop variable
        public LogicExpr From, To, By;
        public List<LogicStmt> Body = new List<LogicStmt>();
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void Exec(PlcRuntime rt)
        {
            // From, To and By are evaluated once before the first pass, so changes made by the
            // body do not move the bounds.
            double f = From.Eval(rt), t = To.Eval(rt);
            double step = By == null ? 1.0 : By.Eval(rt);
            // A zero step would never reach the bound, so it is rejected with the statement's
            // line.
            if (step == 0) throw new Exception("at line " + Line + ", BY 0.");
            int guard = 0;
            // An StExitSignal from the body leaves the loop and is absorbed here, so statements
            // after the FOR still run.
            try
            {
                // The counter i is local, so assigning Var in the body does not change the pass
                // count, and Var keeps the last value written. Example: 1 TO 10 BY 3 writes 1, 4,
                // 7, 10; 5 TO 0 BY -2 writes 5, 3, 1 and stops at -1.
                for (double i = f; step > 0 ? i <= t : i >= t; i += step)
                {
                    // The count is checked before each run of the body.
                    StLoopGuard.Check(++guard);
                    rt.WriteVar(Var, i);
                    foreach (LogicStmt s in Body) s.Exec(rt);
                }
            }
            catch (StExitSignal) { }
        }
    }

    /// <summary>
    /// REPEAT ... UNTIL cond END_REPEAT
    /// </summary>
    internal sealed class RepeatStmt : LogicStmt
    {
        public List<LogicStmt> Body = new List<LogicStmt>();
        public LogicExpr Until;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void Exec(PlcRuntime rt)
        {
            int guard = 0;
            try
            {
                // The body always runs at least once. The condition is checked after it, and any
                // non-zero result ends the loop.
                do
                {
                    StLoopGuard.Check(++guard);
                    foreach (LogicStmt s in Body) s.Exec(rt);
                }
                while (Until.Eval(rt) == 0);   // loop until the condition becomes true
            }
            catch (StExitSignal) { }
        }
    }

    /// <summary>
    /// CASE 分支标签：单值或 From..To 范围
    /// </summary> 
    internal sealed class StCaseLabel
    {
        /// <summary>
        /// Bounds are inclusive, and a single-value label has From equal to To. Because values are
        /// doubles, a label 1..3 matches 2.5 as well as 3.
        /// </summary>
        public double From, To;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool Matches(double v) { return v >= From && v <= To; }
    }

    /// <summary> CASE 的一个分支：若干标签及其语句体
    /// </summary>
    internal sealed class StCaseBranch
    {
        public List<StCaseLabel> Labels = new List<StCaseLabel>();
        public List<LogicStmt> Body = new List<LogicStmt>();
    }

    /// <summary>
    /// CASE 语句：执行第一个标签匹配的分支，均不匹配时执行 ELSE
    /// </summary>
    internal sealed class CaseStmt : LogicStmt
    {
        public LogicExpr Selector;
        public List<StCaseBranch> Branches = new List<StCaseBranch>();
        public List<LogicStmt> ElseBody;   // null when there is no ELSE
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void Exec(PlcRuntime rt)
        {
            // The selector is evaluated once. With selector 5 and branches labelled 1..3 and 5,
            // the first branch fails and the second runs.
            double v = Selector.Eval(rt);
            foreach (StCaseBranch b in Branches)
            {
                bool match = false;
                foreach (StCaseLabel l in b.Labels) if (l.Matches(v)) { match = true; break; }
                // Returns after the first matching branch, so later matches and ELSE are skipped.
                // A branch with no labels never matches. StExitSignal is not caught here, so it
                // propagates out of this Exec.
                if (match) { foreach (LogicStmt s in b.Body) s.Exec(rt); return; }
            }
            if (ElseBody != null) foreach (LogicStmt s in ElseBody) s.Exec(rt);
        }
    }
}
