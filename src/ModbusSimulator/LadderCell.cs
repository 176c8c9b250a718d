/*
 * Defines the ladder cell: a contact kind with its reference text, defaulting to None and empty.
 */
namespace zenrelin.ModbusSimulator
{
    /// <summary>梯形图单元格。</summary>
    internal sealed class LadderCell
    {
        public LadderContactKind Kind;
        public string Ref;
        public LadderCell()
        {
            Kind = LadderContactKind.None;
            Ref = "";
        }
    }

}
