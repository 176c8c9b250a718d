/*
 * Shows the results of a caller-supplied self-check function in a three-column grid. Create stores
 * the function and runs it once before returning the dialog, and the run button calls the same Run
 * again. Run clears the grid, turns a thrown exception into one failed row, colours each result
 * and puts the failure count in the title.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace zenrelin.ModbusSimulator {
    /// <summary>
    /// 自检面板：执行一次只读自检并把结果列在表格里（通过/未通过 + 说明）。
    /// 自检本身不修改连接/通道，可反复运行。
    /// </summary>
    internal sealed partial class SelfTestDialog : Form {
        /// <summary>
        /// Set only by Create; every Run calls it afresh.
        /// </summary>
        private Func<SelfTestItem[]> _runner;

        public SelfTestDialog() {
            InitializeComponent();
            Ui.EnableDoubleBuffer(_grid, true);
            BindEvents();
        }

        /// <summary>工厂方法：传入自检函数，构造并运行一次自检后返回实例。</summary>
        public static SelfTestDialog Create(Func<SelfTestItem[]> runner) {
            // The initializer assigns _runner after the constructor has finished, so the
            // constructor cannot run the checks itself.
            var d = new SelfTestDialog { _runner = runner };
            d.Run();
            return d;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BindEvents() {
            _btnRun.Click += (s, e) => Run();
        }

        /// <summary>执行自检并刷新结果表格；异常被捕获并显示在表格里。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Run() {
            _grid.Rows.Clear();
            SelfTestItem[] items;
            // A thrown exception becomes one failed row with its message, so the dialog still
            // opens.
            try { items = _runner(); }
            catch (Exception ex) { items = new[] { new SelfTestItem("自检异常", false, ex.Message) }; }
            int fail = 0;
            foreach (var it in items) {
                int ri = _grid.Rows.Add();
                _grid.Rows[ri].Cells[0].Value = it.Passed ? "通过" : "未通过";
                _grid.Rows[ri].Cells[1].Value = it.Name;
                _grid.Rows[ri].Cells[2].Value = it.Detail;
                _grid.Rows[ri].Cells[0].Style.ForeColor = it.Passed ? Ui.Success : Ui.Danger;  // 状态徽标
                _grid.Rows[ri].Cells[0].Style.Font = Ui.Bold;
                if (!it.Passed) fail++;
            }
            // For example, five items with two failures give a title of 5 checks, 2 failed.
            Text = "自检（共 " + items.Length + " 项，未通过 " + fail + " 项）";
            // Clearing the current cell leaves no row marked as current after a refresh.
            _grid.CurrentCell = null;
        }
    }
}
