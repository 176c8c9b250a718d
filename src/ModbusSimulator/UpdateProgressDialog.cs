/*
 * Runs an update download on a background thread and mirrors its progress in a small fixed window.
 * When the window is shown, Dialog_Shown starts a 90 ms UI timer and the download thread. The
 * thread reports byte counts through PostProgress, which throttles them and passes them to
 * ApplyProgress on the UI thread through BeginInvoke. The volatile _cancel flag, set by the cancel
 * button or by closing the window, is how the UI asks the download to stop. When Download returns,
 * Finish runs once on the UI thread, stores SavedPath and ErrorMessage and closes the window, and
 * _finished makes any later progress post or timer tick do nothing.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace zenrelin.ModbusSimulator
{
    //在线更新的下载进度窗口。
    //显示阶段:下载数据包大小 / 下载速度 / 进度条 / 取消。
    internal sealed class UpdateProgressDialog : Form
    {
        /// <summary>
        /// Fixed at construction and passed unchanged to UpdateService.Download.
        /// </summary>
        private readonly string _url;
        private readonly string _folder;
        private readonly string _version;

        /// <summary>
        /// A UI-thread timer, so Tick handlers may touch controls directly; it is disposed in the
        /// FormClosed handler.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer;
        /// <summary>
        /// Volatile because the UI thread writes it and the download thread polls it through the
        /// lambda passed to Download.
        /// </summary>
        private volatile bool _cancel;
        /// <summary>
        /// Set only by Finish, and touched only on the UI thread.
        /// </summary>
        private bool _finished;

        private DateTime _startedAt;
        /// <summary>
        /// Read and written only on the download thread, by PostProgress.
        /// </summary>
        private int _lastPostTick;

        private int _percent;            // <0 表示总大小未知(不确定进度)
        /// <summary>
        /// Latest counts copied by ApplyProgress for SpeedText; _total stays -1 until a report
        /// arrives.
        /// </summary>
        private long _received;
        private long _total;
        /// <summary>
        /// Pixel offset that grows without bound; BarTrack_Paint wraps it with a modulo.
        /// </summary>
        private int _marquee;

        //下载结果
        public string SavedPath { get; private set; }
        public string ErrorMessage { get; private set; }
        /// <summary>
        /// Stays true once cancel was asked for, even if the download then completed.
        /// </summary>
        public bool Canceled { get { return _cancel; } }

        public UpdateProgressDialog(string url, string folder, string version)
        {
            // Start in unknown-size mode, so the bar animates as a marquee until a report carries
            // a positive total.
            _percent = -1;
            _total = -1;

            InitializeComponent();

            _url = url;
            _folder = folder;
            _version = version;

            _lblSub.Text = "版本 " + version + "    " + folder;
            _lblSub.AutoEllipsis = true;

            _btnCancel.Click += BtnCancel_Click;
            _barTrack.Paint += BarTrack_Paint;
            Shown += Dialog_Shown;
            FormClosing += Dialog_FormClosing;
            FormClosed += (sender, e) => _timer.Dispose();

            _timer = new System.Windows.Forms.Timer();
            _timer.Interval = 90;
            _timer.Tick += Timer_Tick;
        }

        /// <summary>
        /// Timing starts here, when the window appears, so the speed is measured from the same
        /// moment the thread starts.
        /// </summary>
        private void Dialog_Shown(object sender, EventArgs e)
        {
            _startedAt = DateTime.Now;
            _timer.Start();

            // A background thread does not keep the process alive if the application exits
            // mid-download.
            Thread th = new Thread(DownloadThread);
            th.IsBackground = true;
            th.Name = "ModbusSim-UpdateDownload";
            th.Start();
        }

        private void DownloadThread()
        {
            string saved;
            string error;
            // Blocks this thread until the download ends; the progress callback and the cancel
            // check both run here.
            bool ok = UpdateService.Download(_url, _folder, _version, PostProgress, () => _cancel, out saved, out error);
            // If the window is already gone, BeginInvoke throws; catching these exceptions means
            // the result is quietly dropped.
            try { BeginInvoke((Action)delegate { Finish(ok, saved, error); }); }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        //节流到每 100ms 一次,只由下载线程调用。
        private void PostProgress(long got, long total)
        {
            int now = Environment.TickCount;
            // Forwards at most one report per 100 ms, except the report where got reaches a
            // positive total, so 100% is always shown. With reports at ticks 1000, 1050 and 1120,
            // the one at 1050 is dropped.
            if (!(total > 0 && got >= total) && (now - _lastPostTick) < 100)
            {
                return;
            }
            _lastPostTick = now;
            try { BeginInvoke((Action)delegate { ApplyProgress(got, total); }); }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        private void ApplyProgress(long got, long total)
        {
            if (_finished)
            {
                return;
            }
            _received = got;
            _total = total;

            if (total > 0)
            {
                // For example, 3,500,000 of 10,000,000 bytes gives 35; the clamp covers got
                // exceeding total.
                int pct = (int)(got * 100 / total);
                if (pct > 100)
                {
                    pct = 100;
                }
                _percent = pct;
                _lblStat.Text = "下载数据包: " + Fmt(got) + " / " + Fmt(total) + "  " + pct + "%";
            }
            else
            {
                _percent = -1;
                _lblStat.Text = "下载数据包: " + Fmt(got);
            }

            _lblSpeed.Text = SpeedText();
            _barTrack.Invalidate();
        }

        //关窗。Modal 用 DialogResult 关闭;非 Modal 用 Close()。
        private void Finish(bool ok, string saved, string error)
        {
            if (_finished)
            {
                return;
            }
            _finished = true;
            _timer.Stop();
            SavedPath = saved;
            ErrorMessage = error;
            // Setting DialogResult closes a modal dialog and hands ShowDialog its value: OK only
            // on success, and Cancel for both failure and cancel.
            if (Modal)
            {
                DialogResult = ok ? DialogResult.OK : DialogResult.Cancel;
                return;
            }
            // Close raises FormClosing, but _finished is already true, so _cancel is not set.
            Close();
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            // Only asks for a stop; the window stays open until Download returns and Finish closes
            // it.
            _cancel = true;
            _btnCancel.Enabled = false;
            _lblSpeed.Text = "正在取消...";
        }

        private void Dialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing before the end lets the window go at once while the thread runs on until it
            // sees the flag.
            if (!_finished)
            {
                _cancel = true;
            }
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            if (_finished)
            {
                return;
            }
            // With an unknown size the bar advances; with a known size the speed and ETA are
            // refreshed between throttled reports.
            if (_percent < 0)
            {
                _marquee += 6;
                _barTrack.Invalidate();
            }
            else
            {
                _lblSpeed.Text = SpeedText();
            }
        }

        private string SpeedText()
        {
            double elapsed = (DateTime.Now - _startedAt).TotalSeconds;
            // Returns an empty string during the first 0.6 s and before any bytes arrive, to avoid
            // wild early rates.
            if (elapsed < 0.6 || _received <= 0)
            {
                return "";
            }
            // Average rate since the start. For example, 2,097,152 bytes in 4 s gives "512.0
            // KB/秒", and with a 4,194,304-byte total the ETA is 4 s.
            double speed = _received / elapsed;
            string s = Fmt((long)speed) + "/秒";
            if (_total > 0 && speed > 1024)
            {
                double eta = (_total - _received) / speed;
                s += eta >= 1 ? "  剩余约 " + ((int)Math.Ceiling(eta)).ToString() + "秒" : "  即将完成";
            }
            return s;
        }

        //进度条(Graphics 自绘)。
        private void BarTrack_Paint(object sender, PaintEventArgs e)
        {
            Rectangle rc = _barTrack.ClientRectangle;
            using (Pen border = new Pen(Ui.Border))
            {
                // The border is inset by one pixel so its right and bottom edges stay inside the
                // client area.
                e.Graphics.DrawRectangle(border, 0, 0, rc.Width - 1, rc.Height - 1);
            }
            int innerW = rc.Width - 4;
            if (innerW <= 0)
            {
                return;
            }

            if (_percent >= 0)
            {
                // With a 428 px panel, innerW is 424, so 35% fills 148 px.
                int fillW = innerW * _percent / 100;
                if (fillW <= 0)
                {
                    return;
                }
                using (SolidBrush fill = new SolidBrush(Ui.Primary))
                {
                    e.Graphics.FillRectangle(fill, 2, 2, fillW, rc.Height - 4);
                }
                return;
            }

            // The segment is a quarter of the track, 40 px at least, capped at the track width.
            // For innerW 424, segW is 106 and x cycles from 2 to 320, then jumps back.
            int segW = innerW / 4;
            if (segW < 40)
            {
                segW = 40;
            }
            if (segW > innerW)
            {
                segW = innerW;
            }
            int x = 2 + (_marquee % (innerW - segW + 1));
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(140, Ui.Primary)))
            {
                e.Graphics.FillRectangle(fill, x, 2, segW, rc.Height - 4);
            }
        }

        /// <summary>
        /// Uses binary units with one decimal in invariant culture: 1536 gives "1.5 KB" and
        /// 5,242,880 gives "5.0 MB", and MB is the largest unit.
        /// </summary>
        private static string Fmt(long bytes)
        {
            if (bytes < 1024)
            {
                return bytes.ToString(CultureInfo.InvariantCulture) + " B";
            }
            double kb = bytes / 1024.0;
            if (kb < 1024)
            {
                return kb.ToString("0.0", CultureInfo.InvariantCulture) + " KB";
            }
            return (kb / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.Windows.Forms.Label _lblTitle;
        private System.Windows.Forms.Label _lblSub;
        private System.Windows.Forms.Panel _barTrack;
        private System.Windows.Forms.Label _lblStat;
        private System.Windows.Forms.Label _lblSpeed;
        private System.Windows.Forms.Button _btnCancel;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Lays out the controls in fixed pixels, and AutoScaleMode None keeps them from scaling
        /// with DPI or font.
        /// </summary>
        private void InitializeComponent()
        {
            this._lblTitle = new System.Windows.Forms.Label();
            this._lblSub = new System.Windows.Forms.Label();
            this._barTrack = new System.Windows.Forms.Panel();
            this._lblStat = new System.Windows.Forms.Label();
            this._lblSpeed = new System.Windows.Forms.Label();
            this._btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();

            this._lblTitle.AutoSize = false;
            this._lblTitle.Font = new System.Drawing.Font("微软雅黑", 12F, System.Drawing.FontStyle.Bold);
            this._lblTitle.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._lblTitle.Location = new System.Drawing.Point(16, 12);
            this._lblTitle.Name = "_lblTitle";
            this._lblTitle.Size = new System.Drawing.Size(428, 26);
            this._lblTitle.TabIndex = 0;
            this._lblTitle.Text = "正在下载更新,请稍候...";
            this._lblTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            this._lblSub.AutoSize = false;
            this._lblSub.Font = new System.Drawing.Font("微软雅黑", 8.5F);
            this._lblSub.ForeColor = System.Drawing.Color.FromArgb(110, 120, 135);
            this._lblSub.Location = new System.Drawing.Point(16, 42);
            this._lblSub.Name = "_lblSub";
            this._lblSub.Size = new System.Drawing.Size(428, 20);
            this._lblSub.TabIndex = 1;
            this._lblSub.Text = "版本 ...";
            this._lblSub.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            this._barTrack.BackColor = System.Drawing.Color.FromArgb(247, 249, 252);
            this._barTrack.Location = new System.Drawing.Point(16, 68);
            this._barTrack.Name = "_barTrack";
            this._barTrack.Size = new System.Drawing.Size(428, 18);
            this._barTrack.TabIndex = 2;

            this._lblStat.AutoSize = false;
            this._lblStat.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._lblStat.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._lblStat.Location = new System.Drawing.Point(16, 94);
            this._lblStat.Name = "_lblStat";
            this._lblStat.Size = new System.Drawing.Size(262, 20);
            this._lblStat.TabIndex = 3;
            this._lblStat.Text = "下载数据包: 0 KB";
            this._lblStat.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            this._lblSpeed.AutoSize = false;
            this._lblSpeed.Font = new System.Drawing.Font("微软雅黑", 8.5F);
            this._lblSpeed.ForeColor = System.Drawing.Color.FromArgb(110, 120, 135);
            this._lblSpeed.Location = new System.Drawing.Point(282, 94);
            this._lblSpeed.Name = "_lblSpeed";
            this._lblSpeed.Size = new System.Drawing.Size(162, 20);
            this._lblSpeed.TabIndex = 4;
            this._lblSpeed.Text = "";
            this._lblSpeed.TextAlign = System.Drawing.ContentAlignment.MiddleRight;

            this._btnCancel.BackColor = System.Drawing.Color.White;
            this._btnCancel.Cursor = System.Windows.Forms.Cursors.Hand;
            this._btnCancel.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(220, 226, 234);
            this._btnCancel.FlatAppearance.BorderSize = 1;
            this._btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this._btnCancel.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._btnCancel.ForeColor = System.Drawing.Color.FromArgb(38, 46, 58);
            this._btnCancel.Location = new System.Drawing.Point(348, 128);
            this._btnCancel.Name = "_btnCancel";
            this._btnCancel.Size = new System.Drawing.Size(96, 27);
            this._btnCancel.TabIndex = 5;
            this._btnCancel.Text = "取消下载";
            this._btnCancel.UseVisualStyleBackColor = false;

            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.FromArgb(245, 246, 248);
            this.ClientSize = new System.Drawing.Size(460, 172);
            this.Controls.Add(this._lblTitle);
            this.Controls.Add(this._lblSub);
            this.Controls.Add(this._barTrack);
            this.Controls.Add(this._lblStat);
            this.Controls.Add(this._lblSpeed);
            this.Controls.Add(this._btnCancel);
            this.Font = new System.Drawing.Font("微软雅黑", 9F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UpdateProgressDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "正在更新";
            this.ResumeLayout(false);
        }
    }
}
