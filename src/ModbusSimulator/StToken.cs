/*
 * A lexical token records its kind, its text and its position as a line plus a start offset and
 * length, and the constructor sets all five fields in one call.
 */
namespace zenrelin.ModbusSimulator
{
    internal struct StToken
    {
        public StTokenKind Kind;
        public string Text;
        public int Line;
        public int Start;
        public int Length;
        public StToken(StTokenKind kind, string text, int line, int start, int length)
        {
            Kind = kind;
            Text = text;
            Line = line;
            Start = start;
            Length = length;
        }
    }
}
