/*
 * Defines the base expression node, which every script expression extends and evaluates to a
 * double against a PlcRuntime. A constant node returns its stored value, and a string node always
 * evaluates to zero.
 */
using System.Collections.Concurrent;
using System.Windows.Forms;
using zenrelin.MbCore;

namespace zenrelin.ModbusSimulator
{
    internal abstract class LogicExpr
    {
        public int Line;

        public abstract double Eval(PlcRuntime rt);
    }

    internal sealed class ConstExpr : LogicExpr
    {
        public double Value;

        public override double Eval(PlcRuntime rt)
        {
            return Value;
        }
    }

    internal sealed class StringExpr : LogicExpr
    {
        public string Text;

        public override double Eval(PlcRuntime rt)
        {
               return 0;
        }
    }
}
