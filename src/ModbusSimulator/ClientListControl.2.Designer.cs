namespace zenrelin.ModbusSimulator
{
    partial class ClientListControl
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Panel _bar;
        private System.Windows.Forms.Button _btnRefresh;
        private System.Windows.Forms.Button _btnDisconnect;
        private System.Windows.Forms.Label _lblHintTop;
        private System.Windows.Forms.Label _lblHint;
        private System.Windows.Forms.DataGridView _grid;
        private System.Windows.Forms.DataGridViewTextBoxColumn _col0;
        private System.Windows.Forms.DataGridViewTextBoxColumn _col1;
        private System.Windows.Forms.DataGridViewTextBoxColumn _col2;
        private System.Windows.Forms.DataGridViewTextBoxColumn _col3;
        private System.Windows.Forms.DataGridViewTextBoxColumn _col4;
        private System.Windows.Forms.DataGridViewTextBoxColumn _col5;
        private System.Windows.Forms.DataGridViewTextBoxColumn _col6;
        private System.Windows.Forms.DataGridViewTextBoxColumn _col7;
        private System.Windows.Forms.DataGridViewTextBoxColumn _col8;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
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
            this._bar.BackColor = System.Drawing.Color.FromArgb(244, 246, 250);
            this._bar.Controls.Add(this._btnRefresh);
            this._bar.Controls.Add(this._btnDisconnect);
            this._bar.Controls.Add(this._lblHintTop);
            this._bar.Dock = System.Windows.Forms.DockStyle.Top;
            this._bar.Location = new System.Drawing.Point(0, 0);
            this._bar.Name = "_bar";
            this._bar.Padding = new System.Windows.Forms.Padding(0);
            this._bar.Size = new System.Drawing.Size(900, 48);
            this._bar.TabIndex = 1;
            // 
            // _btnRefresh
            // 
            this._btnRefresh.BackColor = System.Drawing.Color.White;
            this._btnRefresh.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnRefresh.ForeColor = System.Drawing.Color.FromArgb(27, 95, 143);
            this._btnRefresh.Location = new System.Drawing.Point(14, 12);
            this._btnRefresh.Name = "_btnRefresh";
            this._btnRefresh.Size = new System.Drawing.Size(120, 26);
            this._btnRefresh.TabIndex = 0;
            this._btnRefresh.Text = "刷新客户端";
            this._btnRefresh.UseVisualStyleBackColor = false;
            // 
            // _btnDisconnect
            // 
            this._btnDisconnect.BackColor = System.Drawing.Color.FromArgb(200, 60, 50);
            this._btnDisconnect.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnDisconnect.ForeColor = System.Drawing.Color.White;
            this._btnDisconnect.Location = new System.Drawing.Point(144, 12);
            this._btnDisconnect.Name = "_btnDisconnect";
            this._btnDisconnect.Size = new System.Drawing.Size(120, 26);
            this._btnDisconnect.TabIndex = 1;
            this._btnDisconnect.Text = "断开选中";
            this._btnDisconnect.UseVisualStyleBackColor = false;
            // 
            // _lblHintTop
            // 
            this._lblHintTop.AutoSize = true;
            this._lblHintTop.ForeColor = System.Drawing.Color.Gray;
            this._lblHintTop.Location = new System.Drawing.Point(280, 18);
            this._lblHintTop.Name = "_lblHintTop";
            this._lblHintTop.Size = new System.Drawing.Size(254, 17);
            this._lblHintTop.TabIndex = 2;
            this._lblHintTop.Text = "显示当前已连接的客户端 IP:端口、连接时间和状态。";
            // 
            // _grid
            // 
            this._grid.AllowUserToAddRows = false;
            this._grid.AllowUserToDeleteRows = false;
            this._grid.AllowUserToResizeRows = false;
            this._grid.BackgroundColor = System.Drawing.Color.White;
            this._grid.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._grid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this._grid.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this._col0,
            this._col1,
            this._col2,
            this._col3,
            this._col4,
            this._col5,
            this._col6,
            this._col7,
            this._col8});
            this._grid.ColumnHeadersDefaultCellStyle = new System.Windows.Forms.DataGridViewCellStyle();
            this._grid.DefaultCellStyle = new System.Windows.Forms.DataGridViewCellStyle();
            this._grid.Dock = System.Windows.Forms.DockStyle.Fill;
            this._grid.Location = new System.Drawing.Point(0, 48);
            this._grid.Margin = new System.Windows.Forms.Padding(8);
            this._grid.MultiSelect = false;
            this._grid.Name = "_grid";
            this._grid.ReadOnly = true;
            this._grid.RowHeadersVisible = false;
            this._grid.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this._grid.Size = new System.Drawing.Size(900, 452);
            this._grid.TabIndex = 0;
            // 
            // _col0
            // 
            this._col0.HeaderText = "ID";
            this._col0.MinimumWidth = 50;
            this._col0.Name = "_col0";
            this._col0.ReadOnly = true;
            this._col0.Width = 70;
            // 
            // _col1
            // 
            this._col1.HeaderText = "IP地址";
            this._col1.MinimumWidth = 80;
            this._col1.Name = "_col1";
            this._col1.ReadOnly = true;
            this._col1.Width = 150;
            // 
            // _col2
            // 
            this._col2.HeaderText = "端口";
            this._col2.MinimumWidth = 80;
            this._col2.Name = "_col2";
            this._col2.ReadOnly = true;
            this._col2.Width = 130;
            // 
            // _col3
            // 
            this._col3.HeaderText = "连接时间";
            this._col3.MinimumWidth = 70;
            this._col3.Name = "_col3";
            this._col3.ReadOnly = true;
            this._col3.Width = 200;
            // 
            // _col4
            // 
            this._col4.HeaderText = "状态";
            this._col4.MinimumWidth = 40;
            this._col4.Name = "_col4";
            this._col4.ReadOnly = true;
            // 
            // _col5
            // 
            this._col5.HeaderText = "接收(帧)";
            this._col5.MinimumWidth = 50;
            this._col5.Name = "_col5";
            this._col5.ReadOnly = true;
            this._col5.Width = 100;
            // 
            // _col6
            // 
            this._col6.HeaderText = "发送(帧)";
            this._col6.MinimumWidth = 50;
            this._col6.Name = "_col6";
            this._col6.ReadOnly = true;
            this._col6.Width = 100;
            // 
            // _col7
            // 
            this._col7.HeaderText = "异常(帧)";
            this._col7.MinimumWidth = 50;
            this._col7.Name = "_col7";
            this._col7.ReadOnly = true;
            this._col7.Width = 100;
            // 
            // _col8
            // 
            this._col8.HeaderText = "活动时间";
            this._col8.MinimumWidth = 60;
            this._col8.Name = "_col8";
            this._col8.ReadOnly = true;
            this._col8.Width = 200;
            // 
            // ClientListControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this._grid);
            this.Controls.Add(this._bar);
            this.Name = "ClientListControl";
            this.Size = new System.Drawing.Size(900, 500);
            this._bar.ResumeLayout(false);
            this._bar.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._grid)).EndInit();
            this.ResumeLayout(false);

        }
    }
}
