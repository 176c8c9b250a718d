using System.Windows.Forms;
using System.Drawing;

namespace zenrelin.ModbusSimulator {
    sealed partial class SelfTestDialog {
        private System.ComponentModel.IContainer components = null;
        private Label _lblTip;
        private DataGridView _grid;
        private Button _btnRun, _btnClose;
        private DataGridViewTextBoxColumn _col0, _col1, _col2;

        protected override void Dispose(bool disposing) { if (disposing && components != null) components.Dispose(); base.Dispose(disposing); }

        private void InitializeComponent() {
            _lblTip = new Label(); _grid = new DataGridView();
            _col0 = new DataGridViewTextBoxColumn(); _col1 = new DataGridViewTextBoxColumn(); _col2 = new DataGridViewTextBoxColumn();
            _btnRun = new Button(); _btnClose = new Button();
            ((System.ComponentModel.ISupportInitialize)_grid).BeginInit(); SuspendLayout();
            _lblTip.AutoSize = true; _lblTip.Dock = DockStyle.Top; _lblTip.Font = new Font(Ui.Normal.FontFamily, 8.5F); _lblTip.ForeColor = Color.FromArgb(110, 120, 135); _lblTip.Location = new Point(0, 0); _lblTip.Name = "_lblTip"; _lblTip.Padding = new Padding(10, 8, 0, 0); _lblTip.Size = new Size(548, 25); _lblTip.TabIndex = 0; _lblTip.Text = "自检为只读检查（不修改连接/通道），用于发布前核对关键功能是否存在。";

            _grid.AllowUserToAddRows = false; _grid.AllowUserToDeleteRows = false; _grid.AllowUserToResizeRows = false;
            _grid.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(251, 252, 254) };
            _grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _grid.BackgroundColor = Color.White; _grid.BorderStyle = BorderStyle.None;
            _grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter, BackColor = Color.FromArgb(240, 244, 249), Font = new Font(Ui.Normal.FontFamily, 9F), ForeColor = Color.FromArgb(110, 120, 135), SelectionBackColor = Color.FromArgb(240, 244, 249), SelectionForeColor = Color.FromArgb(110, 120, 135), WrapMode = DataGridViewTriState.True };
            _grid.ColumnHeadersHeight = 26; _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            _grid.Columns.AddRange(new DataGridViewColumn[] { _col0, _col1, _col2 });
            _grid.DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleLeft, BackColor = SystemColors.Window, Font = new Font(Ui.Normal.FontFamily, 9F), ForeColor = Color.FromArgb(38, 46, 58), SelectionBackColor = Color.FromArgb(198, 224, 255), SelectionForeColor = Color.FromArgb(38, 46, 58), WrapMode = DataGridViewTriState.False };
            _grid.EditMode = DataGridViewEditMode.EditOnEnter; _grid.EnableHeadersVisualStyles = false; _grid.GridColor = Color.FromArgb(232, 236, 242);
            _grid.Location = new Point(12, 28); _grid.MultiSelect = false; _grid.Name = "_grid";
            _grid.RowHeadersVisible = false; _grid.RowTemplate.Height = 23; _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.Size = new Size(616, 358); _grid.TabIndex = 1;
            _col0.HeaderText = "结果"; _col0.Name = "_col0"; _col0.ReadOnly = true; _col0.SortMode = DataGridViewColumnSortMode.NotSortable; _col0.Width = 70;
            _col1.HeaderText = "检查项"; _col1.Name = "_col1"; _col1.ReadOnly = true; _col1.SortMode = DataGridViewColumnSortMode.NotSortable; _col1.Width = 220;
            _col2.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill; _col2.FillWeight = 1F; _col2.HeaderText = "详情"; _col2.MinimumWidth = 200; _col2.Name = "_col2"; _col2.ReadOnly = true; _col2.SortMode = DataGridViewColumnSortMode.NotSortable;

            _btnRun.Anchor = AnchorStyles.Bottom | AnchorStyles.Left; _btnRun.BackColor = Color.FromArgb(42, 108, 178); _btnRun.Cursor = Cursors.Hand; _btnRun.FlatAppearance.BorderColor = Color.FromArgb(42, 108, 178); _btnRun.FlatStyle = FlatStyle.Flat; _btnRun.Font = new Font(Ui.Normal.FontFamily, 9F, FontStyle.Bold); _btnRun.ForeColor = Color.White; _btnRun.Location = new Point(12, 393); _btnRun.Margin = new Padding(2, 4, 4, 2); _btnRun.Name = "_btnRun"; _btnRun.Size = new Size(90, 27); _btnRun.TabIndex = 2; _btnRun.Text = "重新运行"; _btnRun.UseVisualStyleBackColor = false;
            _btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right; _btnClose.BackColor = Color.White; _btnClose.Cursor = Cursors.Hand; _btnClose.DialogResult = DialogResult.Cancel; _btnClose.FlatAppearance.BorderColor = Color.FromArgb(220, 226, 234); _btnClose.FlatStyle = FlatStyle.Flat; _btnClose.Font = new Font(Ui.Normal.FontFamily, 9F); _btnClose.ForeColor = Color.FromArgb(38, 46, 58); _btnClose.Location = new Point(548, 393); _btnClose.Margin = new Padding(2, 4, 4, 2); _btnClose.Name = "_btnClose"; _btnClose.Size = new Size(80, 27); _btnClose.TabIndex = 3; _btnClose.Text = "关闭"; _btnClose.UseVisualStyleBackColor = false;

            BackColor = Color.White; CancelButton = _btnClose; ClientSize = new Size(640, 431);
            Controls.Add(_lblTip); Controls.Add(_grid); Controls.Add(_btnRun); Controls.Add(_btnClose);
            Font = new Font(Ui.Normal.FontFamily, 9F); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; Name = "SelfTestDialog"; ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent; Text = "自检";
            ((System.ComponentModel.ISupportInitialize)_grid).EndInit(); ResumeLayout(false); PerformLayout();
        }
    }
}
