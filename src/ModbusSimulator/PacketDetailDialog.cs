/*
 * Shows one captured packet as plain text in a read-only, monospaced box. Create builds the form,
 * then Init writes the labelled fields and the hex string, split into indented lines of at most 72
 * characters.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using zenrelin.MbCore;

namespace zenrelin.ModbusSimulator
{
    // 报文详细信息对话框：用于查看 Hex 原始报文和解析出的文本信息
    internal sealed class PacketDetailDialog : Form
    {
        private System.ComponentModel.IContainer components;
        private TextBox _txtDetail;
        private Button _btnClose;

        public PacketDetailDialog()
        {
            InitializeComponent();
        }

        // 静态工厂方法：创建对话框并填入报文内容
        public static PacketDetailDialog Create(MbPacketRecord rec)
        {
            // Init is private, so Create is the only way to fill the dialog. It runs after
            // InitializeComponent, so the text box already exists. A null record throws.
            var dlg = new PacketDetailDialog();
            dlg.Init(rec);
            return dlg;
        }

        private void Init(MbPacketRecord rec)
        {
            this.Text = "报文详细信息 #" + rec.Index;

            // 构建报文详细信息框内容
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("序号：#" + rec.Index);
            sb.AppendLine("时间：" + rec.Time.ToString("HH:mm:ss.fff"));
            // Any direction value other than "接收" is shown as sent.
            sb.AppendLine("方向：" + (rec.Direction == "接收" ? "→ 收" : "← 发"));
            sb.AppendLine("远端：" + rec.Remote);
            sb.AppendLine("功能：" + rec.Function);
            sb.AppendLine("地址：" + rec.Address);
            sb.AppendLine("长度：" + rec.Length + " 字节");
            sb.AppendLine("解析：" + rec.Detail);
            sb.AppendLine("状态：" + (rec.IsError ? "异常" : "正常"));
            sb.AppendLine("");
            sb.AppendLine("Hex 原始报文：");
            sb.AppendLine("");

            // Hex格式化：每行72字符
            string raw = rec.Hex ?? "";
            // For example, a 150-character hex string gives lines of 72, 72 and 6 characters. A
            // null or empty string adds no lines.
            for (int i = 0; i < raw.Length; i += 72)
            {
                // Takes a shorter slice on the final line so Substring never reads past the end.
                int n = Math.Min(72, raw.Length - i);
                sb.AppendLine("  " + raw.Substring(i, n));
            }

            _txtDetail.Text = sb.ToString();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();

            // 控件初始化：只读多行文本框
            _txtDetail = new System.Windows.Forms.TextBox();
            _btnClose = new System.Windows.Forms.Button();
            this.SuspendLayout();

            // 窗口属性
            this.Text = "报文详细信息";
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.ClientSize = new System.Drawing.Size(620, 400);
            this.Font = new System.Drawing.Font("微软雅黑", 9F);
            this.BackColor = System.Drawing.Color.White;
            this.CancelButton = _btnClose;

            // 只读多行文本框
            _txtDetail.Multiline = true;
            _txtDetail.ReadOnly = true;
            _txtDetail.TabStop = false;
            _txtDetail.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            _txtDetail.WordWrap = false;
            _txtDetail.Font = new System.Drawing.Font("Consolas", 9F);
            _txtDetail.Location = new System.Drawing.Point(14, 14);
            _txtDetail.Size = new System.Drawing.Size(592, 320);
            _txtDetail.BackColor = System.Drawing.Color.White;

            // 关闭按钮
            _btnClose.Text = "关闭";
            _btnClose.Width = 84;
            _btnClose.Height = 27;
            _btnClose.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Bold);
            _btnClose.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            _btnClose.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(42, 108, 178);
            _btnClose.FlatAppearance.BorderSize = 1;
            _btnClose.BackColor = System.Drawing.Color.FromArgb(42, 108, 178);
            _btnClose.ForeColor = System.Drawing.Color.White;
            _btnClose.Margin = new System.Windows.Forms.Padding(2, 4, 4, 2);
            _btnClose.Cursor = System.Windows.Forms.Cursors.Hand;
            _btnClose.Location = new System.Drawing.Point(510, 348);
            _btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;

            // Add controls
            this.Controls.Add(_txtDetail);
            this.Controls.Add(_btnClose);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
