/*
 * Stand-in for the program's hidden string tables (Strings.Get, StringTable.Get, Ui.D,
 * ModbusStudioText.T and vJiGl01UUJfXfNWas3.DyyVDbaRvM1YfIq9il.KX0HrYNeb) and for the start hook
 * of the tool that hid them (cH8IXcwQY4Peh2qpAn), none of which are part of the sources. It decodes
 * nothing and holds none of the original text: each call returns a placeholder made from the
 * number it is given, so equal numbers give equal strings and different numbers different ones;
 * Ui.D gives an empty string.
 */
namespace zenrelin.ModbusSimulator
{
    internal static class Strings
    {
        internal static string Get(int id) { return "<" + id + ">"; }
    }

    internal static class StringTable
    {
        internal static string Get(int id) { return Strings.Get(id); }
    }

    static partial class Ui
    {
        public static string D(string key) { return ""; }
    }
}

namespace zenrelin.ModbusSimulator.vJiGl01UUJfXfNWas3
{
    internal static class DyyVDbaRvM1YfIq9il
    {
        internal static string KX0HrYNeb(int id) { return Strings.Get(id); }
    }

    internal static class ModbusStudioText
    {
        internal static string T(int id) { return Strings.Get(id); }
    }
}

namespace cH8IXcwQY4Peh2qpAn
{
    internal static class xrUtBVoaXtCT6B0w6a
    {
        /// <summary>Start hook of the hiding tool; nothing to set up here.</summary>
        internal static void qfnNSuJzHaWwt() { }
    }
}

namespace vJiGl01UUJfXfNWas3
{
    internal static class DyyVDbaRvM1YfIq9il
    {
        internal static string KX0HrYNeb(int id) { return zenrelin.ModbusSimulator.Strings.Get(id); }
    }
}
