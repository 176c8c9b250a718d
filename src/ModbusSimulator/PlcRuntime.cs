/*
 * Runs the scans of the simulator's control logic: an ST program and an optional generated ladder
 * program are run against PlcMemory and a local variable table, and built-in timer, counter, edge
 * and math functions are served through CallFunc. State shared by the programs lives in
 * dictionaries keyed case-insensitively and is guarded by one lock, which ScanOnce only try-enters
 * so that overlapping scans are skipped. SetProgram and SetLadderProgram reset different parts of
 * that state, GetVariables and GetStatus give snapshots for display, and ReadVar and WriteVar send
 * address-bound variables to memory and all others to the local table.
 */
using System;
using System.Collections.Generic;

namespace zenrelin.ModbusSimulator
{
    /// <summary>
    /// Display row for one variable; all fields are already formatted text.
    /// </summary>
    internal sealed class LogicVarSnapshot
    {
        public string Name;
        public string Address;
        public string Type;
        public string Value;
        /// <summary>
        /// The variable's Key, used to drop duplicates when ST and ladder declare the same
        /// variable.
        /// </summary>
        public string Key;
    }

    /// <summary>
    /// Holds runtime state between scans; every public reader takes _sync, so a caller blocks while
    /// a scan is running.
    /// </summary>
    internal sealed class PlcRuntime : IDisposable
    {
        private readonly object _sync = new object();
        /// <summary>
        /// Values of variables without an address; a missing entry reads as 0.
        /// </summary>
        private readonly Dictionary<string, double> _locals =
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed "TON#name" or "TOF#name", so TON('T1') and TOF('T1') keep separate state.
        /// </summary>
        private readonly Dictionary<string, TimerState> _timers =
            new Dictionary<string, TimerState>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, CounterState> _counters =
            new Dictionary<string, CounterState>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, bool> _edges =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Values set through SetProbe; SetLadderProgram clears them and SetProgram does not.
        /// </summary>
        private readonly Dictionary<string, double> _probes =
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        private sealed class TimerState
        {
            public int ElapsedMs;
            public bool LastInput;
        }
        private sealed class CounterState
        {
            public int Count;
            public bool LastCu;
        }

        private readonly MbCore.PlcMemory _memory;
        private LogicProgram _program; // ST 源码程序
        private LogicProgram _ladder;  // 梯形图程序
        /// <summary>
        /// Start and Stop only set this flag, which IsRunning and GetStatus report; ScanOnce does
        /// not check it.
        /// </summary>
        private volatile bool _running;
        /// <summary>
        /// Also the number of milliseconds each TON/TOF call adds, so timer time follows scan
        /// count, not wall-clock time.
        /// </summary>
        private int _scanMs = 10;

        private long _scanCount;
        private double _lastScanMs;
        private string _lastError = "";
        private bool _disposed;

        public PlcRuntime(MbCore.PlcMemory memory)
        {
            if (memory == null) throw new ArgumentNullException("memory");
            _memory = memory;
        }

        public bool IsRunning { get { return _running; } }
        public int ScanIntervalMs
        {
            get { return _scanMs; }
            // Clamped to 1..10000, e.g. 0 becomes 1 and 20000 becomes 10000.
            set { _scanMs = value < 1 ? 1 : (value > 10000 ? 10000 : value); }
        }

        public void SetProgram(LogicProgram program)
        {
            lock (_sync)
            {
                _program = program;
                // Replacing the ST program discards every local, timer, counter and edge state, so
                // a reload starts from a cold state.
                _locals.Clear();
                // 局部变量：按声明顺序求初始值（地址变量不存局部）
                if (program != null)
                {
                    // Only address-less variables with an initial value are seeded; the rest read
                    // as 0 until written.
                    foreach (LogicVar v in program.Vars)
                        if (v.Address == null && v.HasInitValue)
                            _locals[v.Key] = v.InitValue;
                }
                _timers.Clear();
                _counters.Clear();
                _edges.Clear();
                _lastError = "";
            }
        }

        /// <summary>替换生成的梯形图程序（独立于 ST），不清计时/计数状态。</summary>
        public void SetLadderProgram(LogicProgram program)
        {
            lock (_sync)
            {
                _ladder = program;
                // Timer and counter state is kept here, so a recompiled ladder keeps running
                // timers with the same names.
                _probes.Clear();
                _edges.Clear(); // 上升/下降沿不跨编译保持
            }
        }

        public LogicProgram GetProgram() { lock (_sync) return _program; }
        public LogicProgram GetLadderProgram() { lock (_sync) return _ladder; }

        /// <summary>程序内所有出现过的寄存器键集合（用于刷新变量值）。</summary>
        public List<string> GetAddressKeys()
        {
            List<string> r = new List<string>();
            lock (_sync)
            {
                // ST keys come first, then ladder keys not yet present; duplicates are found with
                // List.Contains, which compares case-sensitively.
                AddKeys(r, _program);
                AddKeys(r, _ladder);
            }
            return r;
        }

        private static void AddKeys(List<string> keys, LogicProgram p)
        {
            if (p == null) return;
            foreach (string k in p.GetAddressKeys())
                if (!keys.Contains(k)) keys.Add(k);
        }

        public void SetInterval(int ms) { ScanIntervalMs = ms; }
        public void Start() { _running = true; }
        public void Stop() { _running = false; }
        public void Step() { ScanOnce(); }

        /// <summary>执行一次扫描；正在执行时直接跳过本次。</summary>
        public void ScanOnce()
        {
            // Non-blocking, so a Step from the UI that arrives during a timed scan is dropped
            // rather than queued.
            if (!System.Threading.Monitor.TryEnter(_sync)) return; // 上一次仍在执行，跳过
            try
            {
                if (_program == null && _ladder == null) return;
                System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    // ST runs before the ladder, so the ladder sees ST writes made in the same
                    // scan.
                    if (_program != null) _program.Body.Exec(this);   // ST 源码
                    if (_ladder != null) _ladder.Body.Exec(this);     // 梯形图
                    _lastError = "";
                }
                catch (StReturnSignal)
                {
                    // A StReturnSignal ends the scan without an error, and the ladder body is not
                    // run for that scan.
                    _lastError = ""; // 正常
                }
                catch (Exception ex)
                {
                    // Only the message of the first failure is kept; later statements in that scan
                    // do not run.
                    _lastError = ex.Message;
                }
                sw.Stop();
                // The scan time and count are updated even when the scan failed.
                _lastScanMs = sw.Elapsed.TotalMilliseconds;
                _scanCount++;
            }
            finally
            {
                System.Threading.Monitor.Exit(_sync);
            }
        }

        public void GetStatus(out bool running, out long scans, out double lastMs, out string error)
        {
            lock (_sync)
            {
                running = _running;
                scans = _scanCount;
                lastMs = _lastScanMs;
                error = _lastError;
            }
        }

        /// <summary>快照当前所有变量（名称/类型/最新值）。</summary>
        public List<LogicVarSnapshot> GetVariables()
        {
            List<LogicVarSnapshot> list = new List<LogicVarSnapshot>();
            lock (_sync)
            {
                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // ST variables are collected first, so a ladder variable with the same Key is left
                // out.
                CollectVars(list, seen, _program);
                CollectVars(list, seen, _ladder);
            }
            return list;
        }

        private void CollectVars(List<LogicVarSnapshot> list, HashSet<string> seen, LogicProgram p)
        {
            if (p == null) return;
            foreach (LogicVar v in p.Vars)
            {
                if (!seen.Add(v.Key)) continue;
                double val;
                try { val = ReadVar(v); }
                catch { val = 0; }
                list.Add(new LogicVarSnapshot
                {
                    Name = v.Name,
                    Address = v.AddressText,
                    Type = LogicTypes.Name(v.Type),
                    Value = LogicTypes.Display(v.Type, val),
                    Key = v.Key
                });
            }
        }

        // ====== 探针 ======

        /// <summary>设置探针值；null/空 key 忽略。</summary>
        public void SetProbe(string key, double value)
        {
            if (string.IsNullOrEmpty(key)) return;
            _probes[key] = value;
        }

        /// <summary>读取探针值，未设置则 0。</summary>
        public double GetProbe(string key)
        {
            if (string.IsNullOrEmpty(key)) return 0;
            double v;
            return _probes.TryGetValue(key, out v) ? v : 0;
        }

        /// <summary>返回探针集合的快照（只读副本）。</summary>
        public Dictionary<string, double> GetProbes()
        {
            lock (_sync) return new Dictionary<string, double>(_probes);
        }

        // ====== 变量访问 ======

        public double ReadVar(LogicVar v)
        {
            if (v.Address == null)
            {
                double d;
                return _locals.TryGetValue(v.Key, out d) ? d : 0;
            }
            string s = MbValueCodec.Read(_memory, v.Address, LogicTypes.ToDataType(v.Type),
                16, false, null, null); // 以 16 进制文本读出，再解析为数值
            // "ERR" is the codec's failure text; it becomes an exception that ScanOnce turns into
            // _lastError.
            if (s == "ERR")
                throw new Exception("变量 " + v.Name + " 读取失败");
            return LogicTypes.Parse(s);
        }

        public void WriteVar(LogicVar v, double value)
        {
            if (v.Address == null)
            {
                _locals[v.Key] = value;
                return;
            }
            // The value is formatted for the variable's type and written through the same 16-based
            // codec path that ReadVar uses.
            MbValueCodec.Write(_memory, v.Address, LogicTypes.ToDataType(v.Type), 16, false,
                LogicTypes.Format(v.Type, value), null, null);
        }

        // ====== 内置函数 ======

        public double CallFunc(string name, List<LogicExpr> args, int line)
        {
            // Names match case-sensitively, and extra arguments beyond the required count are
            // ignored.
            switch (name)
            {
                case "TON": return EvalTon(args, line, false);
                case "TOF": return EvalTon(args, line, true);
                case "CTU": return EvalCtu(args, line);
                case "R_TRIG": return EvalEdge(args, line, true);
                case "F_TRIG": return EvalEdge(args, line, false);
                case "ABS":
                    RequireArgs(name, args, 1, line);
                    return Math.Abs(args[0].Eval(this));
                case "SQRT":
                    RequireArgs(name, args, 1, line);
                    // A negative argument is clamped to 0, so SQRT(-4) gives 0 instead of NaN.
                    return Math.Sqrt(Math.Max(0, args[0].Eval(this)));
                case "MIN":
                    RequireArgs(name, args, 2, line);
                    return Math.Min(args[0].Eval(this), args[1].Eval(this));
                case "MAX":
                    RequireArgs(name, args, 2, line);
                    return Math.Max(args[0].Eval(this), args[1].Eval(this));
                case "LIMIT":
                    RequireArgs(name, args, 3, line);
                    {
                        // The argument order is low, value, high: LIMIT(0, 15, 10) gives 10 and
                        // LIMIT(0, -3, 10) gives 0.
                        double lo = args[0].Eval(this), x = args[1].Eval(this), hi = args[2].Eval(this);
                        return x < lo ? lo : (x > hi ? hi : x);
                    }
                case "REAL_TO_INT":
                    RequireArgs(name, args, 1, line);
                    return Math.Round(args[0].Eval(this));
                case "SHL":
                    RequireArgs(name, args, 2, line);
                    return (long)args[0].Eval(this) << (int)args[1].Eval(this);
                case "SEL":
                    // SEL(G, IN0, IN1) gives IN1 when G is TRUE, else IN0.
                    RequireArgs(name, args, 3, line);
                    return args[0].Eval(this) != 0 ? args[2].Eval(this) : args[1].Eval(this);
                case "BCD_TO_INT":
                    RequireArgs(name, args, 1, line);
                    {
                        long bcd = (long)args[0].Eval(this), v = 0, scale = 1;
                        for (; bcd > 0; bcd >>= 4, scale *= 10) v += (bcd & 0xF) * scale;
                        return v;
                    }
            }
            throw new Exception("第 " + line + " 行：函数 " + name + " 不存在");
        }

        private static void RequireArgs(string name, List<LogicExpr> args, int count, int line)
        {
            if (args == null || args.Count < count)
                throw new Exception("第 " + line + " 行：" + name + " 需要至少 " + count + " 个参数");
        }

        /// <summary>
        /// Requires at least three arguments, with a non-empty string literal first; a computed
        /// name is rejected.
        /// </summary>
        private static string TimerName(List<LogicExpr> args, string func, int line)
        {
            RequireArgs(func, args, 3, line);
            StringExpr n = args[0] as StringExpr;
            if (n == null || string.IsNullOrEmpty(n.Text))
                throw new Exception("第 " + line + " 行：" + func + " 的第一个参数必须是名称字符串，如 " + func + "('T1')");
            return func + "#" + n.Text;
        }

        private double EvalTon(List<LogicExpr> args, int line, bool isTof)
        {
            string func = isTof ? "TOF" : "TON";
            string key = TimerName(args, func, line);
            bool input = args[1].Eval(this) != 0;
            // The preset is cast to int, so 99.9 becomes 99; a negative preset counts as 0.
            int pt = (int)args[2].Eval(this);
            if (pt < 0) pt = 0;
            TimerState st;
            if (!_timers.TryGetValue(key, out st))
            {
                st = new TimerState();
                if (isTof) st.ElapsedMs = pt; // 首次：TOF 从已断开状态开始
                _timers[key] = st;
            }
            st.LastInput = input;
            if (!isTof) // ---- TON：输入保持为真累计计时
            {
                if (!input) { st.ElapsedMs = 0; return 0; }
                // With pt=100 and a 10 ms scan interval, ten true scans reach 100 and the output
                // turns on at the tenth scan.
                if (st.ElapsedMs < pt) st.ElapsedMs += _scanMs;
                return st.ElapsedMs >= pt ? 1 : 0;
            }
            else // ---- TOF：输入为真即输出真，输入为假后延时断开
            {
                // A true input restarts the off-delay, so the output stays on until pt elapses
                // after the last true scan.
                if (input) { st.ElapsedMs = 0; return 1; }
                if (st.ElapsedMs < pt) st.ElapsedMs += _scanMs;
                // With pt=0 the output drops in the first false scan.
                return st.ElapsedMs < pt ? 1 : 0;
            }
        }

        private double EvalCtu(List<LogicExpr> args, int line)
        {
            string key = TimerName(args, "CTU", line);
            bool cu = args[1].Eval(this) != 0;
            int pv = (int)args[2].Eval(this);
            CounterState st;
            if (!_counters.TryGetValue(key, out st)) { st = new CounterState(); _counters[key] = st; }
            // The optional fourth argument is a reset that takes priority over counting and also
            // clears the edge memory.
            if (args.Count >= 4 && args[3].Eval(this) != 0)
            {
                st.Count = 0; st.LastCu = false;
                return 0;
            }
            if (cu && !st.LastCu) st.Count++; // 上升沿计一次
            st.LastCu = cu;
            // The output is a threshold, not a pulse; with pv<=0 it is 1 from the first call.
            return st.Count >= pv ? 1 : 0;
        }

        private double EvalEdge(List<LogicExpr> args, int line, bool rising)
        {
            string func = rising ? "R_TRIG" : "F_TRIG";
            RequireArgs(func, args, 2, line);
            StringExpr n = args[0] as StringExpr;
            if (n == null || string.IsNullOrEmpty(n.Text))
                throw new Exception("第 " + line + " 行：" + func + " 的第一个参数必须是名称字符串，如 " + func + "('E1')");
            string key = func + "#" + n.Text;
            bool cur = args[1].Eval(this) != 0;
            bool last;
            if (!_edges.TryGetValue(key, out last)) last = cur; // 首次：不触发
            // The current value becomes the previous value for the next scan; SetProgram and
            // SetLadderProgram clear this history.
            _edges[key] = cur;
            if (rising) return (cur && !last) ? 1 : 0;
            return (!cur && last) ? 1 : 0;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Dispose only clears the running flag; the memory and programs are left as they are.
            Stop();
        }
    }
}
