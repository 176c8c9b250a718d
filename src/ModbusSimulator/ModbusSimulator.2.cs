/*
 * Keeps a simulated controller memory moving and visible: WatchItem reads one watched address from
 * PlcMemory and reports when its displayed text changes, while SimEngine computes a value for each
 * SimRule and writes it into the same memory. The UI timer calls Tick to drive SimEngine.
 * MbAddress.Parse turns an address string into an area and an offset, and DataCodec converts typed
 * values to register bytes and back in both directions. The engine keeps its rule list under a
 * lock and works on a copy each tick, but per-rule state such as Current, LastValue and WriteCount
 * lives on the shared SimRule objects. Tick does nothing until Start is called, and Start also
 * resets the time base of the wave shapes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json.Serialization;
using zenrelin.MbCore;
using zenrelin.MbClient;

namespace zenrelin.ModbusSimulator
{
    // 监控项（UI 模型，仅增加 Name）
    public sealed class WatchItem
    {
        public string Name { get; set; }      // 对外变量名
        public string Address { get; set; }   // 地址表达式
        public MbDataType DataType { get; set; }
        /// <summary>
        /// For a string in byte mode this is the number of bytes decoded; values below 1 are
        /// treated as 1.
        /// </summary>
        public int StringLength { get; set; } = 32;
        /// <summary>
        /// Selects the encoding used by GetEncoding; "Default" and "UnicodeBE" are recognised and
        /// any other text falls back to UTF-8.
        /// </summary>
        public string StringEncodingName { get; set; } = "UTF8";
        public string Remark { get; set; }    // 备注

        /// <summary>
        /// The properties from here on carry JsonIgnore, so System.Text.Json neither saves nor
        /// loads them; they hold runtime state only.
        /// </summary>
        [JsonIgnore]
        public string Value { get; set; }     // 当前值
        [JsonIgnore]
        public string PreviousValue { get; set; }
        [JsonIgnore]
        public DateTime ChangedAt { get; set; }
        [JsonIgnore]
        public MbAddress Parsed { get; set; }
        [JsonIgnore]
        public string Error { get; set; }

        public WatchItem() { }

        public void Reparse()
        {
            // A bad address does not throw out of here: Parsed becomes null and the parser message
            // is kept in Error for display.
            try { Parsed = MbAddress.Parse(Address); Error = null; }
            catch (Exception ex) { Parsed = null; Error = ex.Message; }
        }

        /// <summary>
        /// Returns true when the displayed text should be repainted: on a real value change, on an
        /// invalid address and on any read failure.
        /// </summary>
        public bool Refresh(PlcMemory memory, bool stringPerRegister)
        {
            try
            {
                // Parsed.Raw is compared with the current Address text, so editing Address causes
                // a reparse on the next refresh; a null Address compares as "".
                if (Parsed == null || Parsed.Raw != (Address ?? ""))
                    Reparse();
                if (Parsed == null)
                { Value = "(地址无效)"; return true; }

                string v;
                switch (Parsed.Area)
                {
                    case MbArea.Coil:
                        v = memory.ReadCoilString(Parsed.Address);
                        break;
                    case MbArea.Discrete:
                        v = memory.ReadDiscreteString(Parsed.Address);
                        break;
                    case MbArea.Holding:
                        // A string at a holding address can be read in two ways: stringPerRegister
                        // uses the memory's own per-register string reader, and the other path
                        // decodes StringLength bytes with the chosen encoding.
                        if (DataType == MbDataType.String)
                        {
                            if (stringPerRegister)
                                v = memory.ReadHoldingString(Parsed.Address);
                            else
                            {
                                int len = Math.Max(1, StringLength);
                                int count = (len + 1) / 2;
                                byte[] rb = memory.ReadHolding(Parsed.Address, count);
                                v = DataCodec.BytesToString(rb, 0, len, GetEncoding());
                            }
                        }
                        else
                        {
                            // The register count comes from the data type, for example 2 for a
                            // 32-bit type, and is never less than 1; a null decode shows as an
                            // empty string.
                            int count = Math.Max(1, MbAddress.GetRegisterCount(DataType));
                            byte[] rb = memory.ReadHolding(Parsed.Address, count);
                            v = DataCodec.Decode(DataType, rb, 0) ?? "";
                        }
                        break;
                    case MbArea.Input:
                        // Mirrors the holding branch, reading from the input register area
                        // instead.
                        if (DataType == MbDataType.String)
                        {
                            if (stringPerRegister)
                                v = memory.ReadInputString(Parsed.Address);
                            else
                            {
                                int len = Math.Max(1, StringLength);
                                int count = (len + 1) / 2;
                                byte[] rb = memory.ReadInput(Parsed.Address, count);
                                v = DataCodec.BytesToString(rb, 0, len, GetEncoding());
                            }
                        }
                        else
                        {
                            int count = Math.Max(1, MbAddress.GetRegisterCount(DataType));
                            byte[] rb = memory.ReadInput(Parsed.Address, count);
                            v = DataCodec.Decode(DataType, rb, 0) ?? "";
                        }
                        break;
                    default:
                        v = "(未知区域)";
                        break;
                }

                // Ordinal comparison, so any character difference counts. On the first refresh
                // Value is still null, and the first read therefore always reports a change.
                bool changed = !string.Equals(Value, v, StringComparison.Ordinal);
                if (changed)
                {
                    // PreviousValue and ChangedAt are set only on a real change; the error paths
                    // above do not touch them.
                    PreviousValue = Value;
                    Value = v;
                    ChangedAt = DateTime.Now;
                }
                return changed;
            }
            catch (Exception ex)
            {
                // Error keeps the message while Value shows a fixed marker; Error is cleared again
                // only by the next successful Reparse.
                Value = "(读取失败)";
                Error = ex.Message;
                return true;
            }
        }

        /// <summary>
        /// "UnicodeBE" gives UTF-16 big-endian without a byte order mark, and "Default" gives the
        /// system default code page of .NET Framework.
        /// </summary>
        public Encoding GetEncoding()
        {
            switch (StringEncodingName)
            {
                case "Default": return Encoding.Default;
                case "UnicodeBE": return new UnicodeEncoding(true, false);
                default: return Encoding.UTF8;
            }
        }

        /// <summary>
        /// Display text only. "UTF8" and "UnicodeBE" get their own labels and any other name shows
        /// as "Default".
        /// </summary>
        public string GetEncodingLabel()
        {
            switch (StringEncodingName)
            {
                case "UTF8": return "UTF-8";
                case "UnicodeBE": return "Unicode Big-Endian";
                default: return "Default";
            }
        }
    }

    /// <summary>
    /// 数据模拟规则（“让某个变量得到数据值”）。
    /// Fixed：固定值；Random：对 [Min,Max] 随机；Sine：正弦；Sawtooth：锯齿；
    /// Triangle：三角波；Step：步进累加；Toggle：方波。
    /// 数值用 double 计算；Coil/Discrete 最终写出 0/1。
    /// </summary>
    public sealed class SimRule
    {
        public string Address { get; set; }      // 变量地址，如 40001、30010、40101#0
        public string VariableName { get; set; } // 可选：变量名（仅备注）
        public MbDataType DataType { get; set; } = MbDataType.UInt16;
        public SimRuleKind Kind { get; set; } = SimRuleKind.Random;

        /// <summary>
        /// Min and Max bound every kind except Fixed: they are the range of Random, the low and
        /// high of Sine, Sawtooth and Triangle, the wrap bounds of Step and the two levels of
        /// Toggle.
        /// </summary>
        public double Min { get; set; }          // Random 的下限 / Triangle 用
        public double Max { get; set; } = 100;   // Random 的上限
        public double FixedValue { get; set; }   // Fixed 值
        public double Step { get; set; } = 1;    // Step 步长

        public double PeriodSeconds { get; set; } = 10; // Sine / Sawtooth / Triangle 周期（秒）
        public int IntervalMs { get; set; } = 1000;     // Toggle 切换间隔（毫秒）

        public int StringLength { get; set; } = 32;
        public string StringEncodingName { get; set; } = "UTF8";
        public string Remark { get; set; }

        [JsonIgnore]
        public MbAddress Parsed { get; set; }
        /// <summary>
        /// NaN means "not yet started"; Compute then seeds it from FixedValue, so FixedValue is
        /// where a Step sequence starts.
        /// </summary>
        [JsonIgnore]
        public double Current { get; set; } = double.NaN; // 当前值（Fixed/Step 的状态）
        [JsonIgnore]
        public DateTime LastRun { get; set; } = DateTime.MinValue;
        [JsonIgnore]
        public string LastValue { get; set; }
        [JsonIgnore]
        public string Error { get; set; }
        /// <summary>
        /// Counts ticks that reached the end of the write step. Address failures and exceptions
        /// leave it unchanged.
        /// </summary>
        [JsonIgnore]
        public long WriteCount { get; set; }

        public SimRule() { }

        public string KindName
        {
            get
            {
                switch (Kind)
                {
                    case SimRuleKind.Fixed: return "固定值(Fixed)";
                    case SimRuleKind.Random: return "随机(Random)";
                    case SimRuleKind.Sine: return "正弦(Sine)";
                    case SimRuleKind.Sawtooth: return "锯齿(Sawtooth)";
                    case SimRuleKind.Triangle: return "三角波(Triangle)";
                    case SimRuleKind.Step: return "步进(Step)";
                    case SimRuleKind.Toggle: return "方波开关(Toggle)";
                    default: return Kind.ToString();
                }
            }
        }

        public Encoding GetEncoding()
        {
            switch (StringEncodingName)
            {
                case "Default": return Encoding.Default;
                case "UnicodeBE": return new UnicodeEncoding(true, false);
                default: return Encoding.UTF8;
            }
        }

        public string GetEncodingLabel()
        {
            switch (StringEncodingName)
            {
                case "UTF8": return "UTF-8";
                case "UnicodeBE": return "Unicode Big-Endian";
                default: return "Default";
            }
        }
    }

    /// <summary>
    /// 模拟引擎：定时器驱动，按规则公式计算值并写入 PLC 内存。
    /// </summary>
    public sealed class SimEngine : IDisposable
    {
        private readonly PlcMemory _memory;
        /// <summary>
        /// Read on every tick instead of once, so switching the string layout takes effect on the
        /// next tick; a null delegate means byte mode.
        /// </summary>
        private readonly Func<bool> _stringPerRegister;
        /// <summary>
        /// Guards only the list reference and its contents; the SimRule objects in it are changed
        /// outside the lock during Tick.
        /// </summary>
        private readonly object _sync = new object();
        private readonly Random _random = new Random();
        private volatile bool _running;
        private DateTime _startedAt;
        private List<SimRule> _rules = new List<SimRule>();

        public bool IsRunning { get { return _running; } }
        public DateTime StartedAt { get { return _startedAt; } }

        public SimEngine(PlcMemory memory, Func<bool> stringPerRegister)
        {
            _memory = memory;
            _stringPerRegister = stringPerRegister ?? (() => false);
        }

        /// <summary>
        /// Copies the list so later changes to the caller's list do not affect the engine, but the
        /// SimRule objects are shared with the caller.
        /// </summary>
        public void SetRules(List<SimRule> rules)
        {
            lock (_sync)
            {
                _rules = new List<SimRule>();
                if (rules != null)
                    _rules.AddRange(rules);
            }
        }

        public List<SimRule> GetRules()
        {
            lock (_sync) { return new List<SimRule>(_rules); }
        }

        public void Start()
        {
            // Sine, Sawtooth, Triangle and Toggle measure time from here, so every restart begins
            // them again at phase zero; Step keeps its Current across Stop and Start.
            _startedAt = DateTime.Now;
            _running = true;
        }

        public void Stop()
        {
            _running = false;
        }

        public void Dispose()
        {
            _running = false;
        }

        /// <summary>由 UI 定时驱动：推进一步模拟并写入 PLC 内存。</summary>
        public void Tick()
        {
            // _running is volatile, so a Stop from another thread is seen here without taking the
            // lock.
            if (!_running) return;

            List<SimRule> rules;
            lock (_sync)
            {
                // Works on a snapshot so SetRules can replace the list while this loop runs.
                rules = new List<SimRule>(_rules);
            }
            DateTime now = DateTime.Now;

            foreach (SimRule rule in rules)
            {
                try
                {
                    MbAddress addr;
                    // The address is parsed again on every tick so edits to rule.Address apply at
                    // once; on failure the rule is skipped and Parsed keeps its last good value.
                    try { addr = MbAddress.Parse(rule.Address); rule.Parsed = addr; rule.Error = null; }
                    catch (Exception ex)
                    {
                        rule.Error = "地址无效: " + ex.Message;
                        continue;
                    }

                    double v = Compute(rule, now);
                    // For non-Step kinds this stores the last output, so a rule later switched to
                    // Step continues counting from that value.
                    rule.Current = v;
                    MbDataType t = rule.DataType;

                    switch (addr.Area)
                    {
                        case MbArea.Coil:
                        case MbArea.Discrete:
                            {
                                // Any value above 0.5 sets the bit; for example a Sine rule with
                                // Min 0 and Max 1 keeps it on for half of each period.
                                bool bit = v > 0.5;
                                rule.LastValue = bit.ToString();
                                if (addr.Area == MbArea.Coil)
                                    _memory.WriteCoil(addr.Address, bit);
                                else
                                    _memory.WriteDiscreteInput(addr.Address, bit);
                                break;
                            }

                        case MbArea.Holding:
                        case MbArea.Input:
                            {
                                if (t == MbDataType.String)
                                {
                                    string gen = "";
                                    // Builds letters from the value: character i is 'A' plus
                                    // floor(v + i) modulo 26, wrapped to be non-negative. For v =
                                    // 2.7 and length 3 this gives "CDE"; for v = -1.2 the first
                                    // letter comes from floor -2, which wraps to 24 and gives 'Y'.
                                    for (int i = 0; i < Math.Max(1, rule.StringLength); i++)
                                        gen += (char)('A' + (int)(Math.Floor(v + i) % 26 + 26) % 26);
                                    rule.LastValue = gen;
                                    if (_stringPerRegister())
                                    {
                                        // Two bytes fit in each register, rounded up: a length of
                                        // 32 needs 16 registers and a length of 5 needs 3.
                                        int maxReg = Math.Max(1, (Math.Max(1, rule.StringLength) + 1) / 2);
                                        int has = addr.Area == MbArea.Holding ? _memory.HoldingCount : _memory.InputCount;
                                        // Clamps to the registers left between the address and the
                                        // end of the area, with at least one register written.
                                        int n = Math.Max(1, Math.Min(maxReg, has - addr.Address));
                                        byte[] bytes = DataCodec.StringToBytes(gen,
                                            Math.Max(1, rule.StringLength), rule.GetEncoding());
                                        for (int i = 0; i < n; i++)
                                        {
                                            // Packs each pair of bytes big-endian, high byte
                                            // first, and pads with zero when the bytes run out.
                                            int hi = i * 2 < bytes.Length ? bytes[i * 2] : 0;
                                            int lo = i * 2 + 1 < bytes.Length ? bytes[i * 2 + 1] : 0;
                                            ushort reg = (ushort)((hi << 8) + lo);
                                            if (addr.Area == MbArea.Holding)
                                                _memory.WriteHolding(addr.Address + i, new[] { reg });
                                            else
                                                _memory.WriteInput(addr.Address + i, new[] { reg });
                                        }
                                    }
                                    else
                                    {
                                        // In byte mode the length is cut to what fits before the
                                        // end of the area: a length of 32 at offset 90 of a
                                        // 100-register area gives 10.
                                        int content = Math.Max(1, rule.StringLength);
                                        int count = content;
                                        int has = addr.Area == MbArea.Holding ? _memory.HoldingCount : _memory.InputCount;
                                        count = Math.Min(count, has - addr.Address);
                                        byte[] bytes = DataCodec.StringToBytes(gen,
                                            Math.Max(1, count), rule.GetEncoding());
                                        if (addr.Area == MbArea.Holding)
                                            _memory.WriteHolding(addr.Address, bytes);
                                        else
                                            _memory.WriteInput(addr.Address, bytes);
                                    }
                                }
                                else
                                {
                                    // FloatLE goes through EncodeReverse; all other types use the
                                    // normal encoder.
                                    byte[] b = t == MbDataType.FloatLE
                                        ? DataCodec.EncodeReverse(t, v)
                                        : DataCodec.Encode(t, v);
                                    // LastValue is decoded back from the bytes that are written,
                                    // so it shows the typed result rather than the raw double.
                                    rule.LastValue = DataCodec.Decode(t, b, 0);
                                    if (addr.Area == MbArea.Holding)
                                        _memory.WriteHolding(addr.Address, b);
                                    else
                                        _memory.WriteInput(addr.Address, b);
                                }
                                break;
                            }

                        default:
                            rule.Error = "未知区域";
                            break;
                    }

                    // Reached after every branch of the switch, including the unknown-area case.
                    rule.LastRun = now;
                    rule.WriteCount = rule.WriteCount + 1;
                }
                catch (Exception ex)
                {
                    // A failure is recorded on this rule only, and the loop goes on with the next
                    // rule.
                    rule.Error = ex.Message;
                }
            }
        }

        // 按规则类型计算当前数值（double）
        private double Compute(SimRule rule, DateTime now)
        {
            // Seeds the state on first use; only Step reads Current after this point.
            if (double.IsNaN(rule.Current))
                rule.Current = rule.FixedValue;

            switch (rule.Kind)
            {
                case SimRuleKind.Fixed:
                    return rule.FixedValue;

                case SimRuleKind.Random:
                    {
                        double min = rule.Min, max = rule.Max;
                        // Swaps reversed bounds, so Min 10 and Max 0 behave like 0 to 10;
                        // NextDouble never returns 1, so the result is always below the upper
                        // bound.
                        if (max < min) { double t = min; min = max; max = t; }
                        return min + _random.NextDouble() * (max - min);
                    }

                case SimRuleKind.Sine:
                    {
                        // The midpoint is (Min + Max) / 2 and the amplitude is half the range.
                        // With 0 and 100 over 10 s the wave starts at 50, peaks at 100 at 2.5 s
                        // and falls to 0 at 7.5 s.
                        double offset = rule.Min, amp = (rule.Max - rule.Min) / 2.0;
                        // A period of zero or less falls back to 10 seconds here and in the next
                        // two shapes.
                        double period = rule.PeriodSeconds <= 0 ? 10 : rule.PeriodSeconds;
                        double x = (now - _startedAt).TotalSeconds;
                        return offset + amp + amp * Math.Sin(2 * Math.PI * x / period);
                    }

                case SimRuleKind.Sawtooth:
                    {
                        double offset = rule.Min, range = rule.Max - rule.Min;
                        double period = rule.PeriodSeconds <= 0 ? 10 : rule.PeriodSeconds;
                        double x = (now - _startedAt).TotalSeconds;
                        // Rises linearly and then drops back: with Min 0, Max 100 and a period of
                        // 10 s it gives 40 at 4 s and returns to 0 at 10 s.
                        return offset + range * (x % period) / period;
                    }

                case SimRuleKind.Triangle:
                    {
                        double offset = rule.Min, range = rule.Max - rule.Min;
                        double period = rule.PeriodSeconds <= 0 ? 10 : rule.PeriodSeconds;
                        double x = (now - _startedAt).TotalSeconds;
                        // pos runs from 0 to 2 over each period; the first half rises and the
                        // second half falls, so 7.5 s of a 10 s period gives pos 1.5 and 50 for
                        // the range 0 to 100.
                        double pos = (x % period) / (period / 2.0);
                        double tri = pos < 1 ? pos : 2 - pos;
                        return offset + range * tri;
                    }

                case SimRuleKind.Step:
                    {
                        // A step of zero becomes 1. Once the sum passes Max it restarts at Min
                        // itself, not at Min plus the step: with FixedValue 0, Min 0 and Max 3 the
                        // output is 1, 2, 3, 0, 1.
                        double step = rule.Step == 0 ? 1 : rule.Step;
                        double next = rule.Current + step;
                        if (next > rule.Max) next = rule.Min;
                        rule.Current = next;
                        return next;
                    }

                case SimRuleKind.Toggle:
                    {
                        int interval = rule.IntervalMs <= 0 ? 1000 : rule.IntervalMs;
                        // Even-numbered intervals since Start give Max and odd ones give Min; with
                        // 1000 ms the first second is Max and the next second is Min.
                        bool on = ((int)((now - _startedAt).TotalMilliseconds / interval) % 2) == 0;
                        return on ? rule.Max : rule.Min;
                    }

                default:
                    return rule.FixedValue;
            }
        }
    }
}
