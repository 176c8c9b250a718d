/*
 * Holds the simulator's user preferences and moves them between memory and a JSON file beside the
 * program. Only seven preference properties go to disk: ToDiskJson writes them and Parse reads
 * them back. The JsonIgnore properties hold project-level state, and their starting values come
 * from CreateDefault alone. Load reads the file and passes the text to Parse, and Save writes the
 * ToDiskJson output. Every read path falls back to CreateDefault on a missing file, empty text or
 * any exception, and Save swallows write errors, so callers never see an I/O failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace zenrelin.ModbusSimulator
{
    /// <summary>
    /// 应用级配置，独立于项目文件。
    /// 存放用户偏好类/应用级信息，绝不含任何测试项目的业务数据：
    ///   控制台日志、启动即监听、最小化到托盘、自动刷新开关、刷新间隔、
    ///   日志行数上限、报文日志开关。
    /// 文件：ModbusSimulator.config.json，位于程序当前目录；
    /// 全部键均有合理默认值，向前/向后兼容（新版本忽略未知键）。
    /// </summary>
    public sealed class AppConfig
    {
        // ---- 可序列化字段 ----
        public bool Verbose { get; set; } // 同时向控制台输出日志
        public bool AutoStart { get; set; } // 启动时自动开始监听
        public bool MinimizeToTray { get; set; } // 最小化到系统托盘
        public bool AutoRefresh { get; set; } = true; // 数据监控自动刷新
        public int RefreshIntervalMs { get; set; } = 500; // 刷新频率 100~5000 ms
        public int MaxLogLines { get; set; } = 2000; // 日志保留行数上限
        // 报文日志：图形化展示每条发送/接收的 Modbus 报文；纯显示，不参与回包
        public bool PacketLogEnabled { get; set; } = true;

        // ---- 非序列化的访问器（保持 MainForm 其余代码以原名访问）----
        [JsonIgnore] public int Port { get; set; }
        /// <summary>
        /// From Port down, JsonIgnore keeps these properties out of the file in both directions:
        /// ToDiskJson does not write them and Parse does not copy them. They start from
        /// CreateDefault and exist only in memory.
        /// </summary>
        [JsonIgnore] public int CpuIndex { get; set; }
        [JsonIgnore] public int LinkMode { get; set; } // 0 = TCP，1 = RTU
        [JsonIgnore] public string SerialPort { get; set; }
        [JsonIgnore] public int BaudRate { get; set; }
        [JsonIgnore] public byte ServerNode { get; set; }
        [JsonIgnore] public bool UseStringPadding { get; set; }
        [JsonIgnore] public string StringEncoding { get; set; }
        [JsonIgnore] public MbWordOrder WordOrder { get; set; }

        // 数据监控的 DB 号与 0 起始偏移量（项目级 UI 状态）
        [JsonIgnore] public int DbNumber { get; set; }
        [JsonIgnore] public int DbOffset { get; set; }
        /// <summary>
        /// CreateDefault creates a new empty instance of each of these lists on every call, so two
        /// configs never share a list.
        /// </summary>
        [JsonIgnore] public List<WatchItem> WatchItems { get; set; }
        [JsonIgnore] public List<SimRule> Rules { get; set; }
        // 「寄存器类型与数据名」快捷列表——下拉里一键设置
        // 类型/名称/备注的一组预置寄存器（项目级）
        [JsonIgnore] public List<RegisterTypeEntry> RegisterTypes { get; set; }
        // 逻辑编辑器脚本 + 扫描周期
        [JsonIgnore] public string LogicSource { get; set; }
        [JsonIgnore] public int LogicScanMs { get; set; }
        // 脚本编辑器单折叠开关（折叠时停止逻辑线程）
        [JsonIgnore] public bool LogicEnabled { get; set; }
        // 梯形图/脚本双模编辑器（项目级），序列化后的梯形图、当前
        // 编辑模式（1=梯形图，2=脚本）；梯形图与脚本各自独立，切换双方保留
        [JsonIgnore] public string LadderJson { get; set; }
        /// <summary>
        /// CreateDefault sets this to 1, the ladder mode.
        /// </summary>
        [JsonIgnore] public int LogicMode { get; set; }
        // 梯形图在线监视开关
        [JsonIgnore] public bool LogicMonitoring { get; set; }
        // 梯形图联想输入开关（仅梯形图页图元地址框）
        [JsonIgnore] public bool LogicIntelliSense { get; set; }

        // ---- 配置文件路径：程序当前目录 ----
        public static string DefaultPath =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ModbusSimulator.config.json");

        /// <summary>内置默认值（亦用作解析失败时的兜底）。</summary>
        public static AppConfig CreateDefault() => new AppConfig
        {
            Port = 502,
            CpuIndex = 3,
            UseStringPadding = false,
            StringEncoding = "GB2312",   // 字符串编码默认 GB2312
            WordOrder = MbWordOrder.ABCD,
            LinkMode = 0, SerialPort = "", BaudRate = 9600, ServerNode = 1,
            DbNumber = 1, DbOffset = 0,
            WatchItems = new List<WatchItem>(),
            Rules = new List<SimRule>(),
            RegisterTypes = new List<RegisterTypeEntry>(),
            // 逻辑编辑器脚本默认每 10ms 执行一遍
            LogicSource = "", LogicScanMs = 10, LogicEnabled = false,
            LadderJson = "", LogicMode = 1, LogicMonitoring = false,
            LogicIntelliSense = true, // 梯形图联想输入开关
        };

        /// <summary>默认寄存器清单（启动加载内置默认配置）。
        /// 覆盖各功能码与各常用数据长度；地址与「读/写数据块」示例一致。</summary>
        private static List<WatchItem> DefaultWatchItems() =>
            new List<WatchItem>
            {
                Make("线圈-报警灯",   "00001", MbDataType.Bool,  "线圈·读写 FC01/05/15"),
                Make("线圈-启停",     "00011", MbDataType.Bool,  "线圈·读写 FC01/05/15"),
                Make("保持-设定值",   "40002", MbDataType.Word,  "保持寄存器·读写"),
                Make("保持-目标温度", "40011", MbDataType.Real,  "4字节·ABCD，Byte Order #1"),
                Make("保持-流量",     "40021", MbDataType.Real,  "4字节"),
                Make("保持-压力",     "40031", MbDataType.Real,  "4字节"),
                Make("离散-急停",     "10001", MbDataType.Bool,  "只读 FC02"),
                Make("输入-温度",     "30002", MbDataType.Word,  "只读 FC04"),
                Make("输入-电压",     "30021", MbDataType.Byte,  "只读 FC04，PLC 端只读 Byte"),
            };

        /// <summary>
        /// Builds one watch entry from the four display fields, which are the only members it sets.
        /// </summary>
        private static WatchItem Make(string name, string address, MbDataType type, string remark) =>
            new WatchItem { Name = name, Address = address, DataType = type, Remark = remark };

        /// <summary>默认模拟规则（两条演示规则）。</summary>
        private static List<SimRule> DefaultRules() => new List<SimRule>
        {
            new SimRule { Address = "40011", DataType = MbDataType.Real, Kind = SimRuleKind.Sine, Min = 40, Max = 80, PeriodSeconds = 12, IntervalMs = 500, Remark = "正弦：温度波动" },
            new SimRule { Address = "40002", DataType = MbDataType.Word, Kind = SimRuleKind.Random, Min = 100, Max = 500, IntervalMs = 1000, Remark = "随机：设定值" },
        };


        /// <summary>序列化为磁盘 JSON（仅含应用级键）。</summary>
        public string ToDiskJson()
        {
            // The property names in the anonymous object match AppConfig's own, which is what lets
            // Parse map the keys back. A new preference must be added both here and in the copy
            // block of Parse.
            var obj = new
            {
                // 原有字段（顺序兼容）
                Verbose,
                AutoStart,
                MinimizeToTray,
                AutoRefresh,
                RefreshIntervalMs,
                MaxLogLines,
                PacketLogEnabled
            };
            return JsonConvert.SerializeObject(obj, Formatting.Indented);
        }

        /// <summary>从 JSON 字符串解析；任何字段缺失/类型异常均用默认值兜底。</summary>
        public static AppConfig Parse(string json)
        {
            // Because Parse starts from CreateDefault, the project-level properties are filled in
            // even when the JSON parses, since nothing below touches them.
            var cfg = CreateDefault();
            if (string.IsNullOrWhiteSpace(json)) return cfg;
            // A type mismatch, such as a text value for RefreshIntervalMs, throws. The catch then
            // returns fresh defaults and discards any keys that were valid.
            try
            {
                // Newtonsoft.Json builds the object with the parameterless constructor, so a key
                // absent from the file keeps its initializer value, such as AutoRefresh true.
                // Under default settings it skips keys it does not know.
                var obj = JsonConvert.DeserializeObject<AppConfig>(json);
                // The JSON text null deserializes to a null object.
                if (obj == null) return cfg;
                cfg.Verbose = obj.Verbose;
                cfg.AutoStart = obj.AutoStart;
                cfg.MinimizeToTray = obj.MinimizeToTray;
                cfg.AutoRefresh = obj.AutoRefresh;
                cfg.RefreshIntervalMs = obj.RefreshIntervalMs;
                cfg.MaxLogLines = obj.MaxLogLines;
                cfg.PacketLogEnabled = obj.PacketLogEnabled;
                // Out-of-range values are reset rather than clamped. A stored 50 fails the lower
                // bound and becomes 500, while 5000 is kept.
                if (cfg.RefreshIntervalMs < 100 || cfg.RefreshIntervalMs > 5000) cfg.RefreshIntervalMs = 500;
                // 20000 is kept, and 25000 falls back to 2000.
                if (cfg.MaxLogLines < 100 || cfg.MaxLogLines > 20000) cfg.MaxLogLines = 2000;
            }
            catch { return CreateDefault(); }
            return cfg;
        }

        /// <summary>读取配置；文件不存在/损坏均返回默认值。</summary>
        public static AppConfig Load(string path)
        {
            try
            {
                // Exceptions from checking or reading the file land in the catch below.
                if (File.Exists(path))
                    return Parse(File.ReadAllText(path, Encoding.UTF8));
            }
            catch { /* 忽略，用默认值 */ }
            return CreateDefault();
        }

        /// <summary>保存到磁盘（写失败静默忽略）。</summary>
        public void Save(string path)
        {
            // The file is replaced with the seven preference keys. A failed write is dropped
            // silently, so the caller cannot tell whether it succeeded.
            try { File.WriteAllText(path, ToDiskJson(), Encoding.UTF8); }
            catch { /* 忽略 */ }
        }
    }
}
