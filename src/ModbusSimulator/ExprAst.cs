/*
 * Builds an expression and statement tree that runs directly against a PlcRuntime. Every
 * expression yields a double, where nonzero means true and comparisons and logic return 1 or 0.
 * Variable access, function calls and probe values are handed to the runtime's ReadVar, WriteVar,
 * CallFunc, SetProbe and GetProbe. EXIT and RETURN travel as exceptions: WhileStmt absorbs EXIT,
 * and no control statement here catches RETURN.
 */
using System;
using System.Collections.Generic;

namespace zenrelin.ModbusSimulator
{
    internal sealed class LogicVar
    {
        public string Name;
        public MbAddress Address;
        public LogicVarType Type;
        public string Key;
        public bool DeclaredInVar;
        public bool HasInitValue;
        public double InitValue;

        /// <summary>
        /// Prefers the address text as written over the formatted form, and is empty when no
        /// address is bound.
        /// </summary>
        public string AddressText
        {
            get
            {
                if (Address == null) return "";
                if (!string.IsNullOrEmpty(Address.Raw)) return Address.Raw;
                return Address.ToDisplay();
            }
        }
    }

    internal sealed class LogicDiagnostic
    {
        public int Line;
        public string Message;
        public LogicDiagnostic(int line, string message) { Line = line; Message = message; }
        public override string ToString() { return "Line " + Line + ": " + Message; }
    }

    internal abstract class LogicExpr
    {
        public int Line;
        public abstract double Eval(PlcRuntime rt);
    }

    internal sealed class ConstExpr : LogicExpr
    {
        public double Value;
        public override double Eval(PlcRuntime rt) { return Value; }
    }

    /// <summary>
    /// Has no numeric value and evaluates to 0; the text survives only in Text.
    /// </summary>
    internal sealed class StringExpr : LogicExpr
    {
        public string Text;
        public override double Eval(PlcRuntime rt) { return 0; }
    }

    internal sealed class VarExpr : LogicExpr
    {
        public LogicVar Var;
        public override double Eval(PlcRuntime rt) { return rt.ReadVar(Var); }
    }

    internal sealed class UnaryExpr : LogicExpr
    {
        public string Op;
        public LogicExpr Operand;
        public override double Eval(PlcRuntime rt)
        {
            double v = Operand.Eval(rt);
            // Any operator other than NOT negates. NOT is logical, so 0 gives 1 and any nonzero
            // value, such as 5 or -0.1, gives 0.
            return (Op == "NOT") ? (v == 0 ? 1 : 0) : -v;
        }
    }

    internal sealed class BinaryExpr : LogicExpr
    {
        public string Op;
        public LogicExpr Left;
        public LogicExpr Right;
        /// <summary>
        /// When set, AND/OR evaluate both sides even after the left one decides, so calls and
        /// probes on the right always run. Otherwise C# short-circuiting skips them, and FALSE AND
        /// f() never calls f.
        /// </summary>
        public bool EvaluateBoth;
        public override double Eval(PlcRuntime rt)
        {
            if (EvaluateBoth)
            {
                double l0 = Left.Eval(rt), r0 = Right.Eval(rt);
                if (Op == "AND" || Op == "OR") return Bits(Op, l0, r0);
            }
            else
            {
                if (Op == "AND") { double a = Left.Eval(rt); return a == 0 ? 0 : Bits(Op, a, Right.Eval(rt)); }
                if (Op == "OR") { double a = Left.Eval(rt); return a == 1 ? 1 : Bits(Op, a, Right.Eval(rt)); }
            }
            // AND and OR have already returned in both modes, so every remaining operator
            // evaluates left before right. Division by zero is reported as a runtime error; MOD by
            // zero yields 0. MOD keeps the left operand's sign, so -7 MOD 3 is -1.
            double l = Left.Eval(rt), r = Right.Eval(rt);
            switch (Op)
            {
                case "+": return l + r;
                case "-": return l - r;
                case "*": return l * r;
                case "/": if (r == 0) throw new Exception("第 " + Line + " 行：除数为零"); return l / r;
                case "MOD": return r != 0 ? l % r : 0;
                case "**": return Math.Pow(l, r);
                case "XOR": return Bits(Op, l, r);
                // Equality is exact on doubles, so 0.1 + 0.2 = 0.3 yields 0.
                case "=": return l == r ? 1 : 0;
                case "<>": return l != r ? 1 : 0;
                case ">": return l > r ? 1 : 0;
                case ">=": return l >= r ? 1 : 0;
                case "<": return l < r ? 1 : 0;
                case "<=": return l <= r ? 1 : 0;
                default: return 0;
            }
        }

        // Whole numbers combine bit by bit (16#F0 OR 16#0F = 255); BOOL values are 0 or 1, so they
        // give the logical result. Other operands combine as truth values.
        private static double Bits(string op, double l, double r)
        {
            if (l != Math.Floor(l) || r != Math.Floor(r))
            {
                bool a = l != 0, b = r != 0;
                return (op == "AND" ? a && b : op == "OR" ? a || b : a ^ b) ? 1 : 0;
            }
            long x = (long)l, y = (long)r;
            return op == "AND" ? x & y : op == "OR" ? x | y : x ^ y;
        }
    }

    internal sealed class FuncExpr : LogicExpr
    {
        public string Name;
        public List<LogicExpr> Args;
        public override double Eval(PlcRuntime rt) { return rt.CallFunc(Name, Args, Line); }
    }

    internal sealed class ProbeExpr : LogicExpr
    {
        public string Key;
        public LogicExpr Operand;
        public bool Negated;
        /// <summary>
        /// Reduces the operand to 1 or 0, optionally inverts it, and stores the result under Key
        /// before returning it. A later ProbeRefExpr with the same Key then sees this evaluation's
        /// value.
        /// </summary>
        public override double Eval(PlcRuntime rt)
        {
            double v = (Operand.Eval(rt) != 0) ? 1 : 0;
            if (Negated) v = (v == 0) ? 1 : 0;
            rt.SetProbe(Key, v);
            return v;
        }
    }

    internal sealed class ProbeRefExpr : LogicExpr
    {
        public string Key;
        /// <summary>
        /// Any nonzero stored value reads back as 1.
        /// </summary>
        public override double Eval(PlcRuntime rt) { return rt.GetProbe(Key) != 0 ? 1 : 0; }
    }

    internal abstract class LogicStmt
    {
        public int Line;
        public abstract void Exec(PlcRuntime rt);
    }

    internal sealed class AssignStmt : LogicStmt
    {
        public LogicVar Target;
        public LogicExpr Value;
        public override void Exec(PlcRuntime rt)
        {
            // A failure while evaluating or writing is rethrown as a plain Exception with the line
            // and target name prefixed to its message.
            try { rt.WriteVar(Target, Value.Eval(rt)); }
            catch (Exception x) { throw new Exception("Line " + Line + " assigning " + Target.Name + ": " + x.Message); }
        }
    }

    internal sealed class IfStmt : LogicStmt
    {
        public LogicExpr Condition;
        public List<LogicStmt> ThenBody;
        public List<LogicStmt> ElseBody;
        public override void Exec(PlcRuntime rt)
        {
            var body = (Condition.Eval(rt) != 0) ? ThenBody : ElseBody;
            // If the chosen branch list is null, no statement runs.
            if (body == null) return;
            foreach (var s in body) s.Exec(rt);
        }
    }

    internal sealed class BlockStmt : LogicStmt
    {
        public List<LogicStmt> Items = new List<LogicStmt>();
        public override void Exec(PlcRuntime rt)
        {
            foreach (var s in Items) s.Exec(rt);
        }
    }

    /// <summary>
    /// These act purely as control-flow signals and carry no data.
    /// </summary>
    internal sealed class StExitSignal : Exception { }
    internal sealed class StReturnSignal : Exception { }

    internal static class StLoopGuard
    {
        public static void Check(int iterations)
        {
            // The 100001st pass throws a plain Exception, which WhileStmt does not catch.
            if (iterations > 100000) throw new Exception("Loop exceeded " + 100000 + " iterations");
        }
    }

    internal sealed class ExitStmt : LogicStmt
    {
        public override void Exec(PlcRuntime rt) { throw new StExitSignal(); }
    }

    internal sealed class ReturnStmt : LogicStmt
    {
        public override void Exec(PlcRuntime rt) { throw new StReturnSignal(); }
    }

    internal sealed class WhileStmt : LogicStmt
    {
        public LogicExpr Condition;
        public List<LogicStmt> Body = new List<LogicStmt>();
        public override void Exec(PlcRuntime rt)
        {
            int guard = 0;
            try
            {
                // The condition is re-evaluated before every pass, and the guard count restarts
                // each time the statement runs. An EXIT anywhere in the body, including inside
                // nested IFs, ends only this loop, while RETURN and the guard's exception
                // propagate out.
                while (Condition.Eval(rt) != 0)
                {
                    StLoopGuard.Check(++guard);
                    foreach (var s in Body) s.Exec(rt);
                }
            }
            catch (StExitSignal) { }
        }
    }
}
