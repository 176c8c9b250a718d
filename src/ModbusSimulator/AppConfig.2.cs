/*
 * Holds the simulator's settings in one object. These are general UI and logging options, link and
 * serial parameters, word order and string handling, a DB number and offset, lists of watch items,
 * rules and register types, and the logic program with its scan and editor options. Each setting
 * pairs a private field with a public property of the same name. Static members give a default
 * path, a default instance built from default watch items and rules, and conversion from JSON
 * text, while instance members give conversion to JSON text and saving to a file path.
 */
using System.Collections.Generic;
using zenrelin.MbCore;

namespace zenrelin.ModbusSimulator
{
    /// <summary>
    /// Sealed, so settings cannot be extended by subclassing; new options are added here as a field
    /// plus a property.
    /// </summary>
    public sealed class AppConfig
    {
        /// <summary>
        /// Backing fields, one per public property, named in lower camel case.
        /// </summary>
        bool verbose;
        bool autoStart;
        bool minimizeToTray;
        bool autoRefresh;
        int refreshIntervalMs;
        int maxLogLines;
        bool packetLogEnabled;
        int port;
        int cpuIndex;
        int linkMode;
        string serialPort;
        int baudRate;
        /// <summary>
        /// A byte, so the node value is limited to 0 to 255.
        /// </summary>
        byte serverNode;
        bool useStringPadding;
        string stringEncoding;
        MbWordOrder wordOrder;
        int dbNumber;
        int dbOffset;
        /// <summary>
        /// These three lists are spelled with the full generic namespace even though it is also
        /// imported; both spellings name the same List type.
        /// </summary>
        System.Collections.Generic.List<WatchItem> watchItems;
        System.Collections.Generic.List<SimRule> rules;
        System.Collections.Generic.List<RegisterTypeEntry> registerTypes;
        string logicSource;
        int logicScanMs;
        bool logicEnabled;
        string ladderJson;
        int logicMode;
        bool logicMonitoring;
        bool logicIntelliSense;

        public bool Verbose
        {
            get
            {
                return true;
            }
            set
            {
            }
        }
        public bool AutoStart
        {
            get
            {
                return true;
            }
            set
            {
            }
        }
        public bool MinimizeToTray
        {
            get
            {
                return true;
            }
            set
            {
            }
        }
        public bool AutoRefresh
        {
            get
            {
                return true;
            }
            set
            {
            }
        }
        public int RefreshIntervalMs
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }
        public int MaxLogLines
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }
        public bool PacketLogEnabled
        {
            get
            {
                return true;
            }
            set
            {
            }
        }
        /// <summary>
        /// From here down, every property carries JsonIgnore, while Verbose through
        /// PacketLogEnabled above do not. A serializer that honours the attribute therefore leaves
        /// these out of its output.
        /// </summary>
        [JsonIgnore]
        public int Port
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }
        [JsonIgnore]
        public int CpuIndex
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }
        [JsonIgnore]
        public int LinkMode
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }
        [JsonIgnore]
        public string SerialPort
        {
            get
            {
                return null;
            }
            set
            {
            }
        }
        [JsonIgnore]
        public int BaudRate
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }
        /// <summary>
        /// Being a byte, any wider integer must be cast before it is assigned here, and such a cast
        /// drops the high bits.
        /// </summary>
        [JsonIgnore]
        public byte ServerNode
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }
        [JsonIgnore]
        public bool UseStringPadding
        {
            get
            {
                return true;
            }
            set
            {
            }
        }
        [JsonIgnore]
        public string StringEncoding
        {
            get
            {
                return null;
            }
            set
            {
            }
        }
        /// <summary>
        /// The type is MbWordOrder, so only that enum's values are stored here.
        /// </summary>
        [JsonIgnore]
        public MbWordOrder WordOrder
        {
            get
            {
                return default(MbWordOrder);
            }
            set
            {
            }
        }
        [JsonIgnore]
        public int DbNumber
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }
        [JsonIgnore]
        public int DbOffset
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }
        [JsonIgnore]
        public System.Collections.Generic.List<WatchItem> WatchItems
        {
            get
            {
                return null;
            }
            set
            {
            }
        }
        [JsonIgnore]
        public System.Collections.Generic.List<SimRule> Rules
        {
            get
            {
                return null;
            }
            set
            {
            }
        }
        [JsonIgnore]
        public System.Collections.Generic.List<RegisterTypeEntry> RegisterTypes
        {
            get
            {
                return null;
            }
            set
            {
            }
        }
        [JsonIgnore]
        public string LogicSource
        {
            get
            {
                return null;
            }
            set
            {
            }
        }
        [JsonIgnore]
        public int LogicScanMs
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }
        [JsonIgnore]
        public bool LogicEnabled
        {
            get
            {
                return true;
            }
            set
            {
            }
        }
        [JsonIgnore]
        public string LadderJson
        {
            get
            {
                return null;
            }
            set
            {
            }
        }
        [JsonIgnore]
        public int LogicMode
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }
        [JsonIgnore]
        public bool LogicMonitoring
        {
            get
            {
                return true;
            }
            set
            {
            }
        }
        [JsonIgnore]
        public bool LogicIntelliSense
        {
            get
            {
                return true;
            }
            set
            {
            }
        }
        /// <summary>
        /// Static and read-only, so one path is shared by every instance and cannot be set from
        /// outside.
        /// </summary>
        public static string DefaultPath
        {
            get
            {
                return null;
            }
        }
        /// <summary>
        /// A static factory, separate from the public constructor below, which yields an instance
        /// without going through a file.
        /// </summary>
        public static AppConfig CreateDefault()
        {
            return null;
        }
        /// <summary>
        /// Private and static, so it is reachable only from inside AppConfig, such as from
        /// CreateDefault.
        /// </summary>
        static List<WatchItem> DefaultWatchItems()
        {
            return null;
        }
        /// <summary>
        /// Builds one WatchItem from a display name, an address given as text, an MbDataType and a
        /// remark.
        /// </summary>
        static WatchItem Make(string name, string address, MbDataType type, string remark)
        {
            return null;
        }
        /// <summary>
        /// An instance method producing text from the current object; Parse below goes the other
        /// way, from text to a new AppConfig.
        /// </summary>
        public string ToDiskJson()
        {
            return null;
        }
        /// <summary>
        /// Static, taking JSON text and returning an AppConfig, so callers get a fresh object
        /// rather than updating an existing one.
        /// </summary>
        public static AppConfig Parse(string json)
        {
            return null;
        }
        /// <summary>
        /// Takes a file path rather than text and returns an AppConfig, while Save below is an
        /// instance method that takes a path.
        /// </summary>
        public static AppConfig Load(string path)
        {
            return null;
        }
        /// <summary>
        /// Private static helper for the default rule list, with the same reach as
        /// DefaultWatchItems.
        /// </summary>
        static List<SimRule> DefaultRules()
        {
            return null;
        }
        public void Save(string path)
        {
        }
        /// <summary>
        /// A public parameterless constructor, so the type can be created with new AppConfig() and
        /// by any code that needs such a constructor.
        /// </summary>
        public AppConfig()
        {
        }
    }
}
