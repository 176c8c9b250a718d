/*
 * Holds one ladder rung as a row-major grid of contacts plus a list of shared series contacts and
 * a coil reference, keeps per-row branch data (RowFrom, RowDir) aligned with the grid through
 * every row and column edit, and collects rungs into a program that round-trips through JSON.
 * Normalize repairs sizes and nulls after loading or after direct field edits. Compact drops empty
 * rows and columns. The compiler normalizes and compacts the caller's program in place, then turns
 * each rung into one logic statement: contacts in a row are ANDed, rows are ORed, and shared
 * contacts are ANDed after that.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace zenrelin.ModbusSimulator
{
    /// <summary>
    /// One rung of the ladder diagram: a grid of contacts (Rows x Cols) whose rows are
    /// wired in parallel, followed by optional common contacts in series and a coil.
    /// Per row, RowFrom holds the column a branch comes from (-1 = from the left rail)
    /// and RowDir its direction (+1 = from above, -1 = from below).
    /// </summary>
    internal sealed class LadderRung
    {
        /// <summary>
        /// Cells is row-major with index row * Cols + col, so its length must equal Rows * Cols;
        /// assigning Rows or Cols directly leaves it mismatched until Normalize runs.
        /// </summary>
        public int Rows = 3;
        public int Cols = 4;               // Main columns (logic part)
        public LadderCell[] Cells = new LadderCell[0];

        // Common part (separate columns on right, before final coil).
        public LadderCell[] Common = new LadderCell[0];

        /// <summary>
        /// Both arrays hold one entry per row; Normalize and every row operation rebuild them so
        /// their length matches Rows.
        /// </summary>
        public int[] RowFrom;
        public int[] RowDir;

        public string CoilRef = "";               // inline var ref, may be "" = no coil
        public LadderCoilKind CoilKind;

        public LadderRung()
        {
            // A new rung comes out as a 3 x 4 grid of empty cells, with RowFrom all -1 and RowDir
            // all 1.
            Normalize();
        }

        public LadderCell At(int row, int col)
        {
            // There is no bounds check, so out-of-range coordinates throw or, for a column past
            // Cols, land on the next row's cell.
            return Cells[row * Cols + col];
        }

        public void Normalize()
        {
            if (Rows <= 0) Rows = 3;
            if (Cols <= 0) Cols = 4;
            // On a size mismatch, cells are kept by flat index rather than by (row, col). For
            // example, 3 x 4 shrunk to Rows = 2 keeps the first 8 cells, which are rows 0 and 1
            // intact, but changing Cols this way reflows contacts into other columns.
            if (Cells == null || Cells.Length != Rows * Cols)
            {
                var old = Cells ?? new LadderCell[0];
                Cells = new LadderCell[Rows * Cols];
                for (int i = 0; i < Cells.Length; i++)
                {
                    Cells[i] = (i < old.Length && old[i] != null) ? old[i] : new LadderCell();
                    if (Cells[i].Ref == null) Cells[i].Ref = "";
                }
            }
            else
            {
                for (int i = 0; i < Cells.Length; i++)
                {
                    if (Cells[i] == null) Cells[i] = new LadderCell();
                    if (Cells[i].Ref == null) Cells[i].Ref = "";
                }
            }
            if (CoilRef == null) CoilRef = "";
            if (Common == null) Common = new LadderCell[0];
            for (int i = 0; i < Common.Length; i++)
            {
                if (Common[i] == null) { Common[i] = new LadderCell(); }
                if (Common[i].Ref == null) Common[i].Ref = "";
            }
            // New rows default to -1, meaning fed from the left rail, and existing values are
            // copied by index.
            if (RowFrom == null || RowFrom.Length != Rows)
            {
                var oldRf = RowFrom;
                RowFrom = new int[Rows];
                for (int r = 0; r < Rows; r++)
                    RowFrom[r] = (oldRf != null && r < oldRf.Length) ? oldRf[r] : -1;
            }
            // When the array is resized, a copied direction of 0 is replaced with 1 (from above),
            // but an existing array of the correct length is left as is.
            if (RowDir == null || RowDir.Length != Rows)
            {
                var oldRd = RowDir;
                RowDir = new int[Rows];
                for (int r = 0; r < Rows; r++)
                    RowDir[r] = (oldRd != null && r < oldRd.Length && oldRd[r] != 0) ? oldRd[r] : 1;
            }
        }

        // ---- Common columns ----
        /// <summary>Total columns to render: main Cols + Common.Length.</summary>
        public int TotalCols { get { return Cols + Common.Length; } }

        /// <summary>Number of main columns up to the last one holding an element. Returns 1 for empty.</summary>
        public int UsedCols()
        {
            // Scans every row and records the highest occupied column plus one. For example, a
            // lone contact at column 2 gives 3.
            int last = 0;
            for (int r = 0; r < Rows; r++)
                for (int c = 0; c < Cols; c++)
                {
                    var cell = Cells[r * Cols + c];
                    if (cell != null && cell.Kind != LadderContactKind.None && c + 1 > last)
                        last = c + 1;
                }
            if (last <= 0) return 1;
            return last;
        }

        public LadderCell AtCommon(int idx) { return Common[idx]; }

        /// <summary>Insert a new empty Common column at position at. Returns false if out of range.</summary>
        public bool InsertCommon(int at)
        {
            // at may equal Common.Length, which appends at the end.
            if (at < 0 || at > Common.Length) return false;
            var list = new System.Collections.Generic.List<LadderCell>(Common);
            list.Insert(at, new LadderCell());
            Common = list.ToArray();
            return true;
        }

        /// <summary>Delete Common column at idx, only if it is empty. Returns false otherwise.</summary>
        public bool DeleteCommon(int at)
        {
            if (at < 0 || at >= Common.Length) return false;
            // Only an empty shared slot can be removed, so deleting never discards a contact.
            if (!IsCommonEmpty(at)) return false;
            var list = new System.Collections.Generic.List<LadderCell>(Common);
            list.RemoveAt(at);
            Common = list.ToArray();
            return true;
        }

        /// <summary>True if Common column at idx has no element.</summary>
        public bool IsCommonEmpty(int at)
        {
            if (at < 0 || at >= Common.Length) return true;
            var c = Common[at];
            return c == null || c.Kind == LadderContactKind.None;
        }

        // ---- Column / row ops ----

        /// <summary>Insert a new empty column at position atCol (0..Cols). Returns false if out of range.</summary>
        public bool InsertColumn(int atCol)
        {
            // Every row is rebuilt with an empty cell at atCol and later cells shifted right,
            // because the flat index depends on Cols.
            if (atCol < 0 || atCol > Cols) return false;
            int oldCols = Cols;
            var old = Cells;
            Cols++;
            Cells = new LadderCell[Rows * Cols];
            for (int r = 0; r < Rows; r++)
            {
                for (int c = 0; c < Cols; c++)
                {
                    LadderCell src;
                    if (c < atCol) src = old[r * oldCols + c];
                    else if (c == atCol) src = new LadderCell();
                    else src = old[r * oldCols + (c - 1)];
                    Cells[r * Cols + c] = src ?? new LadderCell();
                }
            }
            // Keep RowFrom column indices in sync.
            if (RowFrom != null && RowFrom.Length == Rows)
            {
                // Branch sources at or right of the insertion point shift by one. For example,
                // with atCol = 2, RowFrom 2 becomes 3 and RowFrom 1 stays 1.
                for (int r = 0; r < RowFrom.Length; r++) if (RowFrom[r] >= atCol) RowFrom[r]++;
            }
            return true;
        }

        /// <summary>Delete column at atCol. Only deletes if that whole column is empty (no element anywhere). Returns false otherwise or if it would make Cols < 1.</summary>
        public bool DeleteColumn(int atCol)
        {
            // At least one column is always kept, and the column must hold no contact in any row.
            if (Cols <= 1 || atCol < 0 || atCol >= Cols) return false;
            if (!IsColumnEmpty(atCol)) return false;
            int oldCols = Cols;
            var old = Cells;
            Cols--;
            Cells = new LadderCell[Rows * Cols];
            for (int r = 0; r < Rows; r++)
                for (int c = 0; c < Cols; c++)
                    Cells[r * Cols + c] = ((c < atCol ? old[r * oldCols + c] : old[r * oldCols + (c + 1)]) ?? new LadderCell());
            if (RowFrom != null && RowFrom.Length == Rows)
            {
                for (int r = 0; r < RowFrom.Length; r++)
                {
                    // A row branching from the deleted column falls back to the left rail, and
                    // sources to its right move left by one.
                    if (RowFrom[r] == atCol) RowFrom[r] = -1;
                    else if (RowFrom[r] > atCol) RowFrom[r]--;
                }
            }
            return true;
        }

        /// <summary>Insert a new completely empty blank row at position atRow (0..Rows). Old row indices and RowFrom keep their own values onto subsequent rows.</summary>
        public bool InsertRow(int atRow)
        {
            // Cols is unchanged here, so both old and new rows use the same stride.
            if (atRow < 0 || atRow > Rows) return false;
            int oldRows = Rows;
            var old = Cells;
            Rows++;
            Cells = new LadderCell[Rows * Cols];
            for (int r = 0; r < Rows; r++)
            {
                for (int c = 0; c < Cols; c++)
                {
                    LadderCell src;
                    if (r < atRow) src = old[r * Cols + c];
                    else if (r == atRow) src = new LadderCell();
                    else src = old[(r - 1) * Cols + c];
                    Cells[r * Cols + c] = src ?? new LadderCell();
                }
            }
            // New row uses "from left" by default.
            var list = new System.Collections.Generic.List<int>();
            for (int i = 0; i < oldRows; i++) list.Add(RowFrom != null && i < RowFrom.Length ? RowFrom[i] : -1);
            // Existing rows keep their own RowFrom and RowDir entries, which move down with them.
            // The new row gets -1 (left rail) and direction 1.
            list.Insert(Math.Min(Math.Max(atRow, 0), list.Count), -1);
            RowFrom = list.ToArray();
            var listD = new System.Collections.Generic.List<int>();
            for (int i = 0; i < oldRows; i++) listD.Add(RowDir != null && i < RowDir.Length ? RowDir[i] : 1);
            listD.Insert(Math.Min(Math.Max(atRow, 0), listD.Count), 1);
            RowDir = listD.ToArray();
            return true;
        }

        /// <summary>Delete row at atRow. Only deletes if that whole row is empty. Returns false otherwise or if it would make Rows < 1.</summary>
        public bool DeleteRow(int atRow)
        {
            // At least one row is always kept, and only a row with no contacts can be removed.
            if (Rows <= 1 || atRow < 0 || atRow >= Rows) return false;
            if (!IsRowEmpty(atRow)) return false;
            int oldRows = Rows;
            var old = Cells;
            Rows--;
            Cells = new LadderCell[Rows * Cols];
            for (int r = 0; r < Rows; r++)
                for (int c = 0; c < Cols; c++)
                    Cells[r * Cols + c] = ((r < atRow ? old[r * Cols + c] : old[(r + 1) * Cols + c]) ?? new LadderCell());
            var list = new System.Collections.Generic.List<int>();
            // The removed row's RowFrom and RowDir entries are dropped, and the other rows keep
            // their values. Column indices are not adjusted because columns do not move.
            for (int i = 0; i < oldRows; i++) if (i != atRow) list.Add(RowFrom != null && i < RowFrom.Length ? RowFrom[i] : -1);
            RowFrom = list.ToArray();
            var listD = new System.Collections.Generic.List<int>();
            for (int i = 0; i < oldRows; i++) if (i != atRow) listD.Add(RowDir != null && i < RowDir.Length ? RowDir[i] : 1);
            RowDir = listD.ToArray();
            return true;
        }

        public bool IsColumnEmpty(int col)
        {
            for (int r = 0; r < Rows; r++)
            {
                var c = Cells[r * Cols + col];
                if (c != null && c.Kind != LadderContactKind.None) return false;
            }
            return true;
        }

        public bool IsRowEmpty(int row)
        {
            for (int c = 0; c < Cols; c++)
            {
                var x = Cells[row * Cols + c];
                if (x != null && x.Kind != LadderContactKind.None) return false;
            }
            return true;
        }

        /// <summary>Compact: remove empty rows/columns, but only where a row/column is fully empty AND not used as a branch source.</summary>
        public bool Compact()
        {
            var keepRow = new System.Collections.Generic.List<int>();
            for (int r = 0; r < Rows; r++)
            {
                // A row stays if it holds a contact or branches from a column (RowFrom >= 0), even
                // when it is empty.
                bool used = (RowFrom != null && r < RowFrom.Length && RowFrom[r] >= 0);
                if (!IsRowEmpty(r) || used) keepRow.Add(r);
            }
            // -1 stands for a placeholder row, so a rung with nothing left still compacts to at
            // least one row.
            if (keepRow.Count == 0) keepRow.Add(-1);
            var keepCol = new System.Collections.Generic.List<int>();
            for (int c = 0; c < Cols; c++)
            {
                bool used = false;
                // Columns are judged only by contacts in kept rows; being a RowFrom target does
                // not keep a column.
                for (int k = 0; k < keepRow.Count && !used; k++)
                {
                    int r = keepRow[k];
                    if (r < 0) continue;
                    var x = Cells[r * Cols + c];
                    if (x != null && x.Kind != LadderContactKind.None) used = true;
                }
                if (used) keepCol.Add(c);
            }
            if (keepCol.Count == 0) keepCol.Add(-1);

            // Returns false, leaving the rung untouched, when the kept indices are exactly
            // 0..Rows-1 and 0..Cols-1.
            bool same = (keepRow.Count == Rows && keepCol.Count == Cols);
            if (same)
            {
                for (int i = 0; i < Rows && same; i++) if (keepRow[i] != i) same = false;
                for (int j = 0; j < Cols && same; j++) if (keepCol[j] != j) same = false;
            }
            if (same) return false;

            var newCells = new LadderCell[keepRow.Count * keepCol.Count];
            for (int i = 0; i < keepRow.Count; i++)
                for (int j = 0; j < keepCol.Count; j++)
                {
                    int r = keepRow[i], c = keepCol[j];
                    // Placeholder indices (-1) yield fresh empty cells, so an all-empty rung
                    // becomes a 1 x 1 empty grid.
                    newCells[i * keepCol.Count + j] = ((r >= 0 && c >= 0) ? Cells[r * Cols + c] : null) ?? new LadderCell();
                }
            Rows = keepRow.Count;
            Cols = keepCol.Count;
            Cells = newCells;

            // Remap RowFrom: each kept row's "from col" onto the new column indices.
            var newRowFrom = new System.Collections.Generic.List<int>();
            foreach (int origRow in keepRow)
            {
                if (origRow < 0) { newRowFrom.Add(-1); continue; }
                int oldFrom = (RowFrom != null && origRow < RowFrom.Length) ? RowFrom[origRow] : -1;
                if (oldFrom < 0) { newRowFrom.Add(-1); continue; }
                // new index of column oldFrom, or the number of kept columns before it if dropped
                int mapped = -1;
                int lastNewIdx = 0;
                bool foundExact = false;
                for (int j = 0; j < keepCol.Count; j++)
                {
                    int origCol = keepCol[j];
                    if (origCol < 0) continue;
                    if (origCol == oldFrom) { mapped = lastNewIdx; foundExact = true; break; }
                    if (origCol < oldFrom) lastNewIdx++;
                }
                if (!foundExact) mapped = lastNewIdx;
                // The source is clamped to the last kept column when every kept column lies before
                // a dropped source.
                if (mapped >= keepCol.Count) mapped = keepCol.Count - 1;
                newRowFrom.Add(mapped);
            }
            RowFrom = newRowFrom.ToArray();
            var newRowDir = new System.Collections.Generic.List<int>();
            foreach (int origRow in keepRow) newRowDir.Add(origRow >= 0 && RowDir != null && origRow < RowDir.Length ? RowDir[origRow] : 1);
            RowDir = newRowDir.ToArray();
            return true;
        }
    }

    /// <summary>Whole ladder diagram = list of rungs, executed in order.</summary>
    internal sealed class LadderProgram
    {
        public List<LadderRung> Rungs = new List<LadderRung>();

        public void Normalize()
        {
            // Null lists, rungs and cells from deserialization are repaired here.
            if (Rungs == null) Rungs = new List<LadderRung>();
            foreach (var rung in Rungs) rung.Normalize();
        }

        /// <summary>Compact all rungs (see LadderRung.Compact). Returns true if something changed.</summary>
        public bool Compact()
        {
            if (Rungs == null) return false;
            bool changed = false;
            // Every rung is compacted, with no early exit, even after one reports a change.
            foreach (var rung in Rungs) if (rung.Compact()) changed = true;
            return changed;
        }

        public string ToJson()
        {
            // Serializes the public fields, including the rung grids and per-row arrays, with
            // Json.NET.
            return JsonConvert.SerializeObject(this);
        }

        public static LadderProgram FromJson(string json)
        {
            // Empty input, a null result or any deserialization exception all yield the sample
            // program instead of an error, so a load never throws here.
            if (string.IsNullOrEmpty(json)) return CreateSample();
            try
            {
                var p = JsonConvert.DeserializeObject<LadderProgram>(json);
                if (p == null) return CreateSample();
                p.Normalize();
                return p;
            }
            catch { return CreateSample(); }
        }

        public static LadderProgram CreateSample()
        {
            var p = new LadderProgram();
            var r = new LadderRung();
            // Rows is set after the constructor built a 3 x 4 array, so Cells stays 12 long until
            // Normalize trims it to the first 8. At(1, 0) is index 4, which survives that trim.
            r.Rows = 2;
            r.At(0, 0).Kind = LadderContactKind.NormallyOpen; r.At(0, 0).Ref = "R100";
            r.At(1, 0).Kind = LadderContactKind.NormallyOpen; r.At(1, 0).Ref = "R110";
            r.InsertCommon(0);
            r.AtCommon(0).Kind = LadderContactKind.NormallyClosed; r.AtCommon(0).Ref = "R120";
            r.CoilRef = "R110";
            r.CoilKind = LadderCoilKind.Coil;
            p.Rungs.Add(r);
            return p;
        }
    }

    /// <summary>
    /// Compiles a LadderProgram into a LogicProgram.
    /// Each rung becomes one statement storing into its coil var. Normally-closed contact
    /// is a negated probe of the var expression. Every contact is wrapped in a probe so
    /// its power state can be shown.
    /// </summary>
    internal static class LadderCompiler
    {
        public static LogicCompileResult Compile(LadderProgram source, List<LogicVar> externalVars, bool compact = true)
        {
            var result = new LogicCompileResult();
            var program = new LogicProgram();
            var varByKey = new Dictionary<string, LogicVar>(StringComparer.OrdinalIgnoreCase);
            // The work program is the caller's own object, so Normalize and Compact below change
            // the source passed in.
            LadderProgram work = source ?? new LadderProgram();
            work.Normalize();
            if (compact) work.Compact();
            program.Source = "(梯形图)";
            var ev = externalVars ?? new List<LogicVar>();

            for (int rungIdx = 0; rungIdx < work.Rungs.Count; rungIdx++)
            {
                var rung = work.Rungs[rungIdx];
                // Diagnostics and statements are tagged with the 1-based rung position after
                // compaction.
                int line = rungIdx + 1;

                // ---- 逻辑区: contacts in a row in series, rows in parallel ----
                var rowExprs = new List<LogicExpr>();
                for (int rr = 0; rr < rung.Rows; rr++)
                {
                    LogicExpr acc = null;
                    for (int c = 0; c < rung.Cols; c++)
                    {
                        var cell = rung.At(rr, c);
                        // Empty cells and contacts without a reference are skipped silently. An
                        // unresolved reference adds an error and is left out of the expression, so
                        // compiling goes on to report further problems.
                        if (cell.Kind == LadderContactKind.None || string.IsNullOrEmpty(cell.Ref)) continue;
                        var v = ExternalVars.ResolveStrict(ev, cell.Ref);
                        if (v == null)
                        {
                            result.Errors.Add(new LogicDiagnostic(line, "找不到变量: " + cell.Ref));
                            continue;
                        }
                        // Each variable is added to program.Vars once, keyed case-insensitively,
                        // even when several contacts use it.
                        if (!varByKey.ContainsKey(v.Key)) { varByKey[v.Key] = v; program.Vars.Add(v); }
                        // The probe key is "rung:row:col" in the compacted grid, so it may differ
                        // from the coordinates seen before compaction.
                        var probeKey = line + ":" + rr + ":" + c;
                        LogicExpr contact = new ProbeExpr
                        {
                            Key = probeKey,
                            Operand = new VarExpr { Var = v, Line = line },
                            Negated = cell.Kind == LadderContactKind.NormallyClosed,
                            Line = line
                        };
                        // EvaluateBoth is set on every AND and OR, presumably so all probes along
                        // a row report their power state.
                        acc = acc == null ? contact : (LogicExpr)new BinaryExpr
                        {
                            Op = "And", Left = acc, Right = contact, EvaluateBoth = true, Line = line
                        };
                    }
                    if (acc != null) rowExprs.Add(acc);
                }
                LogicExpr mainCond = null;
                foreach (var e in rowExprs)
                {
                    mainCond = mainCond == null ? e : (LogicExpr)new BinaryExpr
                    {
                        Op = "Or", Left = mainCond, Right = e, EvaluateBoth = true, Line = line
                    };
                }
                // A rung with no usable grid contacts gets the constant 0, which also makes any
                // shared contacts irrelevant because they are ANDed with it.
                if (mainCond == null) mainCond = new ConstExpr { Value = 0, Line = line };

                // ---- 公共区: Common columns (serial AND into main result). ----
                LogicExpr commonCond = null;
                for (int ci = 0; ci < rung.Common.Length; ci++)
                {
                    var cell = rung.Common[ci];
                    if (cell == null || cell.Kind == LadderContactKind.None || string.IsNullOrEmpty(cell.Ref)) continue;
                    var v = ExternalVars.ResolveStrict(ev, cell.Ref);
                    if (v == null)
                    {
                        result.Errors.Add(new LogicDiagnostic(line, "公共区 找不到变量: " + cell.Ref));
                        continue;
                    }
                    if (!varByKey.ContainsKey(v.Key)) { varByKey[v.Key] = v; program.Vars.Add(v); }
                    // Shared contact probes use the key form "rung:ComN", with N the index in
                    // Common.
                    var probeKey = line + ":Com" + ci;
                    LogicExpr contact = new ProbeExpr
                    {
                        Key = probeKey,
                        Operand = new VarExpr { Var = v, Line = line },
                        Negated = cell.Kind == LadderContactKind.NormallyClosed,
                        Line = line
                    };
                    commonCond = commonCond == null ? contact : (LogicExpr)new BinaryExpr
                    {
                        Op = "And", Left = commonCond, Right = contact, EvaluateBoth = true, Line = line
                    };
                }
                LogicExpr cond = (commonCond == null)
                    ? mainCond
                    : (LogicExpr)new BinaryExpr { Op = "And", Left = mainCond, Right = commonCond, EvaluateBoth = true, Line = line };

                if (string.IsNullOrEmpty(rung.CoilRef))
                {
                    // A rung without a coil is only accepted when it holds no contacts.
                    if (!(cond is ConstExpr) || ((ConstExpr)cond).Value != 0) 
                    {
                        result.Errors.Add(new LogicDiagnostic(line, "请选择终端线圈"));
                    }
                    continue;
                }
                var coil = ExternalVars.ResolveStrict(ev, rung.CoilRef);
                if (coil == null)
                {
                    result.Errors.Add(new LogicDiagnostic(line, "找不到线圈变量: " + rung.CoilRef));
                    continue;
                }
                if (!varByKey.ContainsKey(coil.Key)) { varByKey[coil.Key] = coil; program.Vars.Add(coil); }

                LogicStmt stmt;
                // A plain coil assigns the condition directly every scan. Any other kind becomes a
                // conditional store: 1 for Set, otherwise 0.
                if (rung.CoilKind == LadderCoilKind.Coil)
                {
                    stmt = new AssignStmt { Target = coil, Value = cond };
                }
                else
                {
                    var store = new IfStmt { Condition = cond };
                    var act = new AssignStmt { Target = coil, Value = new ConstExpr { Value = (rung.CoilKind == LadderCoilKind.Set) ? 1 : 0, Line = line }, Line = line };
                    store.ThenBody = new List<LogicStmt> { act };
                    stmt = store;
                }
                stmt.Line = line;
                program.Body.Items.Add(stmt);
            }

            result.Program = program;
            // Program is set even when there are errors; Success only reflects whether any
            // diagnostic was added.
            result.Success = result.Errors.Count == 0;
            return result;
        }
    }
}
