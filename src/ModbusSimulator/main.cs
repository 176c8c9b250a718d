/*
 * Declares the pieces of a soft PLC built around a shared PlcMemory. PlcRuntime keeps a text
 * program and a ladder program in separate slots, alongside string-keyed dictionaries of local
 * values, timer, counter and edge state, and probe values. Variables cross the runtime's public
 * surface as doubles, through ReadVar and WriteVar. ExternalVars builds LogicVar lists from watch
 * items and resolves tokens against them, while MbSelfTest exposes self-test runs that yield
 * SelfTestItem arrays.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using zenrelin.MbCore;

namespace zenrelin.ModbusSimulator
{
    /// <summary>
    /// The three RunAll overloads widen step by step: host plus one port, then separate TCP and
    /// RTU-over-TCP ports, then both ports plus a PlcMemory. Each returns an array of SelfTestItem.
    /// </summary>
    public static class MbSelfTest
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static SelfTestItem[] RunAll(string host, int port)
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static SelfTestItem[] RunAll(string host, int tcpPort, int rtuTcpPort)
        {
            return null;
        }


        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static SelfTestItem[] RunAll(string host, int tcpPort, int rtuTcpPort, PlcMemory memory)
        {
            return null;
        }


        /// <summary>
        /// Takes the shared result list, a test name and a body delegate returning a string, so
        /// each check is written as a lambda passed to this one method.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Check(List<SelfTestItem> list, string name, Func<string> body)
        {
        }

    }

    /// <summary>
    /// Every field is a string, so a snapshot is a display-ready copy that holds no reference to
    /// live runtime values. Key is kept apart from Name and Address.
    /// </summary>
    internal sealed class LogicVarSnapshot
    {
        public string Name;
        public string Address;
        public string Type;
        public string Value;
        public string Key;
    }

    internal sealed class PlcRuntime : IDisposable
    {
        /// <summary>
        /// Readonly, so the runtime stays bound to the one PlcMemory it was constructed with.
        /// </summary>
        private readonly PlcMemory _memory;
        private readonly object _sync;
        /// <summary>
        /// Values are doubles, matching ReadVar and WriteVar, which also exchange every variable as
        /// a double.
        /// </summary>
        private readonly Dictionary<string, double> _locals;
        /// <summary>
        /// Keyed by string, with one TimerState per key, so each keyed timer keeps its own elapsed
        /// time and previous input between calls.
        /// </summary>
        private readonly Dictionary<string, TimerState> _timers;
        private readonly Dictionary<string, CounterState> _counters;
        /// <summary>
        /// Holds one previous boolean level per key, for the edge evaluation that EvalEdge serves.
        /// </summary>
        private readonly Dictionary<string, bool> _edges;
        private readonly Dictionary<string, double> _probes;
        /// <summary>
        /// The text program and the ladder program occupy separate slots, each with its own setter
        /// and getter.
        /// </summary>
        private LogicProgram _program;
        private LogicProgram _ladder;
        /// <summary>
        /// Marked volatile, so a write on one thread is seen by reads on other threads without
        /// taking a lock.
        /// </summary>
        private volatile bool _running;
        private int _scanMs;
        /// <summary>
        /// A long counter, so it does not wrap even at one scan per millisecond for many years.
        /// </summary>
        private long _scanCount;
        private double _lastScanMs;
        private string _lastError;
        private bool _disposed;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public PlcRuntime(PlcMemory memory)
        {
        }

        public bool IsRunning
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return true; }
        }

        public int ScanIntervalMs
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return 0; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set { }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SetProgram(LogicProgram program)
        {
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SetLadderProgram(LogicProgram program)
        {
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public LogicProgram GetProgram()
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public LogicProgram GetLadderProgram()
        {
            return null;
        }

        /// <summary>
        /// Keys are collected through AddKeys, which takes one LogicProgram at a time and appends
        /// to the list the caller passes in.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public List<string> GetAddressKeys()
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void AddKeys(List<string> keys, LogicProgram p)
        {
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SetInterval(int ms)
        {
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Start()
        {
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Stop()
        {
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Step()
        {
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void ScanOnce()
        {
        }

        /// <summary>
        /// Returns the running flag, scan count, last scan duration and last error together through
        /// out parameters, so a caller gets all four from a single call.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void GetStatus(out bool running, out long scans, out double lastMs, out string error)
        {
            running = default(bool);
            scans = default(long);
            lastMs = default(double);
            error = default(string);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public List<LogicVarSnapshot> GetVariables()
        {
            return null;
        }

        /// <summary>
        /// Takes the caller's list and seen set, so one seen set can be shared across every program
        /// this is called for.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void CollectVars(List<LogicVarSnapshot> list, HashSet<string> seen, LogicProgram p)
        {
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SetProbe(string key, double value)
        {
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Dictionary<string, double> GetProbes()
        {
            return null;
        }

        /// <summary>
        /// ReadVar and WriteVar share a LogicVar argument and a double value, so boolean and
        /// numeric variables pass through the same path.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public double ReadVar(LogicVar v)
        {
            return 0;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void WriteVar(LogicVar v, double value)
        {
        }

        /// <summary>
        /// The source line number travels with the name and argument expressions, and it is passed
        /// on in the same way to RequireArgs, TimerName and the Eval helpers.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public double CallFunc(string name, List<LogicExpr> args, int line)
        {
            return 0;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void RequireArgs(string name, List<LogicExpr> args, int count, int line)
        {
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string TimerName(List<LogicExpr> args, string func, int line)
        {
            return null;
        }

        /// <summary>
        /// One method serves both timer variants, with isTof choosing between them. State is kept
        /// in _timers under a name produced by TimerName.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private double EvalTon(List<LogicExpr> args, int line, bool isTof)
        {
            return 0;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private double EvalCtu(List<LogicExpr> args, int line)
        {
            return 0;
        }

        /// <summary>
        /// One method serves both edge directions, with the rising flag choosing between them.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private double EvalEdge(List<LogicExpr> args, int line, bool rising)
        {
            return 0;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Dispose()
        {
        }

        /// <summary>
        /// ElapsedMs is an int, so it can hold up to 2,147,483,647 ms, about 24.8 days. LastInput
        /// keeps the previous input level.
        /// </summary>
        private sealed class TimerState
        {
            public int ElapsedMs;
            public bool LastInput;
        }

        /// <summary>
        /// Count is paired with LastCu, the previous level of the count input.
        /// </summary>
        private sealed class CounterState
        {
            public int Count;
            public bool LastCu;
        }
    }

    /// <summary>
    /// Static helpers that turn watch items into LogicVar lists and map text tokens to those
    /// variables or to absolute addresses.
    /// </summary>
    internal static class ExternalVars
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static List<LogicVar> FromWatchItems(List<WatchItem> items)
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool IsValidIdent(string name)
        {
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool IsPlainNumber(string s)
        {
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static LogicVar Find(List<LogicVar> vars, string token)
        {
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool IsAbsoluteAddress(string token)
        {
            return true;
        }

        /// <summary>
        /// Follows the Try pattern: the bool result reports success, and on that path the address
        /// is returned through addr, with error carrying the message otherwise.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool TryParseAbsolute(string token, out MbAddress addr, out string error)
        {
            addr = default(MbAddress);
            error = null;
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static LogicVar ResolveStrict(List<LogicVar> vars, string token)
        {
            return null;
        }

        /// <summary>
        /// Besides the external list, this takes a key-indexed dictionary and a program, so a token
        /// can be looked up in more places than ResolveStrict, which takes only the list and the
        /// token.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static LogicVar Resolve(string token, List<LogicVar> external, Dictionary<string, LogicVar> byKey, LogicProgram program)
        {
            return null;
        }

    }

    internal sealed class LadderCell
    {
        /// <summary>
        /// Starts at None, so a newly created cell holds no contact until Kind is set, and Ref
        /// stays null until assigned.
        /// </summary>
        public LadderContactKind Kind = LadderContactKind.None;
        public string Ref;
    }

}
