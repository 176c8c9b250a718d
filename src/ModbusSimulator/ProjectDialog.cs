/*
 * Collects a trimmed project name and description in a modal form that opens either with a default
 * name for a new project or prefilled from an existing one. The static factories build the form
 * and then overwrite the caption, fields and tip through object initializers, which run after the
 * constructor has laid out the controls and bound the events. OK goes through Accept, which closes
 * with DialogResult.OK only for a non-blank name. Callers read ProjectName and Description after
 * ShowDialog returns.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace zenrelin.ModbusSimulator
{
    public class ProjectDialog : Form
    {
        private System.ComponentModel.IContainer components = null;
        private Label _lblName;
        private TextBox _txtName;
        private Label _lblDesc;
        private TextBox _txtDesc;
        private Label _lblTip;
        private Button _btnOk;
        private Button _btnCancel;

        /// <summary>
        /// Trimmed, so "  Line A " yields "Line A".
        /// </summary>
        public string ProjectName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _txtName.Text.Trim(); }
        }

        public string Description
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _txtDesc.Text.Trim(); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ProjectDialog()
        {
            InitializeComponent();
            // Binding here, before the factories' initializers run, means their name assignment
            // fires OnNameTextChanged and sets OK's enabled state.
            BindUiEvents();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BindUiEvents()
        {
            _btnOk.Click += new EventHandler(OnOkClick);
            _txtName.TextChanged += new EventHandler(OnNameTextChanged);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Accept()
        {
            // Accept checks the trimmed name itself rather than relying on the button state, so a
            // name of only spaces keeps the dialog open and returns focus to the name box.
            if (ProjectName.Length == 0)
            {
                MessageBox.Show(this, "str_46316", "str_10732", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                _txtName.Focus();
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ProjectDialog CreateNew(string defaultName)
        {
            // A null or empty defaultName falls back to a fixed string, so the name starts
            // non-blank.
            return new ProjectDialog
            {
                Text = "str_10732",
                _txtName = {
                    Text = ((!string.IsNullOrEmpty(defaultName)) ? defaultName : "str_10732")
                },
                _txtDesc = {
                    Text = ""
                },
                _lblTip = {
                    Text = "str_46336"
                }
            };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ProjectDialog CreateEdit(PlcProject project)
        {
            // A null project gives empty fields, and Accept then refuses OK until a name is typed.
            return new ProjectDialog
            {
                Text = "str_46390",
                _txtName = {
                    Text = ((project != null) ? project.Name : "")
                },
                _txtDesc = {
                    Text = ((project != null) ? project.Description : "")
                },
                _lblTip = {
                    Text = "str_46402"
                }
            };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Tab order 0 to 6 runs top to bottom; AcceptButton and CancelButton map Enter to OK and
        /// Esc to Cancel.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            SuspendLayout();
            _lblName = new Label();
            _txtName = new TextBox();
            _lblDesc = new Label();
            _txtDesc = new TextBox();
            _lblTip = new Label();
            _btnOk = new Button();
            _btnCancel = new Button();
            _lblName.AutoSize = true;
            _lblName.Location = new Point(16, 16);
            _lblName.Name = "str_41268";
            _lblName.Size = new Size(68, 17);
            _lblName.TabIndex = 0;
            _lblName.Text = "str_46442";
            _txtName.Font = new Font("str_17868", 9f, FontStyle.Regular, GraphicsUnit.Point);
            _txtName.Location = new Point(16, 38);
            _txtName.Name = "str_41288";
            _txtName.Size = new Size(388, 23);
            _txtName.TabIndex = 1;
            _lblDesc.AutoSize = true;
            _lblDesc.Location = new Point(16, 74);
            _lblDesc.Name = "str_46454";
            _lblDesc.Size = new Size(68, 17);
            _lblDesc.TabIndex = 2;
            _lblDesc.Text = "str_46474";
            _txtDesc.Font = new Font("str_17868", 9f, FontStyle.Regular, GraphicsUnit.Point);
            _txtDesc.Location = new Point(16, 96);
            _txtDesc.Multiline = true;
            _txtDesc.Name = "str_46486";
            _txtDesc.ScrollBars = ScrollBars.Vertical;
            _txtDesc.Size = new Size(388, 96);
            _txtDesc.TabIndex = 3;
            _lblTip.Font = new Font("str_17868", 8.5f, FontStyle.Regular, GraphicsUnit.Point);
            _lblTip.ForeColor = Color.FromArgb(120, 130, 145);
            _lblTip.Location = new Point(16, 198);
            _lblTip.Name = "str_32504";
            _lblTip.Size = new Size(388, 20);
            _lblTip.TabIndex = 4;
            _lblTip.Text = "str_46336";
            _btnOk.BackColor = Color.FromArgb(42, 108, 178);
            _btnOk.Cursor = Cursors.Hand;
            _btnOk.FlatAppearance.BorderColor = Color.FromArgb(42, 108, 178);
            _btnOk.FlatStyle = FlatStyle.Flat;
            _btnOk.Font = new Font("str_17868", 9f, FontStyle.Bold, GraphicsUnit.Point);
            _btnOk.ForeColor = Color.White;
            _btnOk.Location = new Point(226, 224);
            _btnOk.Name = "str_34462";
            _btnOk.Size = new Size(84, 28);
            _btnOk.TabIndex = 5;
            _btnOk.Text = "str_34478";
            _btnOk.UseVisualStyleBackColor = false;
            _btnCancel.BackColor = Color.White;
            _btnCancel.Cursor = Cursors.Hand;
            _btnCancel.DialogResult = DialogResult.Cancel;
            _btnCancel.FlatAppearance.BorderColor = Color.FromArgb(220, 226, 234);
            _btnCancel.FlatStyle = FlatStyle.Flat;
            _btnCancel.ForeColor = Color.FromArgb(38, 46, 58);
            _btnCancel.Location = new Point(320, 224);
            _btnCancel.Name = "str_34486";
            _btnCancel.Size = new Size(84, 28);
            _btnCancel.TabIndex = 6;
            _btnCancel.Text = "str_34510";
            _btnCancel.UseVisualStyleBackColor = false;
            AcceptButton = _btnOk;
            BackColor = Color.White;
            CancelButton = _btnCancel;
            base.ClientSize = new Size(420, 264);
            base.Controls.Add(_lblName);
            base.Controls.Add(_txtName);
            base.Controls.Add(_lblDesc);
            base.Controls.Add(_txtDesc);
            base.Controls.Add(_lblTip);
            base.Controls.Add(_btnOk);
            base.Controls.Add(_btnCancel);
            Font = new Font("str_17868", 9f, FontStyle.Regular, GraphicsUnit.Point);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "str_46506";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "str_10732";
            ResumeLayout(false);
            PerformLayout();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnOkClick(object sender, EventArgs e)
        {
            Accept();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnNameTextChanged(object sender, EventArgs e)
        {
            // Re-evaluated on every edit, so typing "   " disables OK.
            _btnOk.Enabled = _txtName.Text.Trim().Length > 0;
        }
    }
}
