/*
 * Carries one script diagnostic, a line number and a message, and formats it for display as the
 * line number, a colon and the message.
 */
using System.Collections.Concurrent;
using System.Windows.Forms;
using zenrelin.MbCore;

namespace zenrelin.ModbusSimulator
{
    internal sealed class LogicDiagnostic
    {
        public int Line;
        public LogicDiagnostic(int line, string message)
        {
            Line = line;
            Message = message;
        }

        public string Message;

        public override string ToString()
        {
            return "行 " + Line + " : " + Message;
        }
    }
}
