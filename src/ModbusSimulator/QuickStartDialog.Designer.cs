using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace zenrelin.ModbusSimulator {
    internal sealed partial class QuickStartDialog {
        private IContainer components = null;

        private Label _lblTitle;
        private Label _lblSub;
        private Panel _cardOpen;
        private Label _lblOpenTitle;
        private Label _openStep1;
        private Label _openStep2;
        private Label _openStep3;
        private Label _openStep4;
        private Panel _cardRun;
        private Label _lblRunTitle;
        private Label _runStep1;
        private Label _runStep2;
        private Label _runStep3;
        private Label _runStep4;
        private Label _runStep5;
        private Label _runStep6;
        private Button _btnClose;

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this._lblTitle = new System.Windows.Forms.Label();
            this._lblSub = new System.Windows.Forms.Label();
            this._cardOpen = new System.Windows.Forms.Panel();
            this._lblOpenTitle = new System.Windows.Forms.Label();
            this._openStep1 = new System.Windows.Forms.Label();
            this._openStep2 = new System.Windows.Forms.Label();
            this._openStep3 = new System.Windows.Forms.Label();
            this._openStep4 = new System.Windows.Forms.Label();
            this._cardRun = new System.Windows.Forms.Panel();
            this._lblRunTitle = new System.Windows.Forms.Label();
            this._runStep1 = new System.Windows.Forms.Label();
            this._runStep2 = new System.Windows.Forms.Label();
            this._runStep3 = new System.Windows.Forms.Label();
            this._runStep4 = new System.Windows.Forms.Label();
            this._runStep5 = new System.Windows.Forms.Label();
            this._runStep6 = new System.Windows.Forms.Label();
            this._btnClose = new System.Windows.Forms.Button();
            this._cardOpen.SuspendLayout();
            this._cardRun.SuspendLayout();
            this.SuspendLayout();

            // lblTitle
            this._lblTitle.AutoSize = false;
            this._lblTitle.Font = new System.Drawing.Font("Segoe UI", 12F, System.Drawing.FontStyle.Bold);
            this._lblTitle.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._lblTitle.Location = new System.Drawing.Point(16, 12);
            this._lblTitle.Name = "_lblTitle";
            this._lblTitle.Size = new System.Drawing.Size(688, 26);
            this._lblTitle.TabIndex = 0;
            this._lblTitle.Text = "dordatia Modbus仿真器 · 快速上手";
            this._lblTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // lblSub
            this._lblSub.AutoSize = false;
            this._lblSub.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular);
            this._lblSub.ForeColor = System.Drawing.Color.FromArgb(110, 120, 135);
            this._lblSub.Location = new System.Drawing.Point(16, 40);
            this._lblSub.Name = "_lblSub";
            this._lblSub.Size = new System.Drawing.Size(688, 22);
            this._lblSub.TabIndex = 1;
            this._lblSub.Text = "首次使用建议按下面步骤操作一次,之后即可按自己的实际场景调整。";
            this._lblSub.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            // cardOpen
            this._cardOpen.BackColor = System.Drawing.Color.White;
            this._cardOpen.Controls.Add(this._lblOpenTitle);
            this._cardOpen.Controls.Add(this._openStep1);
            this._cardOpen.Controls.Add(this._openStep2);
            this._cardOpen.Controls.Add(this._openStep3);
            this._cardOpen.Controls.Add(this._openStep4);
            this._cardOpen.Location = new System.Drawing.Point(14, 70);
            this._cardOpen.Name = "_cardOpen";
            this._cardOpen.Size = new System.Drawing.Size(692, 200);
            this._cardOpen.TabIndex = 2;
            // lblOpenTitle
            this._lblOpenTitle.AutoSize = false;
            this._lblOpenTitle.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this._lblOpenTitle.ForeColor = System.Drawing.Color.FromArgb(42, 108, 178);
            this._lblOpenTitle.Location = new System.Drawing.Point(22, 11);
            this._lblOpenTitle.Name = "_lblOpenTitle";
            this._lblOpenTitle.Size = new System.Drawing.Size(648, 20);
            this._lblOpenTitle.TabIndex = 0;
            this._lblOpenTitle.Text = "场景一:被扫描 / 被采集(从机侧)";
            this._lblOpenTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // step 1
            this._openStep1.AutoSize = false;
            this._openStep1.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular);
            this._openStep1.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._openStep1.Location = new System.Drawing.Point(46, 45);
            this._openStep1.Name = "_openStep1";
            this._openStep1.Size = new System.Drawing.Size(620, 20);
            this._openStep1.TabIndex = 1;
            this._openStep1.Text = "左侧「联机方式」选 TCP/IP Server;把「本机 IP」填成电脑的 IP(不确定就填 0.0.0.0,表示本机任意可用网卡),端口保持 502 不需要改。";
            // step 2
            this._openStep2.AutoSize = false;
            this._openStep2.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular);
            this._openStep2.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._openStep2.Location = new System.Drawing.Point(46, 70);
            this._openStep2.Name = "_openStep2";
            this._openStep2.Size = new System.Drawing.Size(620, 20);
            this._openStep2.TabIndex = 2;
            this._openStep2.Text = "左侧「站号定义」加上对方会找的站号(例:1-1),可先点「从模块配置生成站号」一键生成。";
            // step 3
            this._openStep3.AutoSize = false;
            this._openStep3.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular);
            this._openStep3.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._openStep3.Location = new System.Drawing.Point(46, 95);
            this._openStep3.Name = "_openStep3";
            this._openStep3.Size = new System.Drawing.Size(620, 20);
            this._openStep3.TabIndex = 3;
            this._openStep3.Text = "在「内存数据」表里双击单元格,改对方要读的保持寄存器、输入寄存器的数值;线圈/离散量想让对方写,改左下角「读写权限」为可读写。";
            // step 4
            this._openStep4.AutoSize = false;
            this._openStep4.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular);
            this._openStep4.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._openStep4.Location = new System.Drawing.Point(46, 120);
            this._openStep4.Name = "_openStep4";
            this._openStep4.Size = new System.Drawing.Size(620, 20);
            this._openStep4.TabIndex = 4;
            this._openStep4.Text = "点 open 按钮。没报错、状态栏显示已启动,且会跳出防火墙弹窗就点「允许」,对方就能扫描/读取到这份数据了。";

            // cardRun
            this._cardRun.BackColor = System.Drawing.Color.FromArgb(247, 249, 252);
            this._cardRun.Controls.Add(this._lblRunTitle);
            this._cardRun.Controls.Add(this._runStep1);
            this._cardRun.Controls.Add(this._runStep2);
            this._cardRun.Controls.Add(this._runStep3);
            this._cardRun.Controls.Add(this._runStep4);
            this._cardRun.Controls.Add(this._runStep5);
            this._cardRun.Controls.Add(this._runStep6);
            this._cardRun.Location = new System.Drawing.Point(14, 282);
            this._cardRun.Name = "_cardRun";
            this._cardRun.Size = new System.Drawing.Size(692, 260);
            this._cardRun.TabIndex = 3;
            // lblRunTitle
            this._lblRunTitle.AutoSize = false;
            this._lblRunTitle.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this._lblRunTitle.ForeColor = System.Drawing.Color.FromArgb(42, 108, 178);
            this._lblRunTitle.Location = new System.Drawing.Point(22, 11);
            this._lblRunTitle.Name = "_lblRunTitle";
            this._lblRunTitle.Size = new System.Drawing.Size(648, 20);
            this._lblRunTitle.TabIndex = 0;
            this._lblRunTitle.Text = "场景二:主动发命令采集别人(主机侧)";
            this._lblRunTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // step 1
            this._runStep1.AutoSize = false;
            this._runStep1.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular);
            this._runStep1.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._runStep1.Location = new System.Drawing.Point(46, 45);
            this._runStep1.Name = "_runStep1";
            this._runStep1.Size = new System.Drawing.Size(620, 20);
            this._runStep1.TabIndex = 1;
            this._runStep1.Text = "左侧「联机方式」选对方对应的协议:设备是 TCP 选 TCP/IP Master,串口设备选 Modbus-RTU。";
            // step 2
            this._runStep2.AutoSize = false;
            this._runStep2.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular);
            this._runStep2.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._runStep2.Location = new System.Drawing.Point(46, 70);
            this._runStep2.Name = "_runStep2";
            this._runStep2.Size = new System.Drawing.Size(620, 20);
            this._runStep2.TabIndex = 2;
            this._runStep2.Text = "在「连接/站号定义」加一行,站名随便取一个便于记,名称填 1-1。";
            // step 3
            this._runStep3.AutoSize = false;
            this._runStep3.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular);
            this._runStep3.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._runStep3.Location = new System.Drawing.Point(46, 95);
            this._runStep3.Name = "_runStep3";
            this._runStep3.Size = new System.Drawing.Size(620, 20);
            this._runStep3.TabIndex = 3;
            this._runStep3.Text = "TCP 设备:IP 填设备 IP,端口填设备端口(如 502);串口设备:打开串口菜单确认端口和波特率匹配。";
            // step 4
            this._runStep4.AutoSize = false;
            this._runStep4.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular);
            this._runStep4.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._runStep4.Location = new System.Drawing.Point(46, 120);
            this._runStep4.Name = "_runStep4";
            this._runStep4.Size = new System.Drawing.Size(620, 20);
            this._runStep4.TabIndex = 4;
            this._runStep4.Text = "在「轮询请求」添加请求:类型照着对方要访问的寄存器类型选,偏移不填,地址填他设备上的寄存器起始地址,数量照着填。";
            // step 5
            this._runStep5.AutoSize = false;
            this._runStep5.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular);
            this._runStep5.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._runStep5.Location = new System.Drawing.Point(46, 145);
            this._runStep5.Name = "_runStep5";
            this._runStep5.Size = new System.Drawing.Size(620, 20);
            this._runStep5.TabIndex = 5;
            this._runStep5.Text = "点 open 按钮,对方设备回包就会把数据存到本程序,在状态页或「USB映射窗口」就能看到读到的值。";
            // step 6
            this._runStep6.AutoSize = false;
            this._runStep6.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular);
            this._runStep6.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._runStep6.Location = new System.Drawing.Point(46, 170);
            this._runStep6.Name = "_runStep6";
            this._runStep6.Size = new System.Drawing.Size(620, 20);
            this._runStep6.TabIndex = 6;
            this._runStep6.Text = "需要循环采集:主菜单「设置 → 启用轮询请求」打勾,再在「设置 → 轮询计划」里看各请求的执行顺序和间隔。";

            // btnClose
            this._btnClose.BackColor = System.Drawing.Color.FromArgb(42, 108, 178);
            this._btnClose.Cursor = System.Windows.Forms.Cursors.Hand;
            this._btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._btnClose.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(42, 108, 178);
            this._btnClose.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnClose.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this._btnClose.ForeColor = System.Drawing.Color.White;
            this._btnClose.Location = new System.Drawing.Point(610, 640);
            this._btnClose.Name = "_btnClose";
            this._btnClose.Size = new System.Drawing.Size(96, 32);
            this._btnClose.TabIndex = 4;
            this._btnClose.Text = "我知道了";
            this._btnClose.UseVisualStyleBackColor = false;

            // QuickStartDialog
            this.BackColor = System.Drawing.Color.FromArgb(245, 246, 248);
            this.CancelButton = this._btnClose;
            this.ClientSize = new System.Drawing.Size(720, 690);
            this.Controls.Add(this._lblTitle);
            this.Controls.Add(this._lblSub);
            this.Controls.Add(this._cardOpen);
            this.Controls.Add(this._cardRun);
            this.Controls.Add(this._btnClose);
            this.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "QuickStartDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "快速上手";
            this._cardOpen.ResumeLayout(false);
            this._cardRun.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
