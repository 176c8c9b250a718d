/*
 * Holds ladder rungs as flat grids of cells plus one shared common row, with per-row branch start
 * columns and directions, and edits them by inserting or removing cells, columns and rows. Every
 * edit rebuilds the arrays and keeps `Cells` at `Rows*Cols` and `Common` at `Cols`.
 * `LadderProgram` collects rungs and round-trips them through Newtonsoft.Json, calling `Normalize`
 * so loaded data regains that shape. `LadderCompiler` deep-copies a program before handing it to
 * the structured-text builder. `LadderAddressFilter` narrows a watch list by address prefix or
 * name text.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace zenrelin.ModbusSimulator
{
    internal sealed class LadderRung
    {
        /// <summary>
        /// Grid cell for (row, col) lives at `Cells[row * Cols + col]`; every editing method below
        /// relies on this row-major layout, so `Rows` and `Cols` must change only together with the
        /// arrays.
        /// </summary>
        public int Rows = LadderRungLayout.DefaultBranchRows;
        public int Cols = LadderRungLayout.DefaultCols;
        public LadderCell[] Cells;          // Rows*Cols 主干格
        public LadderCell[] Common;         // Cols 单行公共行 C..(共享于所有分支前的逻辑)
        /// <summary>
        /// An entry of -1 in `RowFrom` means the row has no branch start; `RowDir` is kept to -1, 0
        /// or 1 by `Normalize`.
        /// </summary>
        public int[] RowFrom, RowDir;      // 每行分支起步列与走向(1/-1,0=无)
        public string CoilRef;
        public LadderCoilKind CoilKind = LadderCoilKind.Coil;

        public LadderRung()
        {
            Cells = new LadderCell[Rows * Cols];
            Common = new LadderCell[Cols];
            RowFrom = new int[Rows]; RowDir = new int[Rows];
            // Rows start with no branch (-1, 0), so `IsRowEmpty` and `IsColumnEmpty` treat a new
            // rung as blank.
            for (int r = 0; r < Rows; r++) { RowFrom[r] = -1; RowDir[r] = 0; }
            for (int i = 0; i < Cells.Length; i++) Cells[i] = LadderCell.Empty();
            for (int i = 0; i < Cols; i++) Common[i] = LadderCell.Empty();
        }

        public LadderCell At(int row, int col)
        {
            // The common row has its own index constant and is routed to `AtCommon`; any other
            // out-of-range row or column yields null rather than throwing.
            if (row == LadderRungLayout.CommonRow) return AtCommon(col);
            if (col < 0 || col >= Cols || row < 0 || row >= Rows) return null;
            return Cells[row * Cols + col];
        }

        /// <summary>
        /// Repairs a rung after deserialization: sizes are raised to at least the defaults, arrays
        /// are resized to match, and null cells become empty cells.
        /// </summary>
        public void Normalize()
        {
            if (Rows < LadderRungLayout.DefaultBranchRows) Rows = LadderRungLayout.DefaultBranchRows;
            if (Cols < LadderRungLayout.DefaultCols) Cols = LadderRungLayout.DefaultCols;
            if (RowFrom == null || RowFrom.Length != Rows) RowFrom = new int[Rows];
            if (RowDir == null || RowDir.Length != Rows) RowDir = new int[Rows];
            var newC = new LadderCell[Rows * Cols];
            for (int i = 0; i < newC.Length; i++)
            {
                // Cells are carried over by flat index, so existing content keeps its position
                // only while `Cols` is unchanged.
                var src = (Cells != null && i < Cells.Length) ? Cells[i] : null;
                newC[i] = src ?? LadderCell.Empty();
            }
            Cells = newC;
            if (Common == null || Common.Length != Cols || Array.IndexOf(Common, null) >= 0)
            {
                var c2 = new LadderCell[Cols];
                for (int i = 0; i < Cols; i++)
                    c2[i] = ((Common != null && i < Common.Length) ? Common[i] : null) ?? LadderCell.Empty();
                Common = c2;
            }
            // A branch start beyond the last column is dropped to -1, and any direction is reduced
            // to its sign, e.g. 5 becomes 1 and -3 becomes -1.
            for (int r = 0; r < Rows; r++) { if (RowFrom[r] >= Cols) RowFrom[r] = -1; if (RowDir[r] > 0) RowDir[r] = 1; else if (RowDir[r] < 0) RowDir[r] = -1; }
            // Zero is what a missing coil kind deserializes to, so it falls back to a plain coil.
            if (CoilKind == 0) CoilKind = LadderCoilKind.Coil;
        }

        const int RightBoxReserve = 2;

        /// <summary>
        /// Width including two columns after the grid reserved for the right-side box.
        /// </summary>
        public int TotalCols => Cols + RightBoxReserve;

        // 返回最右侧非空列 + 1
        public int UsedCols()
        {
            // Scans both the common row and every branch row; e.g. content only at column 3 of any
            // row returns 4, and an all-empty rung returns 0.
            int u = 0;
            for (int i = 0; i < Cols; i++)
            {
                if (!IsCommonEmpty(i)) u = i + 1;
                for (int r = 0; r < Rows; r++) if (Cells[r * Cols + i].Type != "empty") { u = i + 1; break; }
            }
            return u;
        }

        public LadderCell AtCommon(int idx) => (idx >= 0 && idx < Cols) ? Common[idx] : null;

        // 向公共行 at 处插入空格,其后内容右移一格,末格溢出
        public bool InsertCommon(int at)
        {
            // `at == Cols` passes the check but leaves the row unchanged, since every index is
            // below `at`.
            if (at < 0 || at > Cols) return false;
            var newC = new LadderCell[Cols];
            // With Cols = 10 and at = 2: index 2 becomes empty, old 2..8 move to 3..9, and old 9
            // is dropped because the row length stays fixed.
            for (int i = 0; i < Cols; i++) newC[i] = i < at ? Common[i] : (i == at ? LadderCell.Empty() : Common[i - 1]);
            Common = newC;
            return true;
        }

        // 删除公共格 at,右侧左移,末格补空
        public bool DeleteCommon(int at)
        {
            if (at < 0 || at >= Cols) return false;
            var newC = new LadderCell[Cols];
            // With Cols = 10 and at = 2: old 3..9 move to 2..8 and index 9 is filled with an empty
            // cell.
            for (int i = 0; i < Cols; i++) newC[i] = i < at ? Common[i] : (i + 1 < Cols ? Common[i + 1] : LadderCell.Empty());
            Common = newC;
            return true;
        }

        public bool IsCommonEmpty(int at) => Common[at].Type == "empty";

        // 插入列:[atCol, 末列] 整体右移一格,atCol 处补一空列,总列数加一
        public bool InsertColumn(int atCol)
        {
            // Unlike the common-row edits, this widens the whole rung; `atCol == Cols` appends an
            // empty column at the right.
            if (atCol < 0 || atCol > Cols) return false;
            int nc = Cols + 1;
            var tmp = new LadderCell[Rows * nc];
            for (int r = 0; r < Rows; r++)
            {
                // Cells left of `atCol` keep their column and the rest shift right; with atCol =
                // 3, old column 5 lands in new column 6.
                for (int c = 0; c < Cols; c++) tmp[r * nc + (c < atCol ? c : c + 1)] = Cells[r * Cols + c];
                tmp[r * nc + atCol] = LadderCell.Empty();
            }
            var cm = new LadderCell[nc];
            for (int c = 0; c < Cols; c++) cm[c < atCol ? c : c + 1] = Common[c];
            cm[atCol] = LadderCell.Empty();
            // Branch starts at or right of the insertion point move with their cells, so a start
            // at 3 becomes 4 when atCol = 3.
            for (int r = 0; r < Rows; r++) { if (RowFrom[r] >= atCol) RowFrom[r]++; }
            Cells = tmp; Common = cm; Cols = nc;
            return true;
        }

        // 删除列:atCol 右侧整体左移一格;不少于默认列数,否则末列补空
        public bool DeleteColumn(int atCol)
        {
            if (atCol < 0 || atCol >= Cols) return false;
            // At the default width the column count stays the same and the vacated last column is
            // refilled with empty cells instead of shrinking.
            int nc = Cols > LadderRungLayout.DefaultCols ? Cols - 1 : Cols;
            var nf = new LadderCell[Rows * nc];
            // Source column `s` skips `atCol`; the `s < Cols` check supplies empty cells for the
            // last column when the width does not shrink.
            for (int r = 0; r < Rows; r++) { for (int c = 0; c < nc; c++) { int s = c < atCol ? c : c + 1; nf[r * nc + c] = s < Cols ? Cells[r * Cols + s] : LadderCell.Empty(); } }
            var cm = new LadderCell[nc];
            for (int c = 0; c < nc; c++) { int s = c < atCol ? c : c + 1; cm[c] = s < Cols ? Common[s] : LadderCell.Empty(); }
            Cells = nf; Common = cm; Cols = nc;
            // Starts right of the deleted column shift left; a start exactly at `atCol` keeps its
            // index and now points at the column that moved in, and anything past the new width is
            // cleared.
            for (int r = 0; r < Rows; r++) { if (RowFrom[r] > atCol) RowFrom[r]--; if (RowFrom[r] >= Cols) RowFrom[r] = -1; }
            return true;
        }

        // 插入行:[atRow, 末行] 整体下移一格,atRow 处补一空行,总行数加一
        public bool InsertRow(int atRow)
        {
            // `atRow == Rows` appends a new bottom row; the new row gets no branch (-1, 0).
            if (atRow < 0 || atRow > Rows) return false;
            int rc = Rows + 1;
            var ce = new LadderCell[rc * Cols];
            var rf = new int[rc]; var rd = new int[rc];
            for (int r = 0; r < rc; r++)
            {
                // Rows above `atRow` map to themselves and rows below read from one row earlier;
                // the value computed for `atRow` itself is not used.
                int s = r < atRow ? r : r - 1;
                for (int c = 0; c < Cols; c++) ce[r * Cols + c] = r == atRow ? LadderCell.Empty() : Cells[s * Cols + c];
                rf[r] = r == atRow ? -1 : RowFrom[s]; rd[r] = r == atRow ? 0 : RowDir[s];
            }
            Cells = ce; RowFrom = rf; RowDir = rd; Rows = rc;
            return true;
        }

        // 删除行:atRow 以下各行上移一格;不少于默认行数,否则末行补空
        public bool DeleteRow(int atRow)
        {
            if (atRow < 0 || atRow >= Rows) return false;
            // As with columns, the default row count is a floor: deleting there keeps the count
            // and leaves an empty bottom row with no branch.
            int rc = Rows > LadderRungLayout.DefaultBranchRows ? Rows - 1 : Rows;
            var ce = new LadderCell[rc * Cols];
            var rf = new int[rc]; var rd = new int[rc];
            for (int r = 0; r < rc; r++)
            {
                int s = r < atRow ? r : r + 1;
                for (int c = 0; c < Cols; c++) ce[r * Cols + c] = s < Rows ? Cells[s * Cols + c] : LadderCell.Empty();
                rf[r] = s < Rows ? RowFrom[s] : -1; rd[r] = s < Rows ? RowDir[s] : 0;
            }
            Cells = ce; RowFrom = rf; RowDir = rd;
            Rows = rc; return true;
        }

        public bool IsColumnEmpty(int col)
        {
            // Columns outside the grid report empty, so callers can probe freely.
            if (col < 0 || col >= Cols) return true;
            if (!IsCommonEmpty(col)) return false;
            for (int r = 0; r < Rows; r++)
            {
                if (Cells[r * Cols + col].Type != "empty") return false;
                // A branch that starts in this column counts as content even when all its cells
                // are empty, so the column is not reported removable.
                if (RowDir[r] != 0 && RowFrom[r] == col) return false;
            }
            return true;
        }

        public bool IsRowEmpty(int row)
        {
            if (row < 0 || row >= Rows) return true;
            // Any branch direction marks the row as used, regardless of its cells.
            if (RowDir[row] != 0) return false;
            for (int c = 0; c < Cols; c++)
                if (Cells[row * Cols + c].Type != "empty") return false;
            return true;
        }

        public bool Compact() => true;
    }

    internal sealed class LadderProgram
    {
        public List<LadderRung> Rungs = new List<LadderRung>();

        public void Normalize() { foreach (var r in Rungs) if (r != null) r.Normalize(); }
        public bool Compact() { foreach (var r in Rungs) r.Compact(); return true; }

        /// <summary>
        /// Normalizes before serializing so the saved arrays always match `Rows` and `Cols`.
        /// </summary>
        public string ToJson()
        {
            try { Normalize(); return JsonConvert.SerializeObject(this, Formatting.Indented); }
            catch (Exception ex) { return ex.Message; }
        }

        public static LadderProgram FromJson(string json)
        {
            // Null JSON or a parse error yields an empty program instead of an exception, and a
            // parsed program is normalized before use.
            try { var p = JsonConvert.DeserializeObject<LadderProgram>(json) ?? new LadderProgram(); p.Normalize(); return p; }
            catch (Exception) { return new LadderProgram(); }
        }

        public static LadderProgram CreateSample()
        {
            // Builds one rung with contacts in rows 0 and 7, a coil at column 2 that matches
            // `CoilRef`, a `Gocoil` at column 3 and a `GoBack` cell in the last column.
            var r = new LadderRung();
            r.Cells[0*r.Cols+0] = LadderCell.No("M0"); r.Cells[7*r.Cols+0]=LadderCell.Tmer("t0", "10"); r.Cells[0*r.Cols+1]=LadderCell.Nc("M20"); r.Cells[7*r.Cols+1]=LadderCell.Nc("M20");
            r.Cells[0*r.Cols+2]=LadderCell.Coil("M100"); r.Cells[0*r.Cols+3]=LadderCell.Gocoil("M0"); r.Cells[0*r.Cols+r.Cols-1]=LadderCell.GoBack();
            r.CoilRef = "M100"; r.CoilKind = LadderCoilKind.Coil;
            return new LadderProgram { Rungs = new List<LadderRung> { r } };
        }
    }

    // 编译到逻辑语言:先深拷贝梯形图,再交由构建器生成 ST
    internal static class LadderCompiler
    {
        public static LogicCompileResult Compile(LadderProgram source, List<LogicVar> externalVars, bool compact = true)
        {
            // Works on a copy so that whatever the builder does to rungs or cells leaves the
            // editor's program as it was.
            var clone = new LadderProgram();
            if (source != null)
            {
                for (int i = 0; i < source.Rungs.Count; i++)
                {
                    var r = source.Rungs[i];
                    var c = new LadderRung { Rows=r.Rows, Cols=r.Cols, CoilRef=r.CoilRef, CoilKind=r.CoilKind,Cells=new LadderCell[r.Cells.Length],Common=new LadderCell[r.Cols],RowFrom=new int[r.Rows],RowDir=new int[r.Rows]};
                    // Null cells in the source are replaced with empty cells, so the builder never
                    // sees a null cell.
                    for (int j = 0;j<r.Cells.Length;j++) c.Cells[j]=r.Cells[j]?.Clone()??LadderCell.Empty();
                    for (int j = 0;j<r.Cols;j++) c.Common[j]=r.Common[j]?.Clone()??LadderCell.Empty();
                    for (int j = 0;j<r.Rows;j++) { c.RowFrom[j]=r.RowFrom[j];c.RowDir[j]=r.RowDir[j]; }
                    clone.Rungs.Add(c);
                }
            }
            return new LadderGalaxyBuilder(clone, externalVars).BuildST(compact);
        }
    }

    internal static class LadderAddressFilter
    {
        public static List<WatchItem> Filter(List<WatchItem> src, string keyword)
        {
            // Always returns a new list, so callers may modify the result without affecting `src`.
            if (src == null) return new List<WatchItem>();
            if (string.IsNullOrWhiteSpace(keyword)) return new List<WatchItem>(src);
            // With keyword " M1 ", the trimmed "M1" matches address "M10" by case-sensitive
            // prefix, or name "pump m1" by case-insensitive substring.
            string k = keyword.Trim();
            var ret = new List<WatchItem>();
            foreach (var it in src)
                if (it != null && (it.Addr.StartsWith(k) || it.Name.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0))
                    ret.Add(it);
            return ret;
        }
    }
}
