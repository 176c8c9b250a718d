using System.Drawing;
using System.Windows.Forms;

namespace zenrelin.ModbusSimulator
{
    partial class ClientListControl
    {
        private System.ComponentModel.IContainer components = null;

        private Panel _bar;
        private Button _btnRefresh;
        private Button _btnDisconnect;
        private Label _lblHintTop;
        private Label _lblHint;
        private DataGridView _grid;
        private DataGridViewTextBoxColumn _col0;
        private DataGridViewTextBoxColumn _col1;
        private DataGridViewTextBoxColumn _col2;
        private DataGridViewTextBoxColumn _col3;
        private DataGridViewTextBoxColumn _col4;
        private DataGridViewTextBoxColumn _col5;
        private DataGridViewTextBoxColumn _col6;
        private DataGridViewTextBoxColumn _col7;
        private DataGridViewTextBoxColumn _col8;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle3 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle4 = new System.Windows.Forms.DataGridViewCellStyle();
            this._bar = new System.Windows.Forms.Panel();
            this._btnRefresh = new System.Windows.Forms.Button();
            this._btnDisconnect = new System.Windows.Forms.Button();
            this._lblHintTop = new System.Windows.Forms.Label();
            this._lblHint = new System.Windows.Forms.Label();
            this._grid = new System.Windows.Forms.DataGridView();
            this._col0 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this._col1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this._col2 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this._col3 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this._col4 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this._col5 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this._col6 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this._col7 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this._col8 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this._bar.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._grid)).BeginInit();
            this.SuspendLayout();
            // 
            // _bar
            // 
            this._bar.AutoScroll = true;
            this._bar.BackColor = Color.FromArgb(247, 249, 252);
            this._bar.Controls.Add(this._btnRefresh);
            this._bar.Controls.Add(this._btnDisconnect);
            this._bar.Controls.Add(this._lblHintTop);
            this._bar.Dock = DockStyle.Top;
            this._bar.Location = new Point(0, 0);
            this._bar.Name = "_bar";
            this._bar.Padding = new Padding(6, 2, 6, 2);
            this._bar.Size = new Size(1354, 38);
            this._bar.TabIndex = 2;
            // 
            // _btnRefresh
            // 
            this._btnRefresh.BackColor = Color.White;
            this._btnRefresh.Cursor = Cursors.Hand;
            this._btnRefresh.FlatAppearance.BorderColor = Color.FromArgb(220, 226, 234);
            this._btnRefresh.FlatStyle = FlatStyle.Flat;
            this._btnRefresh.Font = new Font("Microsoft YaHei UI", 9F);
            this._btnRefresh.ForeColor = Color.FromArgb(38, 46, 58);
            this._btnRefresh.Location = new Point(8, 6);
            this._btnRefresh.Margin = new Padding(2, 4, 4, 2);
            this._btnRefresh.Name = "_btnRefresh";
            this._btnRefresh.Size = new Size(62, 27);
            this._btnRefresh.TabIndex = 0;
            this._btnRefresh.Text = "刷新";
            this._btnRefresh.UseVisualStyleBackColor = false;
            // 
            // _btnDisconnect
            // 
            this._btnDisconnect.BackColor = Color.White;
            this._btnDisconnect.Cursor = Cursors.Hand;
            this._btnDisconnect.FlatAppearance.BorderColor = Color.FromArgb(220, 226, 234);
            this._btnDisconnect.FlatStyle = FlatStyle.Flat;
            this._btnDisconnect.Font = new Font("Microsoft YaHei UI", 9F);
            this._btnDisconnect.ForeColor = Color.FromArgb(190, 55, 50);
            this._btnDisconnect.Location = new Point(76, 6);
            this._btnDisconnect.Margin = new Padding(2, 4, 4, 2);
            this._btnDisconnect.Name = "_btnDisconnect";
            this._btnDisconnect.Size = new Size(118, 27);
            this._btnDisconnect.TabIndex = 1;
            this._btnDisconnect.Text = "断开选中";
            this._btnDisconnect.UseVisualStyleBackColor = false;
            // 
            // _lblHintTop
            // 
            this._lblHintTop.Font = new Font("Microsoft YaHei UI", 9F);
            this._lblHintTop.ForeColor = Color.FromArgb(38, 46, 58);
            this._lblHintTop.Location = new Point(202, 8);
            this._lblHintTop.Margin = new Padding(4, 6, 2, 2);
            this._lblHintTop.Name = "_lblHintTop";
            this._lblHintTop.Size = new Size(340, 24);
            this._lblHintTop.TabIndex = 2;
            this._lblHintTop.Text = "按 Ctrl/Shift 多选要断开的客户端行（TCP 连接或 RTU 请求）";
            this._lblHintTop.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // _lblHint
            // 
            this._lblHint.Dock = DockStyle.Bottom;
            this._lblHint.Font = new Font("Microsoft YaHei UI", 8.5F);
            this._lblHint.ForeColor = Color.FromArgb(110, 120, 135);
            this._lblHint.Location = new Point(0, 788);
            this._lblHint.Name = "_lblHint";
            this._lblHint.Padding = new Padding(8, 6, 0, 0);
            this._lblHint.Size = new Size(1354, 30);
            this._lblHint.TabIndex = 1;
            this._lblHint.Text = "共 0 条。环形缓冲最近 0 次请求上限100，左右拖动表格看完整列。";
            // 
            // _grid
            // 
            this._grid.AllowUserToAddRows = false;
            this._grid.AllowUserToDeleteRows = false;
            this._grid.AllowUserToResizeRows = false;
            dataGridViewCellStyle2.BackColor = Color.FromArgb(251, 252, 254);
            this._grid.AlternatingRowsDefaultCellStyle = dataGridViewCellStyle2;
            this._grid.BackgroundColor = Color.White;
            this._grid.BorderStyle = BorderStyle.None;
            dataGridViewCellStyle3.Alignment = DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle3.BackColor = Color.FromArgb(240, 244, 249);
            dataGridViewCellStyle3.Font = new Font("Microsoft YaHei UI", 8.5F);
            dataGridViewCellStyle3.ForeColor = Color.FromArgb(110, 120, 135);
            dataGridViewCellStyle3.SelectionBackColor = Color.FromArgb(240, 244, 249);
            dataGridViewCellStyle3.SelectionForeColor = Color.FromArgb(110, 120, 135);
            dataGridViewCellStyle3.WrapMode = DataGridViewTriState.True;
            this._grid.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle3;
            this._grid.ColumnHeadersHeight = 26;
            this._grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            this._grid.Columns.AddRange(new DataGridViewColumn[] {
            this._col0,
            this._col1,
            this._col2,
            this._col3,
            this._col4,
            this._col5,
            this._col6,
            this._col7,
            this._col8});
            dataGridViewCellStyle4.Alignment = DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle4.BackColor = SystemColors.Window;
            dataGridViewCellStyle4.Font = new Font("Microsoft YaHei UI", 9F);
            dataGridViewCellStyle4.ForeColor = Color.FromArgb(38, 46, 58);
            dataGridViewCellStyle4.SelectionBackColor = Color.FromArgb(198, 224, 255);
            dataGridViewCellStyle4.SelectionForeColor = Color.FromArgb(38, 46, 58);
            dataGridViewCellStyle4.WrapMode = DataGridViewTriState.False;
            this._grid.DefaultCellStyle = dataGridViewCellStyle4;
            this._grid.Dock = DockStyle.Fill;
            this._grid.EditMode = DataGridViewEditMode.EditOnEnter;
            this._grid.EnableHeadersVisualStyles = false;
            this._grid.GridColor = Color.FromArgb(232, 236, 242);
            this._grid.Location = new Point(0, 38);
            this._grid.MultiSelect = false;
            this._grid.Name = "_grid";
            this._grid.RowHeadersVisible = false;
            this._grid.RowTemplate.Height = 23;
            this._grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this._grid.Size = new Size(1354, 750);
            this._grid.TabIndex = 0;
            // 
            // _col0
            // 
            this._col0.HeaderText = "ID";
            this._col0.Name = "_col0";
            this._col0.ReadOnly = true;
            this._col0.SortMode = DataGridViewColumnSortMode.NotSortable;
            this._col0.Width = 55;
            // 
            // _col1
            // 
            this._col1.HeaderText = "客户端";
            this._col1.Name = "_col1";
            this._col1.ReadOnly = true;
            this._col1.SortMode = DataGridViewColumnSortMode.NotSortable;
            this._col1.Width = 160;
            // 
            // _col2
            // 
            this._col2.HeaderText = "连接时间";
            this._col2.Name = "_col2";
            this._col2.ReadOnly = true;
            this._col2.SortMode = DataGridViewColumnSortMode.NotSortable;
            this._col2.Width = 130;
            // 
            // _col3
            // 
            this._col3.HeaderText = "持续时间";
            this._col3.Name = "_col3";
            this._col3.ReadOnly = true;
            this._col3.SortMode = DataGridViewColumnSortMode.NotSortable;
            // 
            // _col4
            // 
            this._col4.HeaderText = "连接类型";
            this._col4.Name = "_col4";
            this._col4.ReadOnly = true;
            this._col4.SortMode = DataGridViewColumnSortMode.NotSortable;
            this._col4.Width = 150;
            // 
            // _col5
            // 
            this._col5.HeaderText = "最大点态";
            this._col5.Name = "_col5";
            this._col5.ReadOnly = true;
            this._col5.SortMode = DataGridViewColumnSortMode.NotSortable;
            this._col5.Width = 90;
            // 
            // _col6
            // 
            this._col6.HeaderText = "请求次数";
            this._col6.Name = "_col6";
            this._col6.ReadOnly = true;
            this._col6.SortMode = DataGridViewColumnSortMode.NotSortable;
            this._col6.Width = 80;
            // 
            // _col7
            // 
            this._col7.HeaderText = "最后活动";
            this._col7.Name = "_col7";
            this._col7.ReadOnly = true;
            this._col7.SortMode = DataGridViewColumnSortMode.NotSortable;
            this._col7.Width = 130;
            // 
            // _col8
            // 
            this._col8.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            this._col8.FillWeight = 1F;
            this._col8.HeaderText = "状态";
            this._col8.MinimumWidth = 80;
            this._col8.Name = "_col8";
            this._col8.ReadOnly = true;
            this._col8.SortMode = DataGridViewColumnSortMode.NotSortable;
            // 
            // ClientListControl
            // 
            this.BackColor = Color.White;
            this.Controls.Add(this._grid);
            this.Controls.Add(this._lblHint);
            this.Controls.Add(this._bar);
            this.Name = "ClientListControl";
            this.Size = new Size(1354, 818);
            this._bar.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._grid)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
