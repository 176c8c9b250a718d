/*
 * Translates between logic variable types, their upper-case type names and register data types,
 * and converts values, held as doubles throughout, to and from text. Parse reads a number or
 * TRUE/FALSE in invariant culture. Format rounds and clamps to the type's range before printing,
 * while Display only rounds. Infer and Key work from an address: Infer picks BOOL or INT, and Key
 * builds a text key.
 */
using System;
using System.Globalization;
using zenrelin.MbCore;

namespace zenrelin.ModbusSimulator
{
    internal static class LogicTypes
    {
        /// <summary>
        /// Every number is written and read in invariant culture, so '.' is the decimal separator
        /// whatever the machine locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// UInt and Word both map to Word, so the data type alone cannot tell them apart; unknown
        /// values fall back to Bool.
        /// </summary>
        public static MbDataType ToDataType(LogicVarType t)
        {
            switch (t)
            {
                case LogicVarType.Bool: return MbDataType.Bool;
                case LogicVarType.Byte: return MbDataType.Byte;
                case LogicVarType.Word: return MbDataType.Word;
                case LogicVarType.Int: return MbDataType.Int;
                case LogicVarType.DInt: return MbDataType.DInt;
                case LogicVarType.Real: return MbDataType.Real;
                case LogicVarType.UInt: return MbDataType.Word;
                case LogicVarType.DWord: return MbDataType.DWord;
                case LogicVarType.LReal: return MbDataType.LReal;
                default: return MbDataType.Bool;
            }
        }

        public static string Name(LogicVarType t)
        {
            switch (t)
            {
                case LogicVarType.Bool: return "BOOL";
                case LogicVarType.Byte: return "BYTE";
                case LogicVarType.Word: return "WORD";
                case LogicVarType.Int: return "INT";
                case LogicVarType.DInt: return "DINT";
                case LogicVarType.Real: return "REAL";
                case LogicVarType.UInt: return "UINT";
                case LogicVarType.DWord: return "DWORD";
                case LogicVarType.LReal: return "LREAL";
                default: return "BOOL";
            }
        }

        /// <summary>
        /// Matching ignores case, and several names fold onto one type: SINT and USINT give Byte,
        /// while UDINT and LINT give DWord. Null, empty or unknown text returns false with t left
        /// as Bool.
        /// </summary>
        public static bool TryParse(string text, out LogicVarType t)
        {
            t = LogicVarType.Bool;
            if (string.IsNullOrEmpty(text)) return false;
            switch (text.ToUpperInvariant())
            {
                case "BOOL": t = LogicVarType.Bool; return true;
                case "BYTE": t = LogicVarType.Byte; return true;
                case "WORD": t = LogicVarType.Word; return true;
                case "INT":  t = LogicVarType.Int; return true;
                case "DINT": t = LogicVarType.DInt; return true;
                case "REAL": t = LogicVarType.Real; return true;
                case "SINT": t = LogicVarType.Byte; return true;
                case "USINT": t = LogicVarType.Byte; return true;
                case "UINT": t = LogicVarType.UInt; return true;
                case "UDINT": t = LogicVarType.DWord; return true;
                case "DWORD": t = LogicVarType.DWord; return true;
                case "LINT": t = LogicVarType.DWord; return true;
                case "LREAL": t = LogicVarType.LReal; return true;
                default: return false;
            }
        }

        /// <summary>
        /// A null address gives Int; a bit index of 0 or more, or a bit-device area, gives Bool.
        /// </summary>
        public static LogicVarType Infer(MbAddress a)
        {
            if (a == null) return LogicVarType.Int;
            if (a.BitIndex >= 0) return LogicVarType.Bool;
            if (PlcMemory.IsBitDevice(a.Area)) return LogicVarType.Bool;
            return LogicVarType.Int;
        }

        /// <summary>
        /// A must not be null. The key is area, byte offset and bit index joined by underscores,
        /// with -1 for no bit, so offset 10 bit 3 and offset 10 as a whole word give different
        /// keys.
        /// </summary>
        public static string Key(MbAddress a)
        {
            return a.Area.ToString("G", Inv) + "_" + a.ByteOffset.ToString(Inv) + "_" + (a.BitIndex >= 0 ? a.BitIndex.ToString(Inv) : "-1");
        }

        /// <summary>
        /// NaN and infinities become 0 first. Bool uses a 0.5 threshold, so 0.4 prints FALSE.
        /// Integer types round and clamp, so an Int of 40000.6 prints 32767 and a Byte of -3 prints
        /// 0.
        /// </summary>
        public static string Format(LogicVarType t, double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) v = 0;
            switch (t)
            {
                case LogicVarType.Bool: return v >= 0.5 ? "TRUE" : "FALSE";
                case LogicVarType.Real: return v.ToString("R", Inv);
                case LogicVarType.LReal: return v.ToString("R", Inv);
                case LogicVarType.UInt: return Clamp(v, 0, 65535).ToString(Inv);
                case LogicVarType.DWord: return Clamp(v, int.MinValue, 4294967295.0).ToString(Inv);
                case LogicVarType.Byte: return Clamp(v, 0, 255).ToString(Inv);
                case LogicVarType.Word: return Clamp(v, 0, 65535).ToString(Inv);
                case LogicVarType.Int: return Clamp(v, -32768, 32767).ToString(Inv);
                case LogicVarType.DInt: return Clamp(v, int.MinValue, int.MaxValue).ToString(Inv);
                default: return "0";
            }
        }

        /// <summary>
        /// Rounding comes before the range test: 255.4 rounds to 255 and passes, while 255.5 rounds
        /// to 256 and is cut back to 255.
        /// </summary>
        private static double Clamp(double v, double lo, double hi)
        {
            double n = Math.Round(v, MidpointRounding.AwayFromZero);
            if (n < lo) return lo;
            if (n > hi) return hi;
            return n;
        }

        /// <summary>
        /// Null, empty or unparseable text yields 0 rather than an error, so "1,5" reads as 0;
        /// signs and exponents such as "1e3" are accepted.
        /// </summary>
        public static double Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            if (string.Equals(text, "TRUE", StringComparison.OrdinalIgnoreCase)) return 1;
            if (string.Equals(text, "FALSE", StringComparison.OrdinalIgnoreCase)) return 0;
            double d;
            if (double.TryParse(text, NumberStyles.Float, Inv, out d)) return d;
            return 0;
        }

        /// <summary>
        /// Unlike Format, nothing is clamped and NaN is not replaced, so an Int holding 70000 shows
        /// 70000.
        /// </summary>
        public static string Display(LogicVarType t, double v)
        {
            if (t == LogicVarType.Bool) return v >= 0.5 ? "True" : "False";
            if (t == LogicVarType.Real || t == LogicVarType.LReal) return v.ToString("R", Inv);
            return Math.Round(v, MidpointRounding.AwayFromZero).ToString(Inv);
        }
    }
}
