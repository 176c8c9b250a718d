/*
 * Shows the client records of an MbDeviceServer in a grid and lets the user reload or drop them.
 * Init only stores the server, so nothing is shown until RefreshClients runs, either when called
 * directly or from the refresh button. The disconnect button drops the selected client, reloads
 * the grid, then reports a message through the Status event. Both buttons do nothing until Init has
 * supplied a non-null server.
 */
using System;
using System.Windows.Forms;
using zenrelin.MbCore;

namespace zenrelin.ModbusSimulator
{
    /// <summary>
    /// "客户端" tab 的内容控件：顶部刷新 / 断开按钮 + 单个 DataGridView，显示 MbDeviceServer 的客户端记录。
    /// 由 TabPage 容纳（TabPage 自己不能 Dock）。
    ///
    /// Grid 单选、整行选中、只读。"断开选中"按钮调用 MbDeviceServer.DisconnectClient 关闭选中的连接后刷新列表，
    /// 并通过 Status 事件回报状态文本。
    /// </summary>
    internal sealed partial class ClientListControl : UserControl
    {
        MbDeviceServer _server;

        // ---- 状态回调（Form 监听，统一做 strip 显示）----
        public event Action<string> Status;

        public ClientListControl()
        {
            InitializeComponent();

            // 用 DoubleBuffered 开关消除单缓冲下的重绘撕裂。
            Ui.EnableDoubleBuffer(this, true);
            Ui.EnableDoubleBuffer(_grid, true);

            // Handlers are attached after InitializeComponent because they reference the buttons
            // it creates.
            BindEvents();
        }

        public void Init(MbDeviceServer server)
        {
            _server = server;
            // 仅缓存引用；列表在调用 RefreshClients() 或点刷新按钮时再拉取。
        }

        void BindEvents()
        {
            _btnRefresh.Click += (s, e) => RefreshClients();
            _btnDisconnect.Click += (s, e) =>
            {
                if (_server == null || _grid.SelectedRows.Count == 0) return;
                int id = Convert.ToInt32(_grid.SelectedRows[0].Cells[0].Value);
                bool ok = _server.DisconnectClient(id);
                RefreshClients();
                RaiseStatus(ok ? "已断开客户端 ID=" + id : "断开客户端失败：ID=" + id);
            };
        }

        // ---------- 显示 ----------

        public void RefreshClients()
        {
            if (_server == null) return;
            var list = _server.GetClients();
            // The grid is rebuilt on every timer tick, so the selected client's id is kept and its row selected again.
            object selectedId = _grid.SelectedRows.Count > 0 ? _grid.SelectedRows[0].Cells[0].Value : null;
            // Clear() 而不是遍历 Rows.RemoveAt(i)：Clear 一次通知整个网格，避免 "索引超出范围" 异常
            _grid.Rows.Clear();

            foreach (var c in list)
            {
                // Rows.Add() returns the new row's index, which is used to fetch the row and fill
                // its cells by position 0–8, matching the designer's column order.
                int r = _grid.Rows.Add();
                var row = _grid.Rows[r];

                row.Cells[0].Value = c.Id;
                row.Cells[1].Value = c.Remote;
                row.Cells[2].Value = c.ConnectedAt.ToString("yyyy-MM-dd HH:mm:ss");
                row.Cells[3].Value = c.DurationText;
                row.Cells[4].Value = c.FrameType;
                // A MaxPoints of zero or less is shown as a dash, so 0 gives "—" and 125 gives
                // "125".
                row.Cells[5].Value = c.MaxPoints > 0 ? c.MaxPoints.ToString() : "—";
                row.Cells[6].Value = c.RequestCount;
                row.Cells[7].Value = c.LastActiveAt.ToString("HH:mm:ss");
                row.Cells[8].Value = c.State;
                row.Cells[8].Style.ForeColor = Ui.Success;
                if (Equals(c.Id, selectedId)) row.Selected = true;
            }

            // The hint shows the number of records returned and the server's TotalRequests count.
            _lblHint.Text = "共 " + list.Length + " 条。环形缓冲最近 " + _server.Stats.TotalRequests + " 次请求上限100，"
                          + "左右拖动表格看完整列。";
        }

        void RaiseStatus(string text)
        {
            var del = Status;  // 快照委托，避免并发退订时的 NRE
            if (del != null)
                del(text);
        }
    }
}
