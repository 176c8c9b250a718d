/*
 * Filters the address list for the contact picker, using a trimmed, case-insensitive keyword
 * matched against name, address or remark. Null entries are always dropped.
 */
using System;
using System.Collections.Generic;

namespace zenrelin.ModbusSimulator
{
    /// <summary>
    /// Filter for the ladder contact picker: case-insensitive substring over
    /// name/address/remark. Name-prefix hits come first, then other hits;
    /// each group keeps source order.
    /// </summary>
    internal static class LadderAddressFilter
    {
        public static List<WatchItem> Filter(List<WatchItem> src, string keyword)
        {
            var outList = new List<WatchItem>();
            if (src == null) return outList;
            string kw = (keyword ?? "").Trim();
            // A blank or null keyword returns every non-null item in source order.
            if (kw.Length == 0)
            {
                foreach (var x in src)
                    if (x != null) outList.Add(x);
                return outList;
            }

            var starts = new List<WatchItem>();
            var contains = new List<WatchItem>();
            foreach (var x in src)
            {
                if (x == null) continue;
                string name = x.Name ?? "";
                string addr = x.Address ?? "";
                string rem = x.Remark ?? "";
                bool hit = name.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0
                    || addr.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0
                    || rem.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0;
                if (!hit) continue;
                // A name-prefix match goes into the first group. Matches only in the address, the
                // remark or mid-name go into the second group, which is appended after it so
                // prefix hits appear first.
                if (name.StartsWith(kw, StringComparison.OrdinalIgnoreCase))
                    starts.Add(x);
                else
                    contains.Add(x);
            }
            starts.AddRange(contains);
            return starts;
        }
    }
}
