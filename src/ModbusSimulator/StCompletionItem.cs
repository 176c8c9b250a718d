/*
 * Carries one completion suggestion as plain public fields, which any caller can set or leave
 * null.
 */
namespace zenrelin.ModbusSimulator
{
    internal sealed class StCompletionItem
    {
        public string Display;
        public string Insert;
        public string Detail;
        public StCompletionKind Kind;
        public string[] Match;
        public int CaretOffset;
        /// <summary>
        /// Lists that render items through ToString show the Display text.
        /// </summary>
        public override string ToString() { return Display; }
    }
}
