/*
 * Keeps the version history as a static array of entries, each holding a version, a date, a title
 * and a list of items tagged with a kind string. The running version is taken from that array.
 * Items can be built only through their three factory methods, and Entry turns null arguments into
 * empty values, so readers never meet a null field. CurrentVersion and CurrentVersionText read
 * Entries[0], so the newest entry must stay first. BuildStamp reads the entry assembly's file
 * write time and caches the result.
 */
namespace zenrelin.ModbusSimulator
{
    using System;
    using System.IO;
    using System.Reflection;

    internal static class ChangeLog
    {
        internal sealed class Item
        {
            public readonly string Kind;
            public readonly string Text;

            private Item(string kind, string text)
            {
                Kind = kind;
                // A null text becomes an empty string, so display code can use Text without a null
                // check.
                Text = text ?? "";
            }

            public static Item New(string text) { return new Item(Strings.Get(65174), text); }
            public static Item Fix(string text) { return new Item(Strings.Get(49378), text); }
            public static Item Opt(string text) { return new Item(Strings.Get(49386), text); }
        }

        internal sealed class Entry
        {
            public readonly string Version;
            public readonly string Date;
            public readonly string Title;
            public readonly Item[] Items;

            /// <summary>
            /// The params array lets entries list their items inline; a null array becomes an empty
            /// array, so Items can always be enumerated.
            /// </summary>
            public Entry(string version, string date, string title, params Item[] items)
            {
                Version = version ?? "";
                Date = date ?? "";
                Title = title ?? "";
                Items = items ?? new Item[0];
            }
        }

        // 版本与更新说明 —— 升版本请改这里第一条即可。
        public static readonly Entry[] Entries = new Entry[]
        {
            new Entry("1.5.0", "2026年5月21日", "优化对单寄存器的收包解析逻辑，提升效率",
                Item.Fix("多个打开的窗口中，对一个 short/ushort/float 类型数据的位（bit）变化时，总会把它的关联位强制覆盖为上一次的值，使数据处于不合理状态。现已取消强制赋值，改为只读取用户操作后产生的新值。"),
                Item.Opt("寄存器位变化导致的强制赋值问题，只会在 [value | bit] 涉及的寄存器在收包或批量写入时被赋值后才发生；若没有写入，则位设置为 1/0 不会有强制赋值操作。")),

            new Entry(Strings.Get(11692), "2026年5月21日", Strings.Get(11706),
                Item.New(Strings.Get(11756)),
                Item.Opt(Strings.Get(11874)),
                Item.Opt(Strings.Get(11994)),
                Item.Opt(Strings.Get(12300)),
                Item.Opt(Strings.Get(12576)),
                Item.Opt(Strings.Get(12760)),
                Item.Opt(Strings.Get(12890)),
                Item.Opt(Strings.Get(13050))),

            new Entry(Strings.Get(13144), Strings.Get(13158), Strings.Get(13182),
                Item.New(Strings.Get(13222)),
                Item.New(Strings.Get(13324)),
                Item.New(Strings.Get(13572)),
                Item.New(Strings.Get(13754)),
                Item.Fix(Strings.Get(13872)),
                Item.Fix(Strings.Get(13954)),
                Item.Opt(Strings.Get(14040))),

            new Entry(Strings.Get(14112), Strings.Get(14126), Strings.Get(14148),
                Item.New(Strings.Get(14188)),
                Item.New(Strings.Get(14356)),
                Item.New(Strings.Get(14498)),
                Item.New(Strings.Get(14640)),
                Item.New(Strings.Get(14740)),
                Item.New(Strings.Get(14860)))
        };

        private static string _buildStamp;
        /// <summary>
        /// With no entries it falls back to a string looked up through Strings.Get; otherwise it
        /// returns the first entry's version, so reordering Entries changes the reported version.
        /// </summary>
        public static string CurrentVersion { get { return Entries.Length == 0 ? Strings.Get(11128) : Entries[0].Version; } }
        public static string CurrentVersionText { get { return Strings.Get(11142) + CurrentVersion; } }

        public static bool IsCurrent(Entry e)
        {
            // The comparison is ordinal, so "1.5.0" and "1.5.00" count as different versions; a
            // null entry is never current.
            return e != null && string.Equals(e.Version, CurrentVersion, StringComparison.Ordinal);
        }

        /// <summary>程序 EXE 最后修改时间。</summary>
        public static string BuildStamp
        {
            get
            {
                // A null field means the stamp has not been computed yet. Any failure caches an
                // empty string, so it is not retried.
                if (_buildStamp == null)
                {
                    try
                    {
                        // Either no entry assembly or an empty Location yields an empty stamp
                        // rather than an exception.
                        string p = (Assembly.GetEntryAssembly() == null) ? null : Assembly.GetEntryAssembly().Location;
                        _buildStamp = string.IsNullOrEmpty(p)
                            ? ""
                            : File.GetLastWriteTime(p).ToString(Strings.Get(11148));
                    }
                    catch { _buildStamp = ""; }
                }
                return _buildStamp;
            }
        }
    }
}
