/*
 * Shows a fixed-size about dialog whose usage-step labels are laid out at run time to fit the
 * screen, and runs the update check, download and install flow from its buttons. The constructor
 * builds the designer controls, then BuildDocument tries up to three font sets through LayoutPass.
 * LayoutPass measures each non-empty step label found by Steps and adds a number label beside it.
 * The update check runs on a pool thread and returns to the UI thread through BeginInvoke.
 * Accepting a download leads to DownloadUpdate, which may close the form with RestartRequested
 * set.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace zenrelin.ModbusSimulator
{
    internal sealed class AboutDialog : Form
    {
        /// <summary>
        /// Read once when the type is initialised, so every instance shows the same version text.
        /// </summary>
        private static readonly string VersionText = ChangeLog.CurrentVersionText;
        private static readonly Font SmallNum = new Font("Segoe UI", 8.0f, FontStyle.Bold);
        private static readonly Font SmallBody = new Font("Segoe UI", 8.0f);
        /// <summary>
        /// Number labels added by the latest LayoutPass, kept so the next pass can remove and
        /// dispose them instead of stacking new ones over the old.
        /// </summary>
        private readonly System.Collections.Generic.List<Label> _numLabels;
        private bool _restartRequested;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public AboutDialog()
        {
            // Must exist before BuildDocument runs, because every LayoutPass starts by clearing
            // this list.
            _numLabels = new System.Collections.Generic.List<Label>();
            InitializeComponent();
            // Replaces the designer placeholder text.
            _lblVersion.Text = VersionText;
            BuildDocument();
            BindEvents();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BuildDocument()
        {
            // The height limit comes from the working area of the screen under the cursor, less 60
            // pixels.
            Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            int maxH = wa.Height - 60;
            int needed = LayoutPass(Ui.Normal, Ui.Bold);
            // Each fallback runs only if the previous pass was too tall; the third pass is kept
            // even if it still exceeds maxH.
            if (needed > maxH) needed = LayoutPass(Ui.Small, SmallNum);
            if (needed > maxH) needed = LayoutPass(SmallBody, SmallNum);
            _cardBody.Height = needed + 6;
            // The close button is right-aligned with a 14-pixel margin and placed 10 pixels below
            // the resized card, then the client height is set to end 14 pixels below it.
            _btnClose.Left = ClientSize.Width - 14 - _btnClose.Width;
            _btnClose.Top = _cardBody.Bottom + 10;
            ClientSize = new Size(ClientSize.Width, _btnClose.Bottom + 14);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private int LayoutPass(Font body, Font numFont)
        {
            ClearNumLabels();
            // Subtracts the step's left offset, the 22-pixel number column and 4 pixels of
            // padding; with the designer width of 692 this gives 622.
            int textWidth = _cardBody.Width - 44 - 22 - 4;
            // Starts below the title label, which ends at 40.
            int y = 54;
            int idx = 1;
            foreach (Label step in Steps())
            {
                string txt = StripLeadingNumber((step.Text ?? "").Trim());
                // Empty steps are hidden and take no number, so later steps are numbered without
                // gaps.
                if (txt.Length == 0) { step.Visible = false; continue; }
                step.Visible = true;
                step.Text = txt;
                step.Font = body;
                // Example: at y 54, a step measured 20 high occupies 54 to 74, and the next step
                // starts at 82.
                int h = TextHeight(txt, body, textWidth);
                step.SetBounds(44, y, textWidth, h);
                Label num = new Label
                {
                    AutoSize = false, BackColor = Color.Transparent,
                    Font = numFont, ForeColor = Ui.Primary,
                    TextAlign = ContentAlignment.TopLeft, Text = idx + "."
                };
                num.SetBounds(22, y, 22, 18);
                _cardBody.Controls.Add(num);
                _numLabels.Add(num);
                y += h + 8;
                idx++;
            }
            // Bottom of the last step plus the 8-pixel gap, or 54 when no step is visible;
            // BuildDocument adds 6 to this to get the card height.
            return y;
        }

        private static string StripLeadingNumber(string s)
        {
            int i = 0;
            while (i < s.Length && char.IsDigit(s[i])) i++;
            return (i > 0 && i < s.Length && s[i] == '.') ? s.Substring(i + 1).TrimStart() : s;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private System.Collections.Generic.List<Label> Steps()
        {
            System.Collections.Generic.List<Label> list = new System.Collections.Generic.List<Label>();
            foreach (object ctl in _cardBody.Controls)
            {
                Label l = ctl as Label;
                // Step labels are found by Name, so a renamed designer field drops out of the
                // layout.
                if (l != null && l.Name != null && l.Name.StartsWith("_aboutStep", StringComparison.Ordinal)) list.Add(l);
            }
            // Sorted by numeric suffix so _aboutStep10 follows _aboutStep9, where an ordinal
            // string sort would put it after _aboutStep1. A suffix that is not a number sorts as
            // 999, at the end.
            list.Sort(delegate(Label a, Label b)
            {
                int ai; if (!int.TryParse(a.Name.Substring("_aboutStep".Length), out ai)) ai = 999;
                int bi; if (!int.TryParse(b.Name.Substring("_aboutStep".Length), out bi)) bi = 999;
                return ai.CompareTo(bi);
            });
            return list;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ClearNumLabels()
        {
            foreach (Label l in _numLabels)
            {
                // Detached before disposing so the panel no longer holds the label.
                if (l.Parent != null) l.Parent.Controls.Remove(l);
                l.Dispose();
            }
            _numLabels.Clear();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int TextHeight(string text, Font font, int width)
        {
            // Word-wrapped measurement limited to the given width, with 4000 as the height bound.
            Size size = TextRenderer.MeasureText(text, font, new Size(width, 4000), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
            // At least 18 so a one-line step is as tall as its number label; 2 pixels are added as
            // padding.
            return Math.Max(18, size.Height + 2);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BindEvents()
        {
            // Both cards share one handler that draws a 1-pixel border.
            _cardTop.Paint += new PaintEventHandler(Card_Paint);
            _cardBody.Paint += new PaintEventHandler(Card_Paint);
            _btnCheckUpdate.Click += new EventHandler(BtnCheckUpdate_Click);
            _btnWebsite.Click += new EventHandler(BtnWebsite_Click);
            _btnChangeLog.Click += new EventHandler(BtnChangeLog_Click);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BtnChangeLog_Click(object sender, EventArgs e)
        {
            using (ChangelogDialog dlg = new ChangelogDialog())
            {
                dlg.ShowDialog(this);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Card_Paint(object sender, PaintEventArgs e)
        {
            Control c = (Control)sender;
            using (Pen p = new Pen(Ui.Border))
            {
                // Width and height minus 1 keep the right and bottom edges inside the control.
                e.Graphics.DrawRectangle(p, 0, 0, c.Width - 1, c.Height - 1);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BtnCheckUpdate_Click(object sender, EventArgs e)
        {
            // Disabled until the result arrives, so this button starts only one check at a time.
            _btnCheckUpdate.Enabled = false;
            string oldText = _btnCheckUpdate.Text;
            _btnCheckUpdate.Text = "正在检查…";
            System.Threading.ThreadPool.QueueUserWorkItem(delegate(object unused)
            {
                // The network check runs on a pool thread, and LastError is read right after it on
                // the same thread.
                UpdateService.SoftwareUpdate info = UpdateService.Check(ChangeLog.CurrentVersion);
                string err = UpdateService.LastError;
                try
                {
                    // UI updates go back to the form's thread; if the form has been disposed in
                    // the meantime, the exception is swallowed and the result is dropped.
                    BeginInvoke(new Action(delegate()
                    {
                        _btnCheckUpdate.Enabled = true;
                        _btnCheckUpdate.Text = oldText;
                        // A non-null result means a newer release. Null with an error means the
                        // check failed, and null without an error means the version is up to date.
                        if (info != null)
                        {
                            DialogResult dr = MessageBox.Show(this, "发现新版本 v" + info.Version + "（当前 v" + VersionText + "）。" + Environment.NewLine + "是否立即下载并覆盖升级？", "检查更新", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                            if (dr == DialogResult.Yes) DownloadUpdate(info);
                        }
                        else if (!string.IsNullOrEmpty(err))
                        {
                            MessageBox.Show(this, "检查更新失败：" + err + Environment.NewLine + "请检查本机网络设置或稍后再试。", "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        else
                        {
                            MessageBox.Show(this, "当前已是最新版本（v" + VersionText + "）。", "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }));
                }
                catch (InvalidOperationException) { }
            });
        }

        /// <summary>
        /// Set only when an update was installed and the user chose to restart.
        /// </summary>
        public bool RestartRequested { get { return _restartRequested; } private set { _restartRequested = value; } }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DownloadUpdate(UpdateService.SoftwareUpdate info)
        {
            // A blank download address stops the flow before any dialog opens.
            if (string.IsNullOrWhiteSpace(info.Download))
            {
                MessageBox.Show(this, "服务器未返回有效的下载地址。", "软件更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string exeDir;
            // If the path lookup throws, null is passed on as the target directory.
            try { exeDir = System.IO.Path.GetDirectoryName(Application.ExecutablePath); } catch { exeDir = null; }
            using (UpdateProgressDialog dlg = new UpdateProgressDialog(info.Download, exeDir, info.Version))
            {
                DialogResult r = dlg.ShowDialog(this);
                // Installation is attempted only when the progress dialog returns OK with a saved
                // file.
                if (r == DialogResult.OK && !string.IsNullOrEmpty(dlg.SavedPath))
                {
                    string err;
                    if (UpdateService.ApplyUpdate(dlg.SavedPath, Application.ExecutablePath, out err))
                    {
                        DialogResult restart = MessageBox.Show(this, "更新已下载完成，程序将自动覆盖并重启。" + Environment.NewLine + "是否现在重启应用更新？", "软件更新", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                        if (restart == DialogResult.Yes)
                        {
                            // The form closes with OK and this flag true; the restart itself is
                            // not done here.
                            RestartRequested = true;
                            DialogResult = DialogResult.OK;
                            Close();
                        }
                        else
                        {
                            MessageBox.Show(this, "更新已下载到同目录的 _update 文件夹。重启后将自动完成覆盖升级。", "软件更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                    else
                    {
                        // On install failure, the message gives the saved path and the error so
                        // the file can be copied over by hand.
                        MessageBox.Show(this, "更新已下载到：" + dlg.SavedPath + Environment.NewLine + "自动安装失败原因：" + err + Environment.NewLine + "请关闭本程序后手动用该文件覆盖 " + System.IO.Path.GetFileName(Application.ExecutablePath), "软件更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                else if (r != DialogResult.OK && !dlg.Canceled)
                {
                    // A user cancel shows nothing; other failures show a message only when the
                    // progress dialog reports error text.
                    if (!string.IsNullOrEmpty(dlg.ErrorMessage))
                    {
                        MessageBox.Show(this, "下载更新失败：" + dlg.ErrorMessage, "软件更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BtnWebsite_Click(object sender, EventArgs e)
        {
            try
            {
                // Shell execution opens the page in the default browser, and any failure is shown
                // in a message instead of thrown.
                Process.Start(new ProcessStartInfo("https://www.vendor.example/product-detail/1000000000000000000") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "无法打开浏览器访问产品官网：" + ex.Message + "。请检查本机是否有网络连接和浏览器。", "打开产品官网", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void Dispose(bool disposing) { if (disposing && components != null) components.Dispose(); base.Dispose(disposing); }

        // ---- 组件 ----
        private System.ComponentModel.IContainer components = null;
        private Panel _cardTop;
        private Label _lblVersionCaption;
        private Label _lblVersion;
        private Button _btnCheckUpdate;
        private Panel _sep;
        private Label _lblAboutName;
        private Button _btnWebsite;
        private Panel _cardBody;
        private Label _lblBodyTitle;
        /// <summary>
        /// Steps matches the "_aboutStep" prefix and numeric suffix of these names, so a new step
        /// needs the same naming and must be added to _cardBody.
        /// </summary>
        private Label _aboutStep1;
        private Label _aboutStep2;
        private Label _aboutStep3;
        private Label _aboutStep4;
        private Label _aboutStep5;
        private Label _aboutStep6;
        private Label _aboutStep7;
        private Label _aboutStep8;
        private Label _aboutStep9;
        private Label _aboutStep10;
        private Button _btnClose;
        private Button _btnChangeLog;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InitializeComponent()
        {
            this._cardTop = new System.Windows.Forms.Panel();
            this._lblVersionCaption = new System.Windows.Forms.Label();
            this._lblVersion = new System.Windows.Forms.Label();
            this._btnCheckUpdate = new System.Windows.Forms.Button();
            this._sep = new System.Windows.Forms.Panel();
            this._lblAboutName = new System.Windows.Forms.Label();
            this._btnWebsite = new System.Windows.Forms.Button();
            this._cardBody = new System.Windows.Forms.Panel();
            this._lblBodyTitle = new System.Windows.Forms.Label();
            this._aboutStep1 = new System.Windows.Forms.Label();
            this._aboutStep2 = new System.Windows.Forms.Label();
            this._aboutStep3 = new System.Windows.Forms.Label();
            this._aboutStep4 = new System.Windows.Forms.Label();
            this._aboutStep5 = new System.Windows.Forms.Label();
            this._aboutStep6 = new System.Windows.Forms.Label();
            this._aboutStep7 = new System.Windows.Forms.Label();
            this._aboutStep8 = new System.Windows.Forms.Label();
            this._aboutStep9 = new System.Windows.Forms.Label();
            this._aboutStep10 = new System.Windows.Forms.Label();
            this._btnClose = new System.Windows.Forms.Button();
            this._btnChangeLog = new System.Windows.Forms.Button();
            this._cardTop.SuspendLayout();
            this._cardBody.SuspendLayout();
            this.SuspendLayout();
            //
            // _cardTop
            //
            this._cardTop.BackColor = System.Drawing.Color.White;
            this._cardTop.Controls.Add(this._lblVersionCaption);
            this._cardTop.Controls.Add(this._lblVersion);
            this._cardTop.Controls.Add(this._btnCheckUpdate);
            this._cardTop.Controls.Add(this._sep);
            this._cardTop.Controls.Add(this._lblAboutName);
            this._cardTop.Controls.Add(this._btnChangeLog);
            this._cardTop.Controls.Add(this._btnWebsite);
            this._cardTop.Location = new System.Drawing.Point(14, 14);
            this._cardTop.Name = "_cardTop";
            this._cardTop.Size = new System.Drawing.Size(692, 112);
            this._cardTop.TabIndex = 0;
            //
            // _lblVersionCaption
            //
            this._lblVersionCaption.Font = new System.Drawing.Font("Segoe UI", 9F);
            this._lblVersionCaption.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._lblVersionCaption.Location = new System.Drawing.Point(38, 26);
            this._lblVersionCaption.Name = "_lblVersionCaption";
            this._lblVersionCaption.Size = new System.Drawing.Size(72, 20);
            this._lblVersionCaption.TabIndex = 0;
            this._lblVersionCaption.Text = "当前版本：";
            this._lblVersionCaption.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // _lblVersion
            //
            this._lblVersion.Font = new System.Drawing.Font("Segoe UI", 9F);
            this._lblVersion.ForeColor = System.Drawing.Color.FromArgb(140, 148, 160);
            this._lblVersion.Location = new System.Drawing.Point(110, 26);
            this._lblVersion.Name = "_lblVersion";
            this._lblVersion.Size = new System.Drawing.Size(300, 20);
            this._lblVersion.TabIndex = 1;
            this._lblVersion.Text = "1.0.0";
            this._lblVersion.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // _btnCheckUpdate
            //
            this._btnCheckUpdate.BackColor = System.Drawing.Color.White;
            this._btnCheckUpdate.Cursor = System.Windows.Forms.Cursors.Hand;
            this._btnCheckUpdate.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(220, 226, 234);
            this._btnCheckUpdate.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnCheckUpdate.Font = new System.Drawing.Font("Segoe UI", 9F);
            this._btnCheckUpdate.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._btnCheckUpdate.Location = new System.Drawing.Point(544, 20);
            this._btnCheckUpdate.Name = "_btnCheckUpdate";
            this._btnCheckUpdate.Size = new System.Drawing.Size(112, 32);
            this._btnCheckUpdate.TabIndex = 2;
            this._btnCheckUpdate.Text = "检查更新";
            this._btnCheckUpdate.UseVisualStyleBackColor = false;
            //
            // _sep
            //
            this._sep.BackColor = System.Drawing.Color.FromArgb(232, 236, 242);
            this._sep.Location = new System.Drawing.Point(38, 56);
            this._sep.Name = "_sep";
            this._sep.Size = new System.Drawing.Size(506, 1);
            this._sep.TabIndex = 3;
            //
            // _lblAboutName
            //
            this._lblAboutName.Font = new System.Drawing.Font("Segoe UI", 9F);
            this._lblAboutName.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._lblAboutName.Location = new System.Drawing.Point(38, 70);
            this._lblAboutName.Name = "_lblAboutName";
            this._lblAboutName.Size = new System.Drawing.Size(480, 20);
            this._lblAboutName.TabIndex = 4;
            this._lblAboutName.Text = "pelneRia支持Modbus RTU 和TCP客户端/服务端读写调试";
            this._lblAboutName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // _btnWebsite
            //
            this._btnWebsite.BackColor = System.Drawing.Color.White;
            this._btnWebsite.Cursor = System.Windows.Forms.Cursors.Hand;
            this._btnWebsite.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(220, 226, 234);
            this._btnWebsite.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnWebsite.Font = new System.Drawing.Font("Segoe UI", 9F);
            this._btnWebsite.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._btnWebsite.Location = new System.Drawing.Point(544, 64);
            this._btnWebsite.Name = "_btnWebsite";
            this._btnWebsite.Size = new System.Drawing.Size(112, 32);
            this._btnWebsite.TabIndex = 5;
            this._btnWebsite.Text = "产品主页";
            this._btnWebsite.UseVisualStyleBackColor = false;
            //
            // _cardBody
            //
            this._cardBody.BackColor = System.Drawing.Color.FromArgb(247, 249, 252);
            this._cardBody.Controls.Add(this._lblBodyTitle);
            this._cardBody.Controls.Add(this._aboutStep1);
            this._cardBody.Controls.Add(this._aboutStep2);
            this._cardBody.Controls.Add(this._aboutStep3);
            this._cardBody.Controls.Add(this._aboutStep4);
            this._cardBody.Controls.Add(this._aboutStep5);
            this._cardBody.Controls.Add(this._aboutStep6);
            this._cardBody.Controls.Add(this._aboutStep7);
            this._cardBody.Controls.Add(this._aboutStep8);
            this._cardBody.Controls.Add(this._aboutStep9);
            this._cardBody.Controls.Add(this._aboutStep10);
            this._cardBody.Location = new System.Drawing.Point(14, 140);
            this._cardBody.Name = "_cardBody";
            this._cardBody.Size = new System.Drawing.Size(692, 326);
            this._cardBody.TabIndex = 1;
            //
            // _lblBodyTitle
            //
            this._lblBodyTitle.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this._lblBodyTitle.ForeColor = System.Drawing.Color.FromArgb(42, 108, 178);
            this._lblBodyTitle.Location = new System.Drawing.Point(20, 18);
            this._lblBodyTitle.Name = "_lblBodyTitle";
            this._lblBodyTitle.Size = new System.Drawing.Size(620, 22);
            this._lblBodyTitle.TabIndex = 0;
            this._lblBodyTitle.Text = "Modbus调试工具功能与使用方法简介";
            this._lblBodyTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            //
            // _aboutStep1
            //
            this._aboutStep1.Font = new System.Drawing.Font("Segoe UI", 9F);
            this._aboutStep1.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._aboutStep1.Location = new System.Drawing.Point(44, 54);
            this._aboutStep1.Name = "_aboutStep1";
            this._aboutStep1.Size = new System.Drawing.Size(620, 20);
            this._aboutStep1.TabIndex = 1;
            this._aboutStep1.Text = "1.先选择模拟角色：单击界面上传\"客户端主机\"或 \"服务器\"按钮";
            //
            // _aboutStep2
            //
            this._aboutStep2.Font = new System.Drawing.Font("Segoe UI", 9F);
            this._aboutStep2.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._aboutStep2.Location = new System.Drawing.Point(44, 79);
            this._aboutStep2.Name = "_aboutStep2";
            this._aboutStep2.Size = new System.Drawing.Size(620, 20);
            this._aboutStep2.TabIndex = 2;
            this._aboutStep2.Text = "2.再设置通信方式，包括站号，连接端口和通信波特率";
            //
            // _aboutStep3
            //
            this._aboutStep3.Font = new System.Drawing.Font("Segoe UI", 9F);
            this._aboutStep3.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._aboutStep3.Location = new System.Drawing.Point(44, 104);
            this._aboutStep3.Name = "_aboutStep3";
            this._aboutStep3.Size = new System.Drawing.Size(620, 20);
            this._aboutStep3.TabIndex = 3;
            this._aboutStep3.Text = "3.接着通过功能码和数据内容编辑区选择和编辑数据读写命令";
            //
            // _aboutStep4
            //
            this._aboutStep4.Font = new System.Drawing.Font("Segoe UI", 9F);
            this._aboutStep4.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._aboutStep4.Location = new System.Drawing.Point(44, 129);
            this._aboutStep4.Name = "_aboutStep4";
            this._aboutStep4.Size = new System.Drawing.Size(620, 20);
            this._aboutStep4.TabIndex = 4;
            this._aboutStep4.Text = "4.单击\"连接\"按钮或使用键盘\"Alt+C\"组合键进行Modbus连接";
            //
            // _aboutStep5
            //
            this._aboutStep5.Font = new System.Drawing.Font("Segoe UI", 9F);
            this._aboutStep5.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._aboutStep5.Location = new System.Drawing.Point(44, 154);
            this._aboutStep5.Name = "_aboutStep5";
            this._aboutStep5.Size = new System.Drawing.Size(620, 20);
            this._aboutStep5.TabIndex = 5;
            this._aboutStep5.Text = "5.连接成功后，将发现设置的连接状态客户端，点击单个连接或双击空白处建立连接";
            //
            // _aboutStep6
            //
            this._aboutStep6.Font = new System.Drawing.Font("Segoe UI", 9F);
            this._aboutStep6.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._aboutStep6.Location = new System.Drawing.Point(44, 179);
            this._aboutStep6.Name = "_aboutStep6";
            this._aboutStep6.Size = new System.Drawing.Size(620, 20);
            this._aboutStep6.TabIndex = 6;
            this._aboutStep6.Text = "6.通信指示区域的界面上使用来自右侧滑出的颜色条观察通信状态和方向";
            this._aboutStep7.Font = new System.Drawing.Font("Segoe UI", 9F);
            this._aboutStep7.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._aboutStep7.Location = new System.Drawing.Point(44, 204);
            this._aboutStep7.Name = "_aboutStep7";
            this._aboutStep7.Size = new System.Drawing.Size(620, 20);
            this._aboutStep7.TabIndex = 7;
            this._aboutStep7.Text = "7.打开端口和关闭端口，相当于打开和关闭阀门，控制通信通断";
            //
            // _aboutStep8
            //
            this._aboutStep8.Font = new System.Drawing.Font("Segoe UI", 9F);
            this._aboutStep8.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._aboutStep8.Location = new System.Drawing.Point(44, 229);
            this._aboutStep8.Name = "_aboutStep8";
            this._aboutStep8.Size = new System.Drawing.Size(620, 20);
            this._aboutStep8.TabIndex = 8;
            this._aboutStep8.Text = "8.客户端主机方式下观察响应报文内容、帧类型和出错码等";
            this._aboutStep9.Font = new System.Drawing.Font("Segoe UI", 9F);
            this._aboutStep9.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._aboutStep9.Location = new System.Drawing.Point(44, 254);
            this._aboutStep9.Name = "_aboutStep9";
            this._aboutStep9.Size = new System.Drawing.Size(620, 20);
            this._aboutStep9.TabIndex = 9;
            this._aboutStep9.Text = "9.服务端主机方式下观察收发报文的数据，占用内存和线圈的变化";
            this._aboutStep10.Font = new System.Drawing.Font("Segoe UI", 9F);
            this._aboutStep10.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._aboutStep10.Location = new System.Drawing.Point(44, 279);
            this._aboutStep10.Name = "_aboutStep10";
            this._aboutStep10.Size = new System.Drawing.Size(620, 20);
            this._aboutStep10.TabIndex = 10;
            this._aboutStep10.Text = "10.通信日志区域,可选择单条日志复制或整体复制到外部共享记录";
            //
            // _btnChangeLog
            //
            this._btnChangeLog.BackColor = System.Drawing.Color.White;
            this._btnChangeLog.Cursor = System.Windows.Forms.Cursors.Hand;
            this._btnChangeLog.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(220, 226, 234);
            this._btnChangeLog.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnChangeLog.Font = new System.Drawing.Font("Segoe UI", 9F);
            this._btnChangeLog.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._btnChangeLog.Location = new System.Drawing.Point(424, 20);
            this._btnChangeLog.Name = "_btnChangeLog";
            this._btnChangeLog.Size = new System.Drawing.Size(112, 32);
            this._btnChangeLog.TabIndex = 6;
            this._btnChangeLog.Text = "更改日志";
            this._btnChangeLog.UseVisualStyleBackColor = false;

            //
            // _btnClose
            //
            this._btnClose.BackColor = System.Drawing.Color.FromArgb(42, 108, 178);
            this._btnClose.Cursor = System.Windows.Forms.Cursors.Hand;
            this._btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._btnClose.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(42, 108, 178);
            this._btnClose.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnClose.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this._btnClose.ForeColor = System.Drawing.Color.White;
            this._btnClose.Location = new System.Drawing.Point(610, 490);
            this._btnClose.Name = "_btnClose";
            this._btnClose.Size = new System.Drawing.Size(96, 32);
            this._btnClose.TabIndex = 2;
            this._btnClose.Text = "关闭";
            this._btnClose.UseVisualStyleBackColor = false;
            //
            // AboutDialog
            //
            this.BackColor = System.Drawing.Color.FromArgb(245, 246, 248);
            this.CancelButton = this._btnClose;
            this.ClientSize = new System.Drawing.Size(720, 540);
            this.Controls.Add(this._cardTop);
            this.Controls.Add(this._cardBody);
            this.Controls.Add(this._btnClose);
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AboutDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "关于pelneRia";
            this._cardTop.ResumeLayout(false);
            this._cardBody.ResumeLayout(false);
            this.ResumeLayout(false);

        }
    }
}
