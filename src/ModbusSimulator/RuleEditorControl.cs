/*
 * Lists the simulation rules in a grid and edits them through SimRuleDialog. Add, edit and remove
 * change the local list and raise RulesChanged; the engine button raises ToggleEngine, and
 * SetEngineState shows the state the form chose. RefreshRuntime shows each rule's last value,
 * write count and error as SimEngine leaves them.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace zenrelin.ModbusSimulator
{
    internal sealed class RuleEditorControl : UserControl
    {
        /// <summary>
        /// The control keeps its own list. SetRules and GetRules copy the list but not the SimRule
        /// objects, so the rule objects are shared with the caller, while adding or removing here
        /// leaves the caller's list alone.
        /// </summary>
        private List<SimRule> _list = new List<SimRule>();
        private readonly DataGridView _grid = new DataGridView();
        private readonly Button _btnEngine;

        public event Action<string> Status;
        public event Action RulesChanged;
        public event Action ToggleEngine;

        /// <summary>Gives the watch items that the rule dialog offers as variables.</summary>
        public Func<List<WatchItem>> WatchSource { get; set; }

        public RuleEditorControl()
        {
            // The button only raises ToggleEngine. Its caption changes only when SetEngineState is
            // called.
            _btnEngine = Ui.PrimaryBtn("▶ 启动模拟", 100, delegate { if (ToggleEngine != null) ToggleEngine(); });
            Panel bar = Ui.Toolbar(
                Ui.Btn("添加规则", 80, delegate { AddRule(); }),
                Ui.Btn("编辑", 60, delegate { EditRule(); }),
                Ui.DangerBtn("删除", 60, delegate { RemoveRule(); }),
                _btnEngine);
            Ui.StyleGrid(_grid, false);
            _grid.Dock = DockStyle.Fill;
            _grid.ReadOnly = true;
            _grid.AllowUserToAddRows = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            // Column order matters, because RefreshRuntime writes cells 5, 6 and 7 by index.
            foreach (string h in new[] { "地址", "变量", "类型", "方式", "范围", "当前值", "写入次数", "错误" })
                _grid.Columns.Add(h, h);
            // RowIndex is -1 for a header double-click, which is ignored.
            _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) EditRule(); };
            Controls.Add(_grid);
            Controls.Add(bar);
        }

        public void SetRules(List<SimRule> rules)
        {
            // A null list gives an empty one. No RulesChanged is raised here, so loading rules
            // does not count as an edit.
            _list = rules != null ? new List<SimRule>(rules) : new List<SimRule>();
            RebuildGrid();
        }

        public List<SimRule> GetRules() { return new List<SimRule>(_list); }

        public void SetEngineState(bool on)
        {
            _btnEngine.Text = on ? "■ 停止模拟" : "▶ 启动模拟";
        }

        public void RefreshRuntime()
        {
            // Row i shows _list[i] because RebuildGrid adds rows in list order. Stopping at the
            // shorter of the two counts keeps both indexes valid.
            for (int i = 0; i < _list.Count && i < _grid.Rows.Count; i++)
            {
                SimRule r = _list[i];
                _grid.Rows[i].Cells[5].Value = r.LastValue;
                _grid.Rows[i].Cells[6].Value = r.WriteCount;
                _grid.Rows[i].Cells[7].Value = r.Error;
            }
        }

        private void RebuildGrid()
        {
            _grid.Rows.Clear();
            // The type name is looked up in MbDataTypes.Names by the enum's numeric value.
            foreach (SimRule r in _list)
                _grid.Rows.Add(r.Address, r.VariableName, MbDataTypes.Names[(int)r.DataType], r.KindName,
                               r.Min + " ~ " + r.Max, r.LastValue, r.WriteCount, r.Error);
        }

        private List<WatchItem> Variables() { return WatchSource != null ? WatchSource() : null; }

        private void AddRule()
        {
            using (SimRuleDialog dlg = SimRuleDialog.Create(null, Variables(), _list))
            {
                // Cancel, or OK with no Rule, leaves the list unchanged and raises nothing.
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Rule == null) return;
                _list.Add(dlg.Rule);
            }
            Changed("已添加规则");
        }

        private void EditRule()
        {
            // The current row's index is also the rule's index in _list. With no current row it is
            // -1, and the only result is a status message.
            int i = _grid.CurrentRow != null ? _grid.CurrentRow.Index : -1;
            if (i < 0 || i >= _list.Count) { RaiseStatus("请先选择一条规则"); return; }
            using (SimRuleDialog dlg = SimRuleDialog.Create(_list[i], Variables(), _list))
            {
                // The dialog receives _list[i] itself, and nothing is taken back from it here.
                // After OK, the grid is rebuilt from _list and RulesChanged is raised.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
            }
            Changed("已修改规则");
        }

        private void RemoveRule()
        {
            int i = _grid.CurrentRow != null ? _grid.CurrentRow.Index : -1;
            if (i < 0 || i >= _list.Count) { RaiseStatus("请先选择一条规则"); return; }
            _list.RemoveAt(i);
            Changed("已删除规则");
        }

        private void Changed(string text)
        {
            // The grid is rebuilt before RulesChanged is raised, and the status text goes out
            // last.
            RebuildGrid();
            if (RulesChanged != null) RulesChanged();
            RaiseStatus(text);
        }

        private void RaiseStatus(string text)
        {
            if (Status != null) Status(text);
        }
    }
}
