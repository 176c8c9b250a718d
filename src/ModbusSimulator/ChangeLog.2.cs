/*
 * Holds the built-in release history as a newest-first array of entries, each with a version,
 * date, title and tagged change items, and works out the running version from it. The version
 * lookup tries the assembly's informational version first, then a Version.txt beside the
 * executable, then the top entry. The display text, the current-entry check and the cached build
 * stamp all build on that lookup.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace zenrelin.ModbusSimulator
{
    /// <summary>
    /// 维护记录：按倒序组织的功能 / 修复条目，随程序打包进 exe。
    ///
    /// 只有「集成状态」真正改变了用户看得到的行为时，才应该在 Entries 开头追加一条；
    /// 纯设计稿（未集成的 _locbase/ 设计语料）不写进来 —— 那只是未来版本的候选，
    /// 不是事实。
    ///
    /// 当前版本以程序集版本为准（AssemblyInformationalVersion），
    /// Entries[0] 的版本号必须与之一致，否则「标记当前版本」会把用户永久卡在过时版本上。
    /// </summary>
    internal static class ChangeLog
    {
        /// <summary>
        /// One change line. The constructor is private, so items come only from the three
        /// factories, and each factory fixes Kind to one of the three category labels.
        /// </summary>
        internal sealed class Item
        {
            public readonly string Kind;   // "新增" | "修复" | "优化"
            public readonly string Text;
            Item(string kind, string text) { Kind = kind; Text = text; }
            public static Item New(string text) { return new Item("新增", text); }
            public static Item Fix(string text) { return new Item("修复", text); }
            public static Item Opt(string text) { return new Item("优化", text); }
        }

        /// <summary>
        /// One release. Items keeps the array the caller passed in; it is not copied.
        /// </summary>
        internal sealed class Entry
        {
            public readonly string Version;
            public readonly string Date;
            public readonly string Title;
            public readonly Item[] Items;
            public Entry(string version, string date, string title, params Item[] items)
            {
                Version = version; Date = date; Title = title; Items = items;
            }
        }

        // 按时间倒序；Entries[0] 是最新版。
        public static readonly Entry[] Entries = new Entry[]
        {
            new Entry("0.1.1", "2026-08-09", "主题重做与状态灯收尾", new Item[] {
                Item.New("主题重做：浅色=浅罐装果酒（淡紫纱底、烟青二度、胭脂 3px atom），深色=深色果酒 tasting mode（藏青底、亮柠檬边、品牌荧光绿）；底顶栏前景改走 Atom.Plum，浅色下图标、快捷键、设备卡强调边均不再沉进紫底"),
                Item.New("侧栏与底部状态栏改为 token 化：新增 Atom.Rail / RailActiveSurface / RailActive / StatusBarSurface / HudSoftBorder 五个 token，切换主题自动重取色"),
                Item.New("狭屏下侧栏标题区自动退化为单行「dordatia」，不再纵向重叠"),
                Item.New("状态灯构件 StatusLight：控件 Paint 自绘 + Timer 运行时替换色块，shade 色随主题重取；运行中呼吸、空闲定速闪烁、停止常亮"),
                Item.Fix("顶栏图标「✎ 编辑」「▶▶ 发数 (F7)」在浅紫底上清晰可辨；芯片三态（运行中/空闲/停止）与「地址 0 起」编号制标注可见"),
                Item.Fix("浅色主题下预设快捷键行文字过淡几乎看不见：由前景 token（Plum）染色，不再依赖只在深色底有可读性的 Atom.Acid"),
                Item.Opt("状态栏移除手写 ToolTip（连接信息并入标签文字）；「在线」加绿灯，「冻结」加蓝灯"),
            }),

            new Entry("0.1.0", "2026-08-09", "基线 · 软件预发布体系建立", new Item[] {
                Item.New("原生 .mbproj 工程格式（XML，双引擎 XmlSerializer/DataContractSerializer 回退）"),
                Item.New("发版审查清单、git pre-push 钩子（仓库规则）"),
                Item.New("启动即同步日志显示、UDP 非阻塞发送"),
                Item.New("程序启动即显示的发数目标（PLC IP · 从 · 端口 · <关闭>）"),
                Item.New("切换工程不再误报「设备配置已更新」"),
                Item.New("连接断开时自动收束发数状态；工程默认 IP / 名称跟随本机"),
            }),
        };

        /// <summary>当前版本号 —— 以程序集的 InformationalVersion 为准，
        /// 没有则退回构建脚本写入的 Version.txt。</summary>
        public static string CurrentVersion
        {
            // Nothing is cached here, so every read queries the assembly and checks the file
            // again. Each failure is swallowed and the next source is tried, so the result is
            // never null; it is empty only when all three sources fail and Entries is empty.
            get
            {
                try
                {
                    var attrs = (AssemblyInformationalVersionAttribute[])
                        typeof(ChangeLog).Assembly.GetCustomAttributes(
                            typeof(AssemblyInformationalVersionAttribute), false);
                    // An attribute that exists but holds an empty string counts as missing.
                    if (attrs.Length > 0 && !string.IsNullOrEmpty(attrs[0].InformationalVersion))
                        return attrs[0].InformationalVersion;
                }
                catch { }
                try
                {
                    string vf = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Version.txt");
                    if (File.Exists(vf))
                    {
                        // The text is trimmed so that a trailing newline in the file does not end
                        // up in the version. A file with only whitespace falls through to the top
                        // entry.
                        string v = File.ReadAllText(vf).Trim();
                        if (v.Length > 0) return v;
                    }
                }
                catch { }
                return Entries.Length > 0 ? Entries[0].Version : "";
            }
        }

        /// <summary>当前版本字符串形如 "1.0.0 · 2026-08-09"；构建时无法确定则退化为条目表顶。</summary>
        public static string CurrentVersionText
        {
            get
            {
                string v = CurrentVersion;
                // An empty result or the marker dev gives the development label. Any other value,
                // such as 0.1.1, gives 0.1.1 · followed by a date, and that date always comes from
                // Entries[0].
                if (!string.IsNullOrEmpty(v) && v != "dev")
                    return v + " · " + Entries[0].Date;
                return "开发版";
            }
        }

        /// <summary>判断一条记录是否描述的就是当前版本（用于高亮标记）。</summary>
        public static bool IsCurrent(Entry e)
        {
            // This is plain string equality with CurrentVersion. A null entry, or any difference
            // in spelling, leaves the entry unmarked.
            return e != null && e.Version == CurrentVersion;
        }

        // 编译时种下的构建时间戳（1.0.0 · yyyy-MM-dd HH:mm）。标题栏与托盘菜单摘要都显示它，
        // 方便肉眼判断「这台机器上跑的是不是最新构建」。
        static string _buildStamp;
        /// <summary>
        /// The value is computed on the first read and cached for the life of the process. Once it
        /// is set, even to an empty string, later reads return it without touching the assembly
        /// again.
        /// </summary>
        public static string BuildStamp
        {
            get
            {
                if (_buildStamp != null) return _buildStamp;
                try
                {
                    var attrs = (AssemblyInformationalVersionAttribute[])
                        typeof(ChangeLog).Assembly.GetCustomAttributes(
                            typeof(AssemblyInformationalVersionAttribute), false);
                    if (attrs.Length > 0 && !string.IsNullOrEmpty(attrs[0].InformationalVersion))
                        _buildStamp = attrs[0].InformationalVersion;
                }
                catch { }
                // Without a usable attribute, this takes the whole CurrentVersion chain:
                // Version.txt, then the top entry.
                if (string.IsNullOrEmpty(_buildStamp))
                    _buildStamp = CurrentVersion;
                return _buildStamp;
            }
        }
    }
}
