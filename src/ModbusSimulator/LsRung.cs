/*
 * Models one ladder rung as contact stages, branch spans and output coils, each coil tied to a
 * wire gap by its Gap number, plus a rightmost Out coil kept outside Chain. Nodes builds the
 * display order from Stages, Chain and Out, and the lookup and insert methods all rebuild it on
 * every call. The insert methods call EnsureGaps first so that Chain is sorted by gap, and
 * RemoveStage shifts gaps and span bounds so they keep pointing at the same stages.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Net.Sockets;
using Newtonsoft.Json;
using System.Runtime.InteropServices;


namespace zenrelin.ModbusSimulator
{
    // ---------------- LS ladder model ----------------
    internal sealed class LsRung
    {
        [JsonProperty("stages")] public List<LsStage> Stages;
        /// <summary>
        /// Span From and To are stage indices, shifted by RemoveStage.
        /// </summary>
        [JsonProperty("spans")] public List<LsSpan> Spans;
        // Outputs in the wires between box stages (the pass-through wire zones)
        [JsonProperty("chain")] public List<LsOutput> Chain;
        // Output on the right side of the last wire zone
        [JsonProperty("out")] public LsOutput Out;

        /// <summary>
        /// Make leaves Chain empty, so the rung starts with Out as its only coil.
        /// </summary>
        public LsRung() { Stages = new List<LsStage>(); Spans = new List<LsSpan>(); Chain = new List<LsOutput>(); Out = new LsOutput(); }

        public static LsRung Make(LsOutput o, params LsStage[] stages)
        {
            LsRung r = new LsRung();
            r.Stages.AddRange(stages);
            r.Out = o;
            return r;
        }

        public LsRung Clone()
        {
            LsRung r = new LsRung();
            foreach (LsStage st in Stages) r.Stages.Add(st.Clone());
            // Null Chain or Spans entries come back as fresh default objects rather than nulls.
            foreach (LsOutput o in Chain) r.Chain.Add(o == null ? new LsOutput() : o.Clone());
            foreach (LsSpan sp in Spans) r.Spans.Add(sp == null ? new LsSpan() : sp.Clone());
            r.Out = Out == null ? new LsOutput() : Out.Clone();
            return r;
        }

        public void EnsureGaps()
        {
            if (Stages == null) Stages = new List<LsStage>();
            if (Chain == null) Chain = new List<LsOutput>();
            int n = Stages.Count;
            // Gap g means the coil sits before stage g, and Gap n means after the last stage. Gaps
            // outside 0..n are clamped to n.
            foreach (LsOutput o in Chain) if (o != null && (o.Gap < 0 || o.Gap > n)) o.Gap = n;
            // keep Chain ordered by (non-decreasing) gap, preserving order within a gap
            for (int i = 1; i < Chain.Count; i++)
            {
                LsOutput key = Chain[i];
                int j = i - 1;
                // This is a stable insertion sort, so coils sharing a gap keep their relative
                // order.
                while (j >= 0 && Chain[j] != null && Chain[j].Gap > key.Gap) { Chain[j + 1] = Chain[j]; j--; }
                Chain[j + 1] = key;
            }
        }

        /// <summary>
        /// Reads a gap without changing the coil, treating out-of-range values as n just as
        /// EnsureGaps would.
        /// </summary>
        private int GapOf(LsOutput o) { int n = Stages == null ? 0 : Stages.Count; return (o != null && o.Gap >= 0 && o.Gap <= n) ? o.Gap : n; }

        // Display sequence: stages interleaved with wire outputs, ending at the right connection.
        public List<LsNode> Nodes()
        {
            List<LsNode> list = new List<LsNode>();
            int n = Stages == null ? 0 : Stages.Count;
            // Example: with two stages, coil A at gap 0 and coil B at gap 2, this gives A, S0, S1,
            // B, Out.
            for (int g = 0; g <= n; g++)
            {
                if (Chain != null)
                    for (int k = 0; k < Chain.Count; k++)
                    {
                        LsOutput o = Chain[k];
                        if (o != null && GapOf(o) == g) list.Add(new LsNode { Output = o });
                    }
                if (g < n && Stages[g] != null) list.Add(new LsNode { Stage = Stages[g], StageIndex = g });
            }
            list.Add(new LsNode { Output = Out ?? new LsOutput() });
            int idx = 0;
            // Only coils are numbered, so OutputIndex counts A=0, B=1, Out=2, which matches the
            // order from Outputs.
            foreach (LsNode nd in list) if (!nd.IsStage) nd.OutputIndex = idx++;
            return list;
        }

        // Output wires in display order, ending with the rightmost wire (Out).
        public List<LsOutput> Outputs()
        {
            List<LsOutput> outs = new List<LsOutput>();
            foreach (LsNode nd in Nodes()) if (!nd.IsStage) outs.Add(nd.Output);
            return outs;
        }

        /// <summary>
        /// Each of these lookups rebuilds the node list, and they match coils by reference.
        /// </summary>
        public int OutputCount { get { return Outputs().Count; } }

        public LsOutput OutputAt(int idx) { List<LsOutput> outs = Outputs(); return (idx >= 0 && idx < outs.Count) ? outs[idx] : null; }

        public int IndexOfOutput(LsOutput o) { List<LsOutput> outs = Outputs(); for (int i = 0; i < outs.Count; i++) if (ReferenceEquals(outs[i], o)) return i; return -1; }

        // index in the display sequence (stages have their own index space)
        public int NodeIndexOfOutput(LsOutput o) { List<LsNode> nodes = Nodes(); for (int i = 0; i < nodes.Count; i++) if (!nodes[i].IsStage && ReferenceEquals(nodes[i].Output, o)) return i; return -1; }
        public int NodeIndexOfStage(int s) { List<LsNode> nodes = Nodes(); for (int i = 0; i < nodes.Count; i++) if (nodes[i].IsStage && nodes[i].StageIndex == s) return i; return -1; }

        // Insert where the new part has been dropped (nodeIdx = display index of the spot it was dropped on; -1 = at the very left)
        public void InsertAfterNode(int nodeIdx, LsOutput add)
        {
            if (add == null) return;
            EnsureGaps();
            List<LsNode> nodes = Nodes();
            // The rule is to place the new coil right after the node it was dropped on, and -1
            // puts it first.
            if (nodeIdx < 0) { add.Gap = 0; Chain.Insert(0, add); return; }
            if (nodeIdx >= nodes.Count) nodeIdx = nodes.Count - 1;
            LsNode before = nodes[nodeIdx];
            // It takes the gap after the stage and goes before the first Chain entry with that gap
            // or higher. In the example, dropping on S0 gives gap 1, so the coil lands before B
            // and shows as A, S0, new, S1, B, Out.
            if (before.IsStage) { add.Gap = before.StageIndex + 1; int pos = Chain.Count; for (int k = 0; k < Chain.Count; k++) if (GapOf(Chain[k]) >= add.Gap) { pos = k; break; } Chain.Insert(pos, add); return; }
            int ci = Chain.IndexOf(before.Output);
            // The new coil copies the gap of the coil it was dropped on and goes right after it in
            // Chain.
            if (ci >= 0) { add.Gap = Chain[ci].Gap; Chain.Insert(ci + 1, add); return; }
            // The dropped-on spot is the right connection (Out): the old Out moves into the chain and the new part becomes Out.
            LsOutput prevOut = Out ?? new LsOutput();
            // After EnsureGaps, n is the highest gap, so appending keeps Chain sorted. Out is not
            // in Chain, so its -1 gap has no effect.
            prevOut.Gap = Stages.Count;
            Chain.Add(prevOut);
            add.Gap = -1; Out = add;
        }

        // Insert just before the given output wire (null = at the very left); the new part takes that spot and pushes the wire right.
        public void InsertBefore(LsOutput before, LsOutput add)
        {
            if (add == null) return;
            EnsureGaps();
            if (before == null) { add.Gap = 0; Chain.Insert(0, add); return; }
            // The new coil takes the gap of the target and goes in front of it.
            int ci = Chain.IndexOf(before);
            if (ci >= 0) { add.Gap = Chain[ci].Gap; Chain.Insert(ci, add); return; }
            add.Gap = Stages.Count; Chain.Add(add); // `before` is the right connection — append just left of it
        }

        public void InsertAt(int idx, LsOutput add)
        {
            if (add == null) return;
            List<LsNode> nodes = Nodes();
            int pos = -1, outputCount = 0;
            for (int i = 0; i < nodes.Count; i++)
                if (!nodes[i].IsStage) { if (outputCount == idx) { pos = i; break; } outputCount++; }
            // If idx is past the end, the coil goes after the node just left of Out. In the
            // example that is B. With only Out present, this gives -1, which means the far left.
            if (pos < 0) { InsertAfterNode(nodes.Count - 2, add); return; }
            InsertAfterNode(pos - 1, add);
        }

        // Remove a pass-through wire output (the rightmost wire is kept)
        public bool RemoveNode(int nodeIdx)
        {
            List<LsNode> nodes = Nodes();
            if (nodeIdx < 0 || nodeIdx >= nodes.Count) return false;
            LsNode nd = nodes[nodeIdx];
            if (nd.IsStage || nd.Output == null) return false;
            int ci = Chain.IndexOf(nd.Output);
            // Out is never in Chain, so asking to remove it returns false.
            if (ci < 0) return false;
            Chain.RemoveAt(ci);
            return true;
        }

        /// <summary>
        /// Coils that were at gap n, after the old last stage, now sit before the new stage.
        /// </summary>
        public void AddStage(LsStage st) { if (st == null) return; EnsureGaps(); Stages.Add(st); }

        public void RemoveStage(int idx)
        {
            EnsureGaps();
            if (idx < 0 || idx >= Stages.Count) return;
            Stages.RemoveAt(idx);
            // Coils in the removed stage's own gap keep it, so they now come before the stage that
            // followed.
            foreach (LsOutput o in Chain) if (o != null && o.Gap > idx) o.Gap--;
            // A span after the removed stage shifts left. A span containing the removed stage
            // loses one from its end.
            if (Spans != null) foreach (LsSpan s in Spans) if (s != null) { if (idx < s.From) { s.From--; s.To--; } else if (idx <= s.To) s.To--; }
        }

        /// <summary>
        /// The count of branch rows is never less than 1.
        /// </summary>
        public int MaxBranches() { int m = 1; foreach (LsStage st in Stages) if (st.Items.Count > m) m = st.Items.Count; return m; }
    }
}
