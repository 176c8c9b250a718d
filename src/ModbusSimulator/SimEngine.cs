/*
 * Writes simulated values into a shared PlcMemory on a schedule, one SimRule per target address.
 * SetRules hands the engine its rule list, and Start arms every rule. Each Tick call then picks
 * the rules whose interval has elapsed and parses each rule's address once. It computes the next
 * value from the rule's kind and stored Current, formats it as text, and writes it through
 * MbValueCodec. Every rule keeps its own runtime state: last run time, current value, last text,
 * error and write count.
 */
using System;
using System.Collections.Generic;
using System.Text;
using zenrelin.MbCore;

namespace zenrelin.ModbusSimulator
{
    /// <summary>
    /// Holds one rule's settings plus runtime fields; the JsonIgnore fields are left out of JSON
    /// serialization, so only the settings persist.
    /// </summary>
    public sealed class SimRule
    {
        /// <summary>
        /// Defaults give a Real random value in 0..100, refreshed every 500 ms.
        /// </summary>
        public SimRule()
        {
            Address = "";
            VariableName = "";
            DataType = MbDataType.Real;
            Kind = SimRuleKind.Random;
            Min = 0;
            Max = 100;
            FixedValue = 0;
            Step = 1;
            PeriodSeconds = 10;
            IntervalMs = 500;
            StringLength = 16;
            StringEncodingName = "";
            Remark = "";
            LastValue = "";
        }
        public string Address { get; set; }
        public string VariableName { get; set; }
        public MbDataType DataType { get; set; }
        public SimRuleKind Kind { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }
        public double FixedValue { get; set; }
        public double Step { get; set; }
        public double PeriodSeconds { get; set; }
        public int IntervalMs { get; set; }
        public int StringLength { get; set; }
        public string StringEncodingName { get; set; }
        public string Remark { get; set; }

        // 运行期状态（不参与持久化）
        [Newtonsoft.Json.JsonIgnore]
        public MbAddress Parsed { get; set; }
        /// <summary>
        /// Carries state between ticks for Ramp, Toggle and Noise, and is kept when Kind changes,
        /// so a new kind starts from the old value.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public double Current { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public DateTime LastRun { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public string LastValue { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public string Error { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public long WriteCount { get; set; }

        /// <summary>
        /// Maps each kind to a display label; any value not listed falls back to the Fixed label.
        /// </summary>
        public string KindName
        {
            get
            {
                switch (Kind)
                {
                    case SimRuleKind.Fixed: return "固定值";
                    case SimRuleKind.Random: return "随机";
                    case SimRuleKind.Sine: return "正弦";
                    case SimRuleKind.Ramp: return "递增";
                    case SimRuleKind.Toggle: return "开关翻转";
                    case SimRuleKind.Noise: return "噪声";
                    case SimRuleKind.None: return "停用";
                    default: return "固定值";
                }
            }
        }

        /// <summary>
        /// An empty name defers to the codec's global string encoding; otherwise the name is parsed
        /// per rule.
        /// </summary>
        public System.Text.Encoding GetEncoding()
        {
            return string.IsNullOrEmpty(StringEncodingName) ? MbValueCodec.StringEncoding : MbValueCodec.ParseStringEncoding(StringEncodingName);
        }

        public string GetEncodingLabel()
        {
            return string.IsNullOrEmpty(StringEncodingName) ? "全局设置" : StringEncodingName.ToUpperInvariant();
        }
    }

    public sealed class SimEngine : IDisposable
    {
        private readonly PlcMemory _memory;
        private readonly Func<bool> _stringPerRegister;
        private readonly object _sync = new object();
        private readonly Random _random = new Random();
        private volatile bool _running;
        private DateTime _startedAt;
        /// <summary>
        /// Replaced by SetRules and enumerated by Tick; both go through _sync.
        /// </summary>
        private List<SimRule> _rules = new List<SimRule>();

        public bool IsRunning { get { return _running; } }
        public DateTime StartedAt { get { return _startedAt; } }

        /// <summary>
        /// A null delegate means strings are never written one character per register.
        /// </summary>
        public SimEngine(PlcMemory memory, Func<bool> stringPerRegister)
        {
            _memory = memory;
            _stringPerRegister = stringPerRegister ?? (() => false);
            _startedAt = DateTime.Now;
        }

        /// <summary>
        /// Stores the caller's list itself, so later edits to that list reach the engine.
        /// </summary>
        public void SetRules(List<SimRule> rules)
        {
            lock (_sync)
            {
                _rules = rules ?? new List<SimRule>();
            }
        }

        /// <summary>
        /// Copies the list but shares the SimRule objects, so callers see live runtime fields.
        /// </summary>
        public List<SimRule> GetRules()
        {
            lock (_sync)
            {
                return new List<SimRule>(_rules);
            }
        }

        /// <summary>
        /// Resets every LastRun to MinValue so each rule passes the interval check on the next
        /// Tick.
        /// </summary>
        public void Start()
        {
            if (_running) return;
            _running = true;
            _startedAt = DateTime.Now;
            lock (_sync)
            {
                foreach (var r in _rules) r.LastRun = DateTime.MinValue; // 各自按周期立即触发一次
            }
        }

        public void Stop()
        {
            _running = false;
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>按各规则周期刷新寄存器值。</summary>
        public void Tick()
        {
            if (!_running) return;
            DateTime now = DateTime.Now;
            lock (_sync)
            {
                foreach (var r in _rules)
                {
                    if (r.Kind == SimRuleKind.None) continue;
                    // Intervals below 20 ms are raised to 20, which caps each rule at 50 writes
                    // per second.
                    int interval = r.IntervalMs < 20 ? 20 : r.IntervalMs;
                    if ((now - r.LastRun).TotalMilliseconds < interval) continue;
                    // Set before parsing and writing, so a failing rule is retried only after its
                    // interval, not on every tick.
                    r.LastRun = now;

                    // A null Parsed is filled by parsing the address; a parse failure records the
                    // error and skips the rule until the next interval.
                    if (r.Parsed == null)
                    {
                        MbAddress a; string err;
                        if (!MbAddress.TryParse(r.Address, out a, out err)) { r.Error = err; continue; }
                        r.Parsed = a; r.Error = "";
                    }

                    double v = Compute(r, now);
                    // The number goes through text so Write handles every data type through one
                    // path.
                    string text = MbValueCodec.FormatNumber(r.DataType, v);
                    try
                    {
                        // The per-register string setting is read on each write, so a change takes
                        // effect without a restart.
                        MbValueCodec.Write(_memory, r.Parsed, r.DataType, r.StringLength, _stringPerRegister(), text, r.GetEncoding(), null);
                        r.LastValue = text;
                        r.Error = "";
                        r.WriteCount++;
                    }
                    catch (Exception ex)
                    {
                        // A failed write leaves LastValue and WriteCount unchanged.
                        r.Error = ex.Message;
                    }
                }
            }
        }

        private double Compute(SimRule rule, DateTime now)
        {
            // Min and Max are swapped if reversed, and a range narrower than 1e-6 is widened to 1:
            // Min=Max=5 gives 5..6.
            double min = Math.Min(rule.Min, rule.Max);
            double max = Math.Max(rule.Min, rule.Max);
            if (max - min < 1e-6) max = min + 1;

            switch (rule.Kind)
            {
                case SimRuleKind.Fixed:
                    rule.Current = rule.FixedValue;
                    break;

                case SimRuleKind.Random:
                    rule.Current = min + _random.NextDouble() * (max - min);
                    break;

                case SimRuleKind.Sine:
                    {
                        double period = rule.PeriodSeconds <= 0 ? 10 : rule.PeriodSeconds;
                        // Phase is measured from Start, so all sine rules stay in step; with
                        // 0..100 and a 10 s period, t=2.5 gives 50+50·sin(π/2)=100.
                        double t = (now - _startedAt).TotalSeconds;
                        double mid = (min + max) / 2.0;
                        rule.Current = mid + (max - min) / 2.0 * Math.Sin(2 * Math.PI * t / period);
                        break;
                    }

                case SimRuleKind.Ramp:
                    {
                        double step = rule.Step == 0 ? 1 : rule.Step;
                        // With 0..3 and Step 1, starting from 0, the values run 1, 2, 3, then 4
                        // exceeds Max and wraps to 0.
                        if (rule.Current < min || rule.Current > max) rule.Current = min;
                        rule.Current = rule.Current + step;
                        if (rule.Current > max) rule.Current = min; // 回绕为锯齿
                        break;
                    }

                case SimRuleKind.Toggle:
                    // Any value of at least 0.5 becomes 0, and anything lower becomes 1.
                    rule.Current = rule.Current >= 0.5 ? 0 : 1;
                    break;

                case SimRuleKind.Noise:
                    {
                        // 在上一次值附近做小幅随机游走，若越界则重新定位到区间中
                        if (rule.Current < min || rule.Current > max) rule.Current = (min + max) / 2.0;
                        // Each step moves by at most ±5% of the range, then clamps: with 0..100, a
                        // value of 50 moves somewhere in 45..55.
                        double span = (max - min) * 0.05;
                        rule.Current += (_random.NextDouble() - 0.5) * 2.0 * span;
                        if (rule.Current < min) rule.Current = min;
                        if (rule.Current > max) rule.Current = max;
                        break;
                    }
            }

            return rule.Current;
        }
    }
}
