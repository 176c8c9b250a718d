/*
 * Holds one watched address: the settings saved with the project (name, address text, data type,
 * length, encoding name, remark) and the in-memory display state marked JsonIgnore. Reparse turns
 * the address text into an MbAddress or an error message. Refresh reads the current value from
 * PlcMemory through MbValueCodec, moves the old value into PreviousValue and reports whether it
 * changed. After Address is edited, call Reparse before the next Refresh, because Refresh only
 * reparses while Parsed is null.
 */
using System;
using System.Text;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using zenrelin.MbCore;

namespace zenrelin.ModbusSimulator
{
    /// <summary>
    /// 单条监视记录。Name / Address / DataType 等保留给工程保存使用；
    /// Value / PreviousValue / ChangedAt / Parsed / Error 是纯内存状态，
    /// 每次刷新重新算，不进工程。
    /// </summary>
    public sealed class WatchItem
    {
        public string Name { get; set; }                  // 显示名 / 变量名

        public string Address { get; set; }               // 地址表达式

        public MbDataType DataType { get; set; }          // 数据类型（默认 Word）

        public int StringLength { get; set; }             // 字符/二进制长度（字节）

        public string StringEncodingName { get; set; }     // 字符串编码名，默认为空表示 ASCII

        public string Remark { get; set; }                // 备注

        [JsonIgnore]
        public string Value { get; set; }                 // 当前值（显示用，刷新时更新）

        [JsonIgnore]
        public string PreviousValue { get; set; }         // 上次值（用于变化着色）

        [JsonIgnore]
        public DateTime ChangedAt { get; set; }           // 最近一次值改变的时刻

        [JsonIgnore]
        public MbAddress Parsed { get; set; }             // 已解析的地址（可为 null，表示解析失败）

        [JsonIgnore]
        public string Error { get; set; }                 // 解析错误信息

        [MethodImpl(MethodImplOptions.NoInlining)]
        public WatchItem()
        {
            Name = "";
            Address = "";
            DataType = MbDataType.Word;
            // The 16-byte default applies to String, Binary and Hex, and a loaded setting without
            // this key keeps it.
            StringLength = 16;
            StringEncodingName = "";
            Remark = "";
            Value = "";
            PreviousValue = "";
        }

        /// <summary>地址表达式变化后重新解析，解析失败会保留错误信息。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Reparse()
        {
            string error;

            if (MbAddress.TryParse(Address, out var parsed, out error))
            {
                Parsed = parsed;
                Error = "";
            }
            else
            {
                Parsed = null;
                Error = error;
            }
        }

        /// <summary>
        /// 按当前地址和类型从寄存器表读出显示值；值与上次不同时返回 true。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Refresh(PlcMemory memory, bool stringPerRegister)
        {
            if (Parsed == null)
            {
                // An address that failed to parse is retried on each refresh, so Error stays
                // current.
                Reparse();
            }

            var value = Parsed == null
                ? "地址解析错误"
                : MbValueCodec.Read(memory, Parsed, DataType, StringLength, stringPerRegister, GetEncoding());

            PreviousValue = Value;
            Value = value;

            // A value that follows an empty one is not a change: "" to "12" returns false, while
            // "12" to "13" returns true and stamps ChangedAt with the local time.
            var changed = PreviousValue != value && !string.IsNullOrEmpty(PreviousValue);
            if (changed)
            {
                ChangedAt = DateTime.Now;
            }

            return changed;
        }

        /// <summary>监视项的字符串编码；空值表示 ASCII，保持旧工程兼容。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Encoding GetEncoding()
        {
            // An empty name selects MbValueCodec.StringEncoding, which GetEncodingLabel reports as
            // "ASCII"; any other name goes through ParseStringEncoding.
            return string.IsNullOrEmpty(StringEncodingName)
                ? MbValueCodec.StringEncoding
                : MbValueCodec.ParseStringEncoding(StringEncodingName);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetEncodingLabel()
        {
            // A named encoding is shown upper-cased, so "utf-8" becomes "UTF-8".
            return string.IsNullOrEmpty(StringEncodingName)
                ? "ASCII"
                : StringEncodingName.ToUpperInvariant();
        }
    }
}
