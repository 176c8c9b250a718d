/*
 * Reads, writes and repairs simulation project files, and converts between a project and the live
 * session configuration. Load parses the XML with XmlSerializer and falls back to
 * DataContractSerializer; Save writes with XmlSerializer. Both run the project through Normalize,
 * which fills nulls, ids, uids, log limits and the UDP port range in place. CreateDefault builds a
 * starter project, and FromConfig captures the running configuration while carrying session fields
 * over from an earlier project. ApplyToConfig pushes a project's first PLC target and first device
 * back into the configuration, and callers then persist it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;

namespace zenrelin.ModbusSimulator
{
    /// <summary>
    /// Modbus 仿真项目文件（*.mbproj）的读写。
    ///
    /// 磁盘格式是项目内部客户端（tools\gen_proj.py / gen_proj_rw.py）写的 XML：
    ///   根 &lt;project format="zenrelin-modbus-project" version="1"&gt;，直接序列化 PlcProject。
    /// 既有执行面（ModbusSimulator.cs：端口、uid、监听、1-based 起始地址）按原意深度集成，
    /// 本格式只描述它们、不改变它们。加载优先走 XmlSerializer（与客户端写法一致，字段友好
    /// 可手改）；万一某台机器的 CLR 打坏了标准序列化，再退回 DataContractSerializer。
    /// </summary>
    public static class ProjectStore
    {
        public const string Extension = ".mbproj";
        public const string FormatTag = "zenrelin-modbus-project";
        /// <summary>
        /// Written into new projects, and used by Normalize when a file's version is zero or
        /// negative.
        /// </summary>
        public const int CurrentVersion = 1;

        public const string Filter = "Modbus 仿真项目 (*.mbproj)|*.mbproj|所有文件 (*.*)|*.*";

        /// <summary>当前时间戳（yyyyMMdd_HHmm）。</summary>
        public static string Stamp() { return DateTime.Now.ToString("yyyyMMdd_HHmm"); }

        /// <summary>
        /// 一份「默认」工程：1 台 PLC、1 台 Modbus 设备、一条覆盖全表的规则、三份预设快照。
        /// 数值与发送端默认等价：192.168.1.128:502，unit 从 0，1-based 地址起 1。
        /// </summary>
        public static PlcProject CreateDefault(string name)
        {
            // A placeholder name swaps in stock names and the local IPv4 address. A real name is
            // used for the PLC, and the fixed default address is kept. For example, null or Line-A
            // gives PLC-01 at this machine's address, while a name with no Latin letters keeps
            // that name with the fixed address.
            bool placeholder = IsPlaceholderName(name);
            string now = DateTime.Now.ToString("yyyyMMdd_HHmm");
            string uid = "0001";

            PlcEntry plc = new PlcEntry();
            plc.uid = uid;
            plc.id = 1;
            plc.name = placeholder ? "PLC-01" : name;
            plc.port = 502;
            plc.ip = placeholder ? ModbusComCpnt.GetLocalIPAddressIPv4() : "192.168.1.128";
            plc.prefset = 1;
            plc.enabled = true;

            ModbusEntry mb = new ModbusEntry();
            mb.uid = "M.1";
            mb.id = 1;
            mb.name = "Modbus-01";
            mb.uselocalip = false;
            mb.ip = ModbusComCpnt.GetLocalIPAddressIPv4();
            mb.port = 502;
            mb.unit = 0;
            mb.points = "mainmeter";
            mb.start = 1;
            mb.update = 500;
            // The device's dataset holds the same PlcEntry object that goes into plclist, so a
            // change made through either reference shows in both.
            mb.dataset = new PlcEntry[]{ plc };
            mb.ruleset = new Rule[]{
                new Rule{ section="地址区", min=0, max=65535, data=0, type="自增", hz=250.0,
                          side="客户端", protocol="FC3", mbtype="4X", rw="读写", clipped=false,
                          remark="默认规则：覆盖全址，递增写入" }
            };

            // The first preset shares the device's rule array instead of copying it, so edits to
            // that array are seen by both. Presets 2 and 3 each get their own single rule with
            // constant data 1 and 2.
            PresetSnapshot def = new PresetSnapshot();
            def.id = "default";
            def.name = placeholder ? "默认" : "预设 1";
            def.desc = "";
            def.ruleset = mb.ruleset;

            PresetSnapshot presetB = new PresetSnapshot();
            presetB.id = "presetB";
            presetB.name = "预设 2";
            presetB.desc = "";
            presetB.ruleset = new Rule[]{
                new Rule{ section="地址区", min=0, max=65535, data=1, type="同值", hz=250.0,
                          side="客户端", protocol="FC3", mbtype="4X", rw="读写", clipped=false,
                          remark="预设 2" }
            };

            PresetSnapshot presetC = new PresetSnapshot();
            presetC.id = "presetC";
            presetC.name = "预设 3";
            presetC.desc = "";
            presetC.ruleset = new Rule[]{
                new Rule{ section="地址区", min=0, max=65535, data=2, type="同值", hz=250.0,
                          side="客户端", protocol="FC3", mbtype="4X", rw="读写", clipped=false,
                          remark="预设 3" }
            };

            mb.presetsnapshots = new PresetSnapshot[]{ def, presetB, presetC };

            PlcProject p = new PlcProject();
            p.formatName = FormatTag;
            p.formatVersion = CurrentVersion;
            p.appVersion = "1.0.0";
            p.projname = name;
            // Normalize, called just below, recomputes this count: one PLC plus one device gives
            // 2. It also fills the log line limits that are still zero.
            p.uid_count = 1;
            p.preset_count = 3;
            p.preinit_delay = 3;
            p.udp_start = 1;
            p.udp_end = 65535;
            p.create_time = now;
            p.lastsaved_time = now;
            p.lastopen_time = now;
            p.plclist = new PlcEntry[]{ plc };
            p.mblist = new ModbusEntry[]{ mb };
            p.registertypes = RegisterTypes.Current();
            Normalize(p, name);
            return p;
        }

        /// <summary>名字带本软件历史/英文字母典默认名 → 占位名。</summary>
        public static bool IsPlaceholderName(string name)
        {
            // A null or empty name counts as a placeholder.
            if (string.IsNullOrEmpty(name)) return true;
            if (name == "未命名工程" || name == "PLC-01" || name == "Modbus-01"
                || name == "Default" || name == "默认" || name == "预设 1"
                || name == "预设 2" || name == "预设 3" || name == "预设4" || name == "默认规则")
                return true;
            // Any ASCII Latin letter anywhere makes the name a placeholder. So PLC-7 or Line A is
            // treated as one, while a name written only in Chinese characters and digits is not.
            foreach (char c in name)
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')) return true;
            return false;
        }

        /// <summary>
        /// 把当前内存里的运行配置（AppConfig）吸入一份工程。
        /// <paramref name="keep"/> 给出时保留它的文件时间戳（储存/预设名单/防误报/日志条数），
        /// 让工程带着自身往返而不互相覆盖。
        /// </summary>
        public static PlcProject FromConfig(AppConfig cfg, string name, PlcProject keep)
        {
            string now = DateTime.Now.ToString("yyyyMMdd_HHmm");
            PlcProject p = new PlcProject();
            p.formatName = FormatTag;
            p.formatVersion = CurrentVersion;
            p.appVersion = "1.0.0";
            p.projname = name;
            // Creation and last-open times come from keep when it has them. Last-saved is always
            // now.
            p.create_time = (keep != null && !string.IsNullOrEmpty(keep.create_time)) ? keep.create_time : now;
            p.lastsaved_time = now;
            p.lastopen_time = (keep != null && !string.IsNullOrEmpty(keep.lastopen_time)) ? keep.lastopen_time : now;
            p.mb_enabled = cfg.ModbusServerEnable ? 1 : 0;
            p.mb_port = cfg.ModbusServerPort;
            p.mb_log_enabled = cfg.LogEnabled ? 1 : 0;
            p.mb_log_dir = cfg.LogFile ?? "";
            p.mainipv4addr = !string.IsNullOrEmpty(cfg.LocalIP) ? cfg.LocalIP : ((keep != null) ? keep.mainipv4addr : "");
            // When the configuration has no register type table, the current one is used.
            p.registertypes = (cfg.RegisterTypes != null) ? cfg.RegisterTypes : RegisterTypes.Current();
            PlcEntry plc = null;
            ModbusEntry mb = null;
            // Only the record under key 0 is captured; other keys in the dictionary are not saved.
            if (cfg.PlcContentDict != null && cfg.PlcContentDict.ContainsKey(0))
            {
                plc = PlcEntry.FromRec(cfg.PlcContentDict[0]);
            }
            // A device is written only when McServerEnable is 2; otherwise mblist is saved empty.
            // With no record under key 0, a device is built from defaults. It uses the PLC's
            // address and port, or, without a PLC, the local address and 502.
            if (cfg.McServerEnable == 2)
            {
                // 保存当前内存里的设备配置（含运行时修改），不能只带一份首启默认 Modbus。
                if (cfg.ModbusContentDict != null && cfg.ModbusContentDict.ContainsKey(0))
                {
                    mb = ModbusEntry.FromRec(cfg.ModbusContentDict[0]);
                    // When keep's mb_uid_next is above 1, the captured device's uid is set to M.1.
                    if (keep != null && keep.mb_uid_next > 1) mb.uid = "M.1";
                }
                else
                    mb = ModbusEntry.FallbackFromDefaults(ModbusComCpnt.GetLocalIPAddressIPv4(), cfg.ModbusServerPort, plc == null ? ModbusComCpnt.GetLocalIPAddressIPv4() : plc.ip, plc == null ? 502 : plc.port);
            }
            // Absent entries become empty arrays, not null.
            p.plclist = (plc == null) ? new PlcEntry[0] : new PlcEntry[]{ plc };
            p.mblist = (mb == null) ? new ModbusEntry[0] : new ModbusEntry[]{ mb };
            // With keep, the session fields are copied across by reference, arrays included, so
            // the new project and keep share those arrays. Without keep, fresh defaults are used:
            // preset_count 1, preinit_delay 3, the full 1-65535 UDP range, and zero log limits
            // that Normalize later raises.
            if (keep != null)
            {
                p.storage = keep.storage; p.preset_count = keep.preset_count;
                p.dialogshow = keep.dialogshow; p.dialogshow_psto = keep.dialogshow_psto;
                p.bkrunstop = keep.bkrunstop; p.firstInit = keep.firstInit;
                p.preinit_delay = keep.preinit_delay; p.uid_count = keep.uid_count;
                p.hints = keep.hints; p.widgethints = keep.widgethints; p.widgethints_uid = keep.widgethints_uid;
                p.udp_start = keep.udp_start; p.udp_end = keep.udp_end;
                p.log_match_lines = keep.log_match_lines; p.log_chg_lines = keep.log_chg_lines;
                p.log_failed_lines = keep.log_failed_lines; p.log_up_lines = keep.log_up_lines;
                p.timekeys = keep.timekeys; p.summaries = keep.summaries;
                p.userPresetName = keep.userPresetName; p.userPresetDesc = keep.userPresetDesc;
                // 转录后修正：保留引用工程关系阵（不同时开启的预设用相同地址阻塞判断）。
                if (keep.mblist != null && keep.mblist.Length > 0 && mb != null)
                    mb.presetmutex = keep.mblist[0].presetmutex;
            }
            else
            {
                p.storage = 0; p.preset_count = 1; p.dialogshow = false; p.dialogshow_psto = false;
                p.bkrunstop = false; p.firstInit = false; p.preinit_delay = 3; p.uid_count = 0;
                p.hints = new KV[0];
                p.widgethints = new Hint[0];
                p.widgethints_uid = new string[0];
                p.udp_start = 1; p.udp_end = 65535;
                p.log_match_lines = 0; p.log_chg_lines = 0; p.log_failed_lines = 0; p.log_up_lines = 0;
                p.timekeys = new TimeKey[0];
                p.summaries = new Summary[0];
            }
            return p;
        }

        /// <summary>
        /// 把一份工程落到当前会话的配置上（AppConfig）。
        /// 端口/unit/IP/寄存器范围全部写进执行面所读的槽位；寄存器当前值退回 0，
        /// 由 ApplyRuleSeed 按规则种子重建（地址从规则下界起），避免把旧设备的真实值
        /// 错配到新范围。`EnsureStateArrays` 必须在 `InitializeItem` 之前执行
        /// （ResolveMany 在首次使用时就读这些数组，state 槽没建好多列模式会抛错）。
        /// 不写盘（调用方负责）。
        /// </summary>
        public static void ApplyToConfig(PlcProject p, AppConfig cfg)
        {
            // A null project changes nothing. loaded records whether any part was applied.
            if (p == null) return;
            bool loaded = false;

            // —— 模拟 PLC（对端）：ModbusClient 模式的目标 ——
            if (p.plclist != null && p.plclist.Length > 0)
            {
                PlcEntry pe = p.plclist[0];
                // The PLC dictionary is replaced, not merged, and holds only the first PLC under
                // key 0. The IP and port are set again on the record after ToRec.
                cfg.PlcContentDict = new Dictionary<int, ModbusComCpnt.PlcDictRec>();
                ModbusComCpnt.PlcDictRec recp = pe.ToRec();
                ModbusComCpnt.SetRecIP(ref recp, pe.ip);
                recp.dwords_port = pe.port;
                cfg.PlcContentDict.Add(0, recp);
                loaded = true;
            }

            // —— Modbus 主机（本机侧）：MPServer 的 unit / 寄存器范围 / 类型 ——
            // 这是「工程作为 Modbus 主机」的主表达。4X/3X/1X/0X/4H 个数在工程里明确写着，
            // 不再依赖设备对话框布局把它们动态缩减/丢失。
            ModbusEntry mb = (p.mblist == null || p.mblist.Length == 0) ? null : p.mblist[0];
            bool hasResolvedModbusHost = false;
            bool shouldStopModbusServer = false;
            if (mb != null)
            {
                ModbusComCpnt.ModbusCtnRec mrec;
                ModbusEntry resolvedMb;
                string portSource;
                // If resolution fails, the previous ModbusContentDict stays as it was and only the
                // reason is logged.
                if (ModbusComCpnt.ResolveRecForProject(mb.ToRec(), p, out mrec, out resolvedMb, out portSource))
                {
                    // 多设备时：只装填第一台（与下游单机 DataGridView 一致）；完整多台定义在工程项里。
                    cfg.ModbusContentDict = new Dictionary<int, ModbusComCpnt.ModbusCtnRec>();
                    cfg.ModbusContentDict.Add(0, mrec);
                    hasResolvedModbusHost = true;
                    loaded = true;
                    // cfg.LocalIP is applied after the device scan. Match just this Enabled row
                    // against that address (a missing/unmatched IP is the normal headless fallback
                    // and must not be hidden by a global process port-in-use check).
                    ModbusComCpnt.ModbusCtnRec[] scanRows;
                    string rowReason;
                    int row = ModbusComCpnt.ResolveRowForEnabled(mb, cfg, 0, resolvedMb, out scanRows, out rowReason);
                    // A negative row leaves SelectedRow unchanged.
                    if (row >= 0) cfg.SelectedRow = row;
                    if (loaded && hasResolvedModbusHost)
                        cfg.ModbusServerPortSource = string.IsNullOrEmpty(portSource) ? "project" : portSource;
                }
                else
                {
                    // Preserve the stale running config; record why the user's file could not be applied.
                    Program.LogActivity("[Project] Invalid Enabled Modbus host configuration was not applied: " + ModbusComCpnt.LastResolveReason);
                }
            }
            else
            {
                // A project stored as McServerEnable=2 may carry the logical
                // ModbusHost flags without the retained mblist block.  Never allow
                // an older running state to resurrect its host listener after such
                // a file is loaded, including a project file loaded at startup.
                cfg.McServerEnable = 0;
            }
            // Any path that did not resolve a host, whether there was no device or the resolve
            // failed, marks the listener to be stopped at the end of the method.
            if (!hasResolvedModbusHost) shouldStopModbusServer = true;

            // —— 网络 / 会话级元数据：来自工程文件 ——
            // mb_enabled / mb_port 不改写它们对应的底层变量（McServerEnable /
            // ModbusServerPort）——那会把本机监听悄悄变掉。它们进 nyna_proj 跟工程走，
            // 作为按工程效果生效部分补齐。
            // The whole project object is stored by reference, not copied.
            cfg.NyNaProjData.nyna_proj = p;
            cfg.LogEnabled = p.mb_log_enabled != 0;
            cfg.LogFile = p.mb_log_dir ?? "";
            // An empty mainipv4addr keeps the current LocalIP.
            if (!string.IsNullOrEmpty(p.mainipv4addr))
            {
                cfg.LocalIP = p.mainipv4addr;
            }

            // UDP 操作权限：工程具体配置优先于主程序设置。
            // 仅改允许端口范围，不动网络字节序（那属本机设置 LittleEndianUDP）。
            if (p.udp_start > 0 && p.udp_end >= p.udp_start) Program.setting.UdpPortStart = p.udp_start;
            if (p.udp_end > 0) Program.setting.UdpPortEnd = p.udp_end;

            cfg.EnsureStateArrays();
            // Only the first device's rules seed the state.
            if (p.mblist != null && p.mblist.Length > 0) cfg.InitializeItem(p.mblist[0].ruleset);

            // 本次不再提供 IP 时：本机 IPv4 已落到 mainipv4addr 并随工程保存；
            // 模拟 PLC 的远端 IP 暂仍是工程内的分段值（真机切换应显式换成目标段）。
            if (shouldStopModbusServer && cfg.McServerEnable == 2) cfg.McServerEnable = 0;
        }

        /// <summary>读一份工程文件。优先 XmlSerializer（客户端写法），万一该机 CLR 打坏标准序列化再退回 DataContractSerializer。</summary>
        public static PlcProject Load(string path)
        {
            // The file is read outside the try, so a missing or unreadable file throws to the
            // caller and never reaches the fallback.
            string xml = File.ReadAllText(path);
            // The catch takes every exception, including the format check below, so a file without
            // formatName is retried with DataContractSerializer. Any error from that second
            // attempt propagates.
            try
            {
                PlcProject p = (PlcProject)new XmlSerializer(typeof(PlcProject)).Deserialize(
                    new StringReader(xml));
                if (string.IsNullOrEmpty(p.formatName))
                    throw new InvalidDataException("不是信必达 Modbus 仿真工程文件");
                // The file name without its extension fills an empty project name; for example,
                // line2.mbproj gives line2.
                Normalize(p, Path.GetFileNameWithoutExtension(path));
                return p;
            }
            catch
            {
                PlcProject p = (PlcProject)new DataContractSerializer(typeof(PlcProject)).ReadObject(
                    new MemoryStream(Encoding.UTF8.GetBytes(xml)));
                if (string.IsNullOrEmpty(p.formatName))
                    throw new InvalidDataException("不是信必达 Modbus 仿真工程文件");
                Normalize(p, Path.GetFileNameWithoutExtension(path));
                return p;
            }
        }

        /// <summary>写一份工程文件（XmlSerializer）。</summary>
        public static void Save(PlcProject p, string path)
        {
            // The caller's object is normalized in place before writing, so the in-memory project
            // gains the same defaults as the file.
            Normalize(p, Path.GetFileNameWithoutExtension(path));
            XmlSerializer xs = new XmlSerializer(typeof(PlcProject));
            using (MemoryStream ms = new MemoryStream())
            {
                using (StreamWriter sw = new StreamWriter(ms, new UTF8Encoding(false)))
                    xs.Serialize(sw, p);
                File.WriteAllBytes(path, ms.ToArray());
            }
        }

        /// <summary>把可能为 null 的集合/字段补成安全默认值，并确保模拟 PLC 四种类型基线。</summary>
        public static void Normalize(PlcProject p, string fallbackName)
        {
            if (p == null) return;
            // Most fields are filled only when empty or out of range, so a second call leaves
            // values that are already set alone.
            if (string.IsNullOrEmpty(p.formatName)) p.formatName = FormatTag;
            if (p.formatVersion <= 0) p.formatVersion = CurrentVersion;
            if (string.IsNullOrEmpty(p.appVersion)) p.appVersion = "1.0.0";
            if (string.IsNullOrEmpty(p.projname))
                p.projname = string.IsNullOrEmpty(fallbackName) ? "" : fallbackName;
            if (string.IsNullOrEmpty(p.lastopen_time)) p.lastopen_time = Stamp();
            // Creation and last-saved times default to the last-open time, which itself defaults
            // to now.
            if (string.IsNullOrEmpty(p.create_time)) p.create_time = p.lastopen_time;
            if (string.IsNullOrEmpty(p.lastsaved_time)) p.lastsaved_time = p.lastopen_time;

            // 模拟 PLC 类型基线：缺失 ID20 时补上（老工程文件没有这个字段）。
            RegisterTypes.MergeInPlace(ref p.registertypes);

            if (p.plclist == null) p.plclist = new PlcEntry[0];
            if (p.mblist == null) p.mblist = new ModbusEntry[0];
            // One counter runs across the PLCs and then the devices, counting only non-null
            // entries. Missing ids and uids are therefore numbered in list order: two PLCs and one
            // device without uids get P.1, P.2 and M.3.
            ulong next = 1;
            foreach (PlcEntry pe in p.plclist)
            {
                if (pe == null) continue;
                if (pe.pos == null) pe.pos = new int[]{ 0, 0 };
                if (pe.port == 0) pe.port = 502;
                // An id of 0 takes the counter value. An empty name is then built from the id with
                // the custom format P-00, so id 3 gives P-03.
                if (pe.id == 0) pe.id = (int)next;
                if (string.IsNullOrEmpty(pe.name)) pe.name = pe.id.ToString("P-00");
                if (string.IsNullOrEmpty(pe.uid)) pe.uid = "P." + next;
                next++;
                if (pe.funcswitch == null) pe.funcswitch = new Switch[]{ new Switch{ name="工程管理", value=false } };
            }
            foreach (ModbusEntry me in p.mblist)
            {
                if (me == null) continue;
                if (me.pos == null) me.pos = new int[]{ 0, 0 };
                if (me.port == 0) me.port = 502;
                // 要当前可解码的值类型之一（缺失或已被移除的类型名）才允许新增寄存器
                if (string.IsNullOrEmpty(me.valuetype)) me.valuetype = "unsigned16";
                // A type name that the register table cannot resolve falls back to unsigned16.
                // float skips that check, and with no table the name is kept as it is.
                if (p.registertypes != null && me.valuetype != "float"
                    && string.IsNullOrEmpty(RegisterTypes.NormalizeType(p.registertypes, me.valuetype)))
                {
                    me.valuetype = "unsigned16";
                }
                if (me.ruleset == null) me.ruleset = new Rule[0];
                if (string.IsNullOrEmpty(me.uid)) me.uid = "M." + next;
                next++;
                // A device with no presets gets one default preset that shares its rule array.
                if (me.presetsnapshots == null || me.presetsnapshots.Length == 0)
                {
                    PresetSnapshot d = new PresetSnapshot();
                    d.id = "default"; d.name = "默认"; d.desc = "";
                    d.ruleset = me.ruleset ?? new Rule[0];
                    me.presetsnapshots = new PresetSnapshot[]{ d };
                }
            }
            // uid_count becomes the number of non-null entries; for example, one PLC and one
            // device leave next at 3 and give a count of 2. The raw sum of array lengths is used
            // only when every entry is null or there are none.
            p.uid_count = next > 1 ? (int)(next - 1) : (p.plclist.Length + p.mblist.Length);
            // Zero or negative log limits get defaults of 1000, 1000, 200 and 100 lines.
            if (p.log_match_lines <= 0) p.log_match_lines = 1000;
            if (p.log_chg_lines <= 0) p.log_chg_lines = 1000;
            if (p.log_failed_lines <= 0) p.log_failed_lines = 200;
            if (p.log_up_lines <= 0) p.log_up_lines = 100;
            // 端口范围：缺省/非法时退回全范围（1-65535）；保证 start ≤ end。项目的 udp_start
            // 默认 1（并非遗留），所以这里的兜底主要针对 NaN / 越界 / start>end 的损坏值。
            if (p.udp_start <= 0) p.udp_start = 1;
            // For example, start 0 with end 70000 becomes 1 and 65535, and start 500 with end 100
            // raises the end to 500.
            if (p.udp_end <= 0 || p.udp_end > 65535) p.udp_end = 65535;
            if (p.udp_end < p.udp_start) p.udp_end = p.udp_start;
        }

        /// <summary>把人看的名字收成安全的文件名片段（死规矩）。</summary>
        public static string SafeFileName(string name)
        {
            // Null or empty returns null, not an empty string. Otherwise the name is trimmed,
            // spaces become underscores and both path separators become hyphens, so " a b/c "
            // gives a_b-c.
            if (string.IsNullOrEmpty(name)) return null;
            return name.Trim().Replace(' ', '_').Replace(Path.DirectorySeparatorChar, '-')
                       .Replace(Path.AltDirectorySeparatorChar, '-');
        }
    }
}
