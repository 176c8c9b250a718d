/*
 * Holds one entry of the ST editor's completion list: the text shown, the text inserted, a detail
 * line, its kind, the prefixes it replaces and where the caret lands in the inserted text.
 */
namespace zenrelin.ModbusSimulator
{
    /// <summary>
    /// 智能感知完成项：用于 ST 编辑器代码补全弹出列表。
    /// </summary>
    internal sealed class StCompletionItem
    {
        /// <summary>列表显示文本（含注释）。</summary>
        public string Display;
        /// <summary>点击后插入的源码片段（光标结尾落于片段末，括号/引号由调用方附加）。</summary>
        public string Insert;
        /// <summary>说明摘要（显示在面板底部用于状态栏）。</summary>
        public string Detail;
        /// <summary>补全类型。</summary>
        public StCompletionKind Kind;
        /// <summary>补全时应当把哪些前缀替换为插入片段（用于精确去重）。</summary>
        public string[] Match;
        /// <summary>光标最终应处于 Insert 的哪个位置（从 0 起，-1 表示末尾）。</summary>
        public int CaretOffset;

        /// <summary>
        /// A variable with a non-empty Detail shows as Display, two spaces, an arrow and Detail,
        /// for example "x  → INT"; every other item shows Display alone.
        /// </summary>
        public override string ToString()
        {
            return (Kind == StCompletionKind.Variable && !string.IsNullOrEmpty(Detail))
                ? Display + "  → " + Detail
                : Display;
        }
    }
}
