/*
 * Lists the clients connected to an MbDeviceServer in a read-only grid and lets the user
 * disconnect the selected one. The constructor wires the buttons and clears the grid, because no
 * server exists until Init supplies one. Disconnect reads the ID from the selected row's first
 * cell, asks the server to drop that client, reports the result through Status, and then reloads
 * the list.
 */
using System;
using System.Windows.Forms;
using zenrelin.MbCore;

namespace zenrelin.ModbusSimulator
{
    internal sealed partial class ClientListControl : UserControl
    {
        /// <summary>
        /// Carries user-facing messages; RaiseStatus skips raising it when no handler is attached.
        /// </summary>
        public event Action<string> Status;
        private MbDeviceServer _server;

        public ClientListControl()
        {
            InitializeComponent();

            BindEvents();

            RefreshClients();
        }

        public void Init(MbDeviceServer server)
        {
            _server = server;
            RefreshClients();
        }

        private void BindEvents()
        {
            _btnRefresh.Click += delegate { RefreshClients(); };

            _btnDisconnect.Click += delegate
            {
                if (_grid.SelectedRows.Count <= 0)
                {
                    RaiseStatus("请先在列表中选择一个客户端。");
                    return;
                }

                DataGridViewRow ds = _grid.SelectedRows[0];
                if (ds.IsNewRow)
                {
                    RaiseStatus("当前选中的是录入行，不是实际客户端。");
                    return;
                }

                int id;
                // A null or non-numeric ID cell fails the parse, so nothing is disconnected.
                if (!int.TryParse(Convert.ToString(ds.Cells[0].Value), out id))
                {
                    RaiseStatus("客户端 ID 不合法。");
                    return;
                }

                bool ok = _server.DisconnectClient(id);
                RaiseStatus(ok ? "已断开客户端 ID=" + id : "断开客户端失败：ID=" + id);
                // Reloads from the server whether or not the disconnect succeeded.
                RefreshClients();
            };
        }

        public void RefreshClients()
        {
            if (_server == null)
            {
                _grid.Rows.Clear();
                return;
            }

            _grid.Rows.Clear();

            MbClientInfo[] arr = _server.GetClients();
            for (int i = 0; i < arr.Length; i++)
            {
                MbClientInfo c = arr[i];

                // Each refresh clears and re-adds every row, so the current selection is lost.
                _grid.Rows.Add(new object[] {
                    c.Id,
                    c.Ip,
                    c.Port,
                    c.ConnectedAt.ToString("yyyy-MM-dd HH:mm:ss"),
                    c.Status,
                    c.RxCount,
                    c.TxCount,
                    c.ErrCount,
                    c.LastActiveText
                });
            }
        }

        private void RaiseStatus(string text)
        {
            if (Status != null)
            {
                Status(text);
            }
        }
    }
}
