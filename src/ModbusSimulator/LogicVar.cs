/*
 * Holds one script variable: its name, parsed address, type and storage key, whether a VAR section
 * declared it, and an optional numeric initial value.
 */
using System;
using System.Collections.Concurrent;
using System.Windows.Forms;
using zenrelin.MbCore;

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

        public string AddressText
        {
            get { return Address.ToDisplay(); }
        }
    }
}
