/*
 * Holds one simulator project and moves it between disk, the running AppConfig and memory. Save
 * writes the project as indented JSON after Normalize fixes it. Load deserializes the same text,
 * then parses it a second time as a raw JObject to check the format tag or, if there is none, to
 * count known keys before it runs Normalize. FromConfig builds a project from the live settings,
 * and ApplyToConfig copies one back. In both directions, out-of-range or missing values fall back
 * to defaults, and CpuIndex is forced to 3.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace zenrelin.ModbusSimulator {
    /// <summary>One simulation project: server options, rules, watch list, register types and logic.</summary>
    public sealed class PlcProject {
        /// <summary>
        /// Empty on a bare instance; CreateDefault, FromConfig, Save and Normalize all set it to
        /// FormatTag.
        /// </summary>
        public string Format { get; set; }
        public int Version { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string CreatedAt { get; set; }
        public string ModifiedAt { get; set; }

        /// <summary>
        /// FromConfig, ApplyToConfig and Normalize each overwrite this with 3, whatever a file
        /// holds.
        /// </summary>
        public int CpuIndex { get; set; }
        public int Port { get; set; }             // Modbus/TCP listen port
        public int DbNumber { get; set; }
        public int DbOffset { get; set; }
        public bool UseStringPadding { get; set; }
        public string StringEncoding { get; set; }

        public MbWordOrder WordOrder { get; set; }
        /// <summary>
        /// Normalize keeps this within 0..2 and resets anything else to 0.
        /// </summary>
        public int LinkMode { get; set; }
        public string SerialPort { get; set; }
        public int BaudRate { get; set; }
        /// <summary>
        /// Normalize keeps this within 1..247 and resets anything else to 1.
        /// </summary>
        public byte ServerNode { get; set; }
        public List<WatchItem> WatchItems { get; set; }
        public List<SimRule> Rules { get; set; }
        public List<RegisterTypeEntry> RegisterTypes { get; set; }
        public string LogicSource { get; set; }
        /// <summary>
        /// Normalize keeps this within 1..1000 and resets anything else to 10.
        /// </summary>
        public int LogicScanMs { get; set; }
        public string LadderJson { get; set; }
        /// <summary>
        /// The constructor default is 1, but Normalize replaces any value other than 0 or 1 with 0.
        /// </summary>
        public int LogicMode { get; set; }
        public bool LogicIntelliSense { get; set; }

        /// <summary>
        /// Format and Version stay empty and 0 here, so a bare instance carries no project tag
        /// until a ProjectStore method stamps it.
        /// </summary>
        public PlcProject() {
            Format = "";
            Version = 0;
            Name = "";
            Description = "";
            CreatedAt = "";
            ModifiedAt = "";

            Port = 502;
            CpuIndex = 3;
            DbNumber = 1;
            StringEncoding = McString.Default;
            WordOrder = MbWordOrder.ABCD;
            LinkMode = 0;
            SerialPort = "";
            BaudRate = 9600;
            ServerNode = 1;
            WatchItems = new List<WatchItem>();
            Rules = new List<SimRule>();
            RegisterTypes = new List<RegisterTypeEntry>();
            LogicSource = "";
            LogicScanMs = 10;
            LadderJson = "";
            LogicMode = 1;
            LogicIntelliSense = true;
        }

        /// <summary>Display label: the project Name, or a default placeholder when it is empty.</summary>
        public string DisplayName {
            get {
                // Only null or empty counts as unnamed here, so a whitespace-only Name is returned
                // unchanged.
                if (!string.IsNullOrEmpty(Name))
                    return Name;
                return "未命名项目";
            }
        }
    }

    /// <summary>Load/save .mbproj JSON, apply a project to AppConfig and back.</summary>
    public static class ProjectStore {
        public const string Extension = ".mbproj";
        /// <summary>Format tag written into each project file.</summary>
        public const string FormatTag = "mbsim-project";
        /// <summary>Project file schema version written by this app build.</summary>
        public const int CurrentVersion = 1;
        /// <summary>
        /// Windows Forms file-dialog filter: label|pattern pairs, first the project files, then all
        /// files.
        /// </summary>
        public const string Filter = "Modbus 仿真项目 (*.mbproj)|*.mbproj|所有文件 (*.*)|*.*";

        /// <summary>Current local time as a stable project timestamp string.</summary>
        public static string Stamp() {
            // A fixed pattern with the invariant culture keeps the string the same across locales;
            // it is local time with no offset.
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>Brand-new project with default options, named <paramref name="name"/>.</summary>
        public static PlcProject CreateDefault(string name) {
            PlcProject p = new PlcProject();
            p.Name = name ?? "";
            p.CreatedAt = Stamp();
            p.ModifiedAt = p.CreatedAt;
            p.Format = FormatTag;
            p.Version = CurrentVersion;
            return p;
        }

        /// <summary>True when <paramref name="name"/> has no meaningful project identity.</summary>
        public static bool IsPlaceholderName(string name) {
            // After trimming, the match is case-sensitive: " Untitled " counts as a placeholder,
            // "untitled" does not.
            if (string.IsNullOrWhiteSpace(name)) return true;
            string n = name.Trim();
            return n == "Untitled" || n == "未命名项目" || n == "未命名" || n == "未命名工程";
        }

        /// <summary>Snapshot the current AppConfig (plus identity from <paramref name="keep"/>) into a project object.</summary>
        public static PlcProject FromConfig(AppConfig cfg, string name, PlcProject keep) {
            PlcProject p = new PlcProject();
            if (keep != null) {
                // A non-empty name in keep wins over the name argument; CreatedAt comes from keep,
                // while ModifiedAt is stamped fresh below.
                p.Name = !string.IsNullOrEmpty(keep.Name) ? keep.Name : (name ?? "");
                p.Description = keep.Description ?? "";
                p.CreatedAt = keep.CreatedAt ?? "";
            } else {
                p.Name = name ?? "";
                p.CreatedAt = Stamp();
            }
            // With a null cfg, the project keeps constructor defaults plus the identity fields set
            // above.
            if (cfg != null) {
                p.CpuIndex = 3;
                p.Port = cfg.Port;
                p.DbNumber = cfg.DbNumber;
                p.DbOffset = cfg.DbOffset;
                p.UseStringPadding = cfg.UseStringPadding;
                p.StringEncoding = string.IsNullOrEmpty(cfg.StringEncoding) ? McString.Default : cfg.StringEncoding;
                p.WordOrder = cfg.WordOrder;
                p.LinkMode = cfg.LinkMode;
                p.SerialPort = cfg.SerialPort ?? "";
                p.BaudRate = cfg.BaudRate > 0 ? cfg.BaudRate : 9600;
                p.ServerNode = cfg.ServerNode > 0 ? cfg.ServerNode : (byte)1;
                p.WatchItems = cfg.WatchItems == null ? new List<WatchItem>() : cfg.WatchItems;
                p.Rules = cfg.Rules == null ? new List<SimRule>() : cfg.Rules;
                p.RegisterTypes = cfg.RegisterTypes == null ? new List<RegisterTypeEntry>() : cfg.RegisterTypes;
                p.LogicSource = cfg.LogicSource ?? "";
                // Copied without a range check; Normalize enforces 1..1000 when the project is
                // saved or loaded.
                p.LogicScanMs = cfg.LogicScanMs;
                p.LadderJson = cfg.LadderJson ?? "";
                p.LogicMode = cfg.LogicMode;
                p.LogicIntelliSense = cfg.LogicIntelliSense;
            }
            p.Format = FormatTag;
            p.Version = CurrentVersion;
            p.ModifiedAt = Stamp();
            return p;
        }

        /// <summary>Copy a loaded project back into AppConfig.</summary>
        public static void ApplyToConfig(PlcProject p, AppConfig cfg) {
            // A null project or config makes this a no-op, and the config is left untouched.
            if (p == null || cfg == null) return;
            cfg.CpuIndex = 3;
            cfg.Port = p.Port;
            cfg.DbNumber = p.DbNumber;
            cfg.DbOffset = p.DbOffset;
            cfg.UseStringPadding = p.UseStringPadding;
            cfg.StringEncoding = string.IsNullOrEmpty(p.StringEncoding) ? McString.Default : p.StringEncoding;
            cfg.WordOrder = p.WordOrder;
            cfg.LinkMode = p.LinkMode;
            cfg.SerialPort = p.SerialPort ?? "";
            cfg.BaudRate = p.BaudRate > 0 ? p.BaudRate : 9600;
            cfg.ServerNode = p.ServerNode > 0 ? p.ServerNode : (byte)1;
            cfg.WatchItems = p.WatchItems == null ? new List<WatchItem>() : p.WatchItems;
            cfg.Rules = p.Rules == null ? new List<SimRule>() : p.Rules;
            cfg.RegisterTypes = p.RegisterTypes == null ? new List<RegisterTypeEntry>() : p.RegisterTypes;
            cfg.LogicSource = p.LogicSource ?? "";
            cfg.LogicScanMs = p.LogicScanMs;
            cfg.LadderJson = p.LadderJson ?? "";
            cfg.LogicMode = p.LogicMode;
            cfg.LogicIntelliSense = p.LogicIntelliSense;
            // Both flags are cleared on every apply, whatever their previous state.
            cfg.LogicEnabled = false;
            cfg.LogicMonitoring = false;
        }

        public static PlcProject Load(string path) {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("路径为空", "path");
            if (!File.Exists(path)) throw new FileNotFoundException("项目文件不存在：" + path, path);

            string json = File.ReadAllText(path, Encoding.UTF8);
            // Malformed JSON throws from here, before the JObject parse below runs; empty or
            // "null" text gives null and the InvalidDataException.
            PlcProject p = JsonConvert.DeserializeObject<PlcProject>(json);
            if (p == null) throw new InvalidDataException("项目文件格式不正确");

            JObject root = null;
            // The raw tree is needed to see which keys the file actually contains; any parse
            // failure leaves root null, which later scores 0 and is rejected.
            try {
                root = JObject.Parse(json);
            } catch {
                root = null;
            }
            // The tag value is compared ignoring case; a missing or empty tag falls through to the
            // key-count check instead.
            string fmt = root != null && root["format"] != null ? (string)root["format"] : null;
            if (!string.IsNullOrEmpty(fmt) && !string.Equals(fmt, FormatTag, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("不是支持的工程文件（format=" + fmt + "）");
            }
            if (string.IsNullOrEmpty(fmt)) {
                // Untagged files need at least two of these five keys: a file with name and port
                // scores 2 and loads, one with only rules scores 1 and is rejected.
                int score = 0;
                if (root != null) {
                    if (root["name"] != null) score++;
                    if (root["cpuIndex"] != null) score++;
                    if (root["port"] != null) score++;
                    if (root["watchItems"] != null) score++;
                    if (root["rules"] != null) score++;
                }
                if (score < 2) throw new InvalidDataException("不是可识别的 Modbus 项目文件（缺少 format 字段）");
            }

            // The file name without extension replaces a placeholder name, e.g. line3.mbproj
            // holding "Untitled" loads as "line3".
            Normalize(p, Path.GetFileNameWithoutExtension(path));
            return p;
        }

        public static void Save(PlcProject p, string path) {
            if (p == null) throw new ArgumentNullException("p");
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("路径为空", "path");

            // Normalize changes the caller's object in place; with no fallback name, a placeholder
            // name is kept unless it is empty.
            Normalize(p, null);
            p.Format = FormatTag;
            // Unlike Normalize, which only fixes values of 0 or less, this overwrites Version
            // unconditionally.
            p.Version = CurrentVersion;
            p.ModifiedAt = Stamp();

            string dir = Path.GetDirectoryName(path);
            // A bare file name gives an empty directory, so the file is written relative to the
            // current directory.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            string json = JsonConvert.SerializeObject(p, Formatting.Indented,
                new JsonSerializerSettings { ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver() });
            // Written as UTF-8 without a byte-order mark; Load reads with UTF-8, which accepts
            // either form.
            File.WriteAllText(path, json, new UTF8Encoding(false));
        }

        /// <summary>
        /// Repairs the project in place so every list and string is non-null and every numeric
        /// option is in range; a null project is ignored.
        /// </summary>
        public static void Normalize(PlcProject p, string fallbackName) {
            if (p == null) return;
            if (p.WatchItems == null) p.WatchItems = new List<WatchItem>();
            if (p.Rules == null) p.Rules = new List<SimRule>();
            if (p.RegisterTypes == null) p.RegisterTypes = new List<RegisterTypeEntry>();
            // Invalid entries are dropped rather than clamped: address 0..65535, data type 0..14,
            // length 1..512.
            p.RegisterTypes.RemoveAll(delegate(RegisterTypeEntry e) {
                return e == null || e.Address < 0 || e.Address > 65535 || (int)e.DataType < 0 || (int)e.DataType > (int)MbDataType.Binary
                    || e.Length < 1 || e.Length > 512;
            });
            // This runs after removal, so ri counts surviving entries only: Orders 0, 5, -1 become
            // 1, 5, 3. Duplicate orders are not resolved.
            for (int ri = 0; ri < p.RegisterTypes.Count; ri++) {
                if (p.RegisterTypes[ri].Order <= 0) p.RegisterTypes[ri].Order = ri + 1;
            }
            if (p.LogicSource == null) p.LogicSource = "";
            if (p.LadderJson == null) p.LadderJson = "";
            if (p.LogicScanMs <= 0 || p.LogicScanMs > 1000) p.LogicScanMs = 10;
            if (p.LogicMode != 0 && p.LogicMode != 1)
                p.LogicMode = 0;

            p.CpuIndex = 3;
            if (p.Port <= 0 || p.Port > 65535) p.Port = 502;
            if (string.IsNullOrEmpty(p.StringEncoding)) p.StringEncoding = McString.Default;
            // Casting to int catches enum values outside the four defined ones that JSON may still
            // carry.
            if ((int)p.WordOrder < 0 || (int)p.WordOrder > 3) p.WordOrder = MbWordOrder.ABCD;
            if (p.LinkMode < 0 || p.LinkMode > 2) p.LinkMode = 0;
            if (p.SerialPort == null) p.SerialPort = "";
            // Only non-positive rates are replaced; there is no upper bound.
            if (p.BaudRate <= 0) p.BaudRate = 9600;
            if (p.ServerNode < 1 || p.ServerNode > 247) p.ServerNode = 1;
            // The fallback replaces only placeholder names: Load passes the file name, and Save
            // passes null.
            if (!string.IsNullOrEmpty(fallbackName) && IsPlaceholderName(p.Name)) {
                p.Name = fallbackName;
            } else if (string.IsNullOrEmpty(p.Name)) {
                p.Name = "未命名项目";
            }
            if (string.IsNullOrEmpty(p.Description)) p.Description = "";
            if (string.IsNullOrEmpty(p.CreatedAt)) p.CreatedAt = Stamp();
            if (string.IsNullOrEmpty(p.ModifiedAt)) p.ModifiedAt = p.CreatedAt;
            // A version above CurrentVersion is left as read.
            if (p.Version <= 0) p.Version = CurrentVersion;
            p.Format = FormatTag;
        }

        /// <summary>Replace characters that are invalid in file names with '_'.</summary>
        public static string SafeFileName(string name) {
            // Null or empty names become the placeholder; others are trimmed, and each invalid
            // character is then replaced, e.g. "A/B:C" becomes "A_B_C".
            string n = string.IsNullOrEmpty(name) ? "未命名项目" : name.Trim();
            foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
            return n;
        }
    }
}
