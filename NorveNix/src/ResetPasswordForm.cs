/*
 * Runs a three-step reset flow in one borderless window. SetUIState swaps which controls are shown
 * and which step circle is tagged active. Each button handler awaits an ApiClient call, then moves
 * to the next state on success or re-enables its own button on failure. The later calls read the
 * e-mail again from txtEmail, and the last call reads the code again from txtCode, so those boxes
 * must keep their text across steps. Rounded shapes come from clipping control regions, and
 * dragging is handed to Windows by faking a caption click.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace NorveNix
{
    public class ResetPasswordForm : Form
    {
        private Panel mainPanel;
        private Label titleLabel, infoLabel;
        private Button btnClose;

        private Label lblEmail;
        private TextBox txtEmail;
        private Button btnSendCode;

        /// <summary>
        /// Holds the code box and both password boxes. Steps two and three both show it and differ
        /// only in which of its controls are enabled.
        /// </summary>
        private Panel pnlStep2;
        private Label lblCode;
        private TextBox txtCode;
        private Button btnVerifyCode;
        private Label lblNewPassword;
        private TextBox txtNewPassword;
        private Label lblConfirmPassword;
        private TextBox txtConfirmPassword;
        private Button btnResetPassword;

        private LinkLabel backToLoginLabel;

        /// <summary>
        /// Step indicators drawn by StepCircle_Paint, where a Tag of "active" selects the highlight
        /// colour.
        /// </summary>
        private Label step1Circle, step2Circle, step3Circle;
        private Panel stepLine;

        private System.ComponentModel.IContainer? components = null;

        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();
        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        /// <summary>
        /// Sent together, these make Windows treat a press as a left click on a title bar, so its
        /// own move loop drags the form.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HT_CAPTION = 0x2;

        public ResetPasswordForm()
        {
            InitializeComponent();
            this.mainPanel.Paint += new PaintEventHandler(MainPanel_Paint);

            // Regions are built from the sizes current at this point, so this must follow
            // InitializeComponent; a control resized later keeps the shape clipped here.
            RoundControl(btnSendCode, 20);
            RoundControl(btnVerifyCode, 20);
            RoundControl(btnResetPassword, 20);
            RoundControl(txtEmail, 10);
            RoundControl(txtCode, 10);
            RoundControl(txtNewPassword, 10);
            RoundControl(txtConfirmPassword, 10);

            SetUIState(1);
        }

        /// <summary>
        /// Clips a control to a rounded rectangle by joining four quarter arcs, clockwise from the
        /// top-left corner. Radius is passed as the arc's bounding width and height, so radius 20
        /// gives corners with a 10 px curve. A disposed control or one with zero width or height is
        /// left unclipped.
        /// </summary>
        private void RoundControl(Control ctrl, int radius)
        {
            if (!ctrl.IsDisposed && ctrl.Width > 0 && ctrl.Height > 0)
            {
                using GraphicsPath path = new GraphicsPath();
                path.AddArc(0, 0, radius, radius, 180, 90);
                path.AddArc(ctrl.Width - radius, 0, radius, radius, 270, 90);
                path.AddArc(ctrl.Width - radius, ctrl.Height - radius, radius, radius, 0, 90);
                path.AddArc(0, ctrl.Height - radius, radius, radius, 90, 90);
                path.CloseAllFigures();
                ctrl.Region = new Region(path);
            }
        }

        private void StepCircle_Paint(object? sender, PaintEventArgs e)
        {
            // Fills the client rectangle with a purple ellipse when Tag is "active" and a grey one
            // otherwise, then centres the number on top. A null Tag counts as inactive through the
            // ?. check.
            Label lbl = (Label)sender;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            if (lbl.Tag?.ToString() == "active") using (var brush = new SolidBrush(Color.FromArgb(155, 89, 182))) e.Graphics.FillEllipse(brush, lbl.ClientRectangle);
            else using (var brush = new SolidBrush(Color.FromArgb(148, 150, 152))) e.Graphics.FillEllipse(brush, lbl.ClientRectangle);
            TextRenderer.DrawText(e.Graphics, lbl.Text, lbl.Font, lbl.ClientRectangle, lbl.ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Step three does not set panel visibility, so it relies on step two having shown pnlStep2
        /// first. Any other value only repaints the circles.
        /// </summary>
        private void SetUIState(int step)
        {
            if (step == 1)
            {
                pnlStep2.Visible = false; lblEmail.Visible = true; txtEmail.Visible = true; btnSendCode.Visible = true;
                infoLabel.Text = "ایمیل خود را برای دریافت کد بازیابی وارد کنید.";
                step1Circle.Tag = "active"; step2Circle.Tag = ""; step3Circle.Tag = "";
            }
            else if (step == 2)
            {
                pnlStep2.Visible = true; lblEmail.Visible = false; txtEmail.Visible = false; btnSendCode.Visible = false;
                infoLabel.Text = "کد ارسال شده به ایمیل خود را وارد کنید.";
                step1Circle.Tag = ""; step2Circle.Tag = "active"; step3Circle.Tag = "";
                txtCode.Enabled = true; btnVerifyCode.Enabled = true;
                SetPasswordFieldsEnabled(false);
            }
            else if (step == 3)
            {
                infoLabel.Text = "رمز عبور جدید خود را وارد کنید.";
                step1Circle.Tag = ""; step2Circle.Tag = ""; step3Circle.Tag = "active";
                txtCode.Enabled = false; btnVerifyCode.Enabled = false;
                SetPasswordFieldsEnabled(true);
            }
            // Changing Tag does not repaint, so the circles are invalidated to redraw in their new
            // colours.
            step1Circle.Invalidate(); step2Circle.Invalidate(); step3Circle.Invalidate();
        }

        // ------ منطق کامل بازیابی رمز ------
        private async void btnSendCode_Click(object? sender, EventArgs e)
        {
            // Blank or whitespace-only input stops here without a call, and the address sent is
            // trimmed.
            if (string.IsNullOrWhiteSpace(txtEmail.Text)) { MessageBox.Show("لطفا ایمیل را وارد کنید.", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            // Disabling the button keeps a second click from starting another request while the
            // first is awaited.
            btnSendCode.Enabled = false; btnSendCode.Text = "در حال ارسال...";

            var (success, message) = await ApiClient.SendPasswordResetCodeAsync(txtEmail.Text.Trim());

            // On success the button keeps its busy text and stays disabled, but step two hides it.
            if (success)
            {
                MessageBox.Show(message, "موفقیت", MessageBoxButtons.OK, MessageBoxIcon.Information);
                SetUIState(2);
            }
            else
            {
                MessageBox.Show(message, "خطا", MessageBoxButtons.OK, MessageBoxIcon.Error);
                btnSendCode.Enabled = true; btnSendCode.Text = "ارسال کد";
            }
        }

        private async void btnVerifyCode_Click(object? sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtCode.Text)) { MessageBox.Show("لطفا کد تایید را وارد کنید.", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            btnVerifyCode.Enabled = false; btnVerifyCode.Text = "در حال بررسی...";

            // The e-mail is reread from txtEmail, which is hidden but keeps its text, so both
            // calls name the same account.
            var (success, message) = await ApiClient.VerifyPasswordResetCodeAsync(txtEmail.Text.Trim(), txtCode.Text.Trim());

            if (success)
            {
                MessageBox.Show(message, "موفقیت", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Step three disables the code box, so the code that passed verification is the
                // one sent with the new password.
                SetUIState(3);
            }
            else
            {
                MessageBox.Show(message, "خطا", MessageBoxButtons.OK, MessageBoxIcon.Error);
                btnVerifyCode.Enabled = true; btnVerifyCode.Text = "بررسی کد";
            }
        }

        private async void btnResetPassword_Click(object? sender, EventArgs e)
        {
            // The match is checked before the length, and both checks use the raw text without
            // trimming. For example, a matching 7-character pair passes the first check and stops
            // at the second.
            if (txtNewPassword.Text != txtConfirmPassword.Text) { MessageBox.Show("رمزهای عبور با یکدیگر مطابقت ندارند.", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (txtNewPassword.Text.Length < 8) { MessageBox.Show("رمز عبور باید حداقل ۸ کاراکتر باشد.", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            btnResetPassword.Enabled = false; btnResetPassword.Text = "در حال تغییر...";

            // The passwords are sent untrimmed, unlike the e-mail and the code.
            var (success, message) = await ApiClient.ResetPasswordAsync(txtEmail.Text.Trim(), txtCode.Text.Trim(), txtNewPassword.Text, txtConfirmPassword.Text);

            if (success)
            {
                MessageBox.Show(message, "موفقیت", MessageBoxButtons.OK, MessageBoxIcon.Information);
                this.Close();
            }
            else
            {
                MessageBox.Show(message, "خطا", MessageBoxButtons.OK, MessageBoxIcon.Error);
                btnResetPassword.Enabled = true; btnResetPassword.Text = "تغییر رمز عبور";
            }
        }

        /// <summary>
        /// The labels are toggled too, so they grey out along with their boxes.
        /// </summary>
        private void SetPasswordFieldsEnabled(bool isEnabled)
        {
            lblNewPassword.Enabled = isEnabled; txtNewPassword.Enabled = isEnabled;
            lblConfirmPassword.Enabled = isEnabled; txtConfirmPassword.Enabled = isEnabled;
            btnResetPassword.Enabled = isEnabled;
        }

        /// <summary>
        /// Releasing mouse capture first lets the synthetic caption click start the window's move
        /// loop. Only the left button drags.
        /// </summary>
        private void TitleBar_MouseDown(object? sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                ReleaseCapture();
                SendMessage(this.Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
            }
        }

        private void CloseButton_Click(object? sender, EventArgs e) => this.Close();
        private void BackToLoginLabel_Click(object? sender, EventArgs e) => this.Close();

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region طراحی ظاهری WinForms 

        /// <summary>
        /// Builds every control by hand. The form is magenta and uses magenta as its
        /// TransparencyKey, so only the mainPanel, inset by 20 px, shows. The step circles run
        /// right to left, with step one at x 295 and step three at x 55, over a 2 px line. pnlStep2
        /// starts at y 190, so its children are offset by that: txtCode at y 40 appears at y 230,
        /// where txtEmail sits in step one.
        /// </summary>
        private void InitializeComponent()
        {
            Color surface = Color.FromArgb(30, 32, 37);
            Color surfaceLight = Color.FromArgb(41, 43, 47);
            Color textMain = Color.FromArgb(220, 221, 222);
            Color textMuted = Color.FromArgb(148, 150, 152);
            Color primary = Color.FromArgb(155, 89, 182);

            mainPanel = new Panel();
            titleLabel = new Label();
            infoLabel = new Label();
            btnClose = new Button();

            lblEmail = new Label();
            txtEmail = new TextBox();
            btnSendCode = new Button();

            backToLoginLabel = new LinkLabel();

            step1Circle = new Label(); step2Circle = new Label(); step3Circle = new Label(); stepLine = new Panel();
            pnlStep2 = new Panel();
            lblCode = new Label(); txtCode = new TextBox(); btnVerifyCode = new Button();
            lblNewPassword = new Label(); txtNewPassword = new TextBox();
            lblConfirmPassword = new Label(); txtConfirmPassword = new TextBox(); btnResetPassword = new Button();

            this.mainPanel.SuspendLayout();
            this.pnlStep2.SuspendLayout();
            this.SuspendLayout();

            this.ClientSize = new Size(420, 620);
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Name = "ResetPasswordForm";
            this.BackColor = Color.Magenta;
            this.TransparencyKey = Color.Magenta;

            mainPanel.Location = new Point(20, 20); mainPanel.Size = new Size(380, 580); mainPanel.BackColor = surfaceLight; mainPanel.MouseDown += new MouseEventHandler(this.TitleBar_MouseDown); mainPanel.Paint += new PaintEventHandler(this.MainPanel_Paint);

            titleLabel.Text = "بازیابی رمز عبور"; titleLabel.Font = new Font("Segoe UI", 16F, FontStyle.Bold); titleLabel.ForeColor = textMain; titleLabel.Location = new Point(0, 40); titleLabel.Size = new Size(mainPanel.Width, 35); titleLabel.TextAlign = ContentAlignment.MiddleCenter;

            int stepTop = 100;
            stepLine.BackColor = textMuted; stepLine.Location = new Point(95, stepTop + 14); stepLine.Size = new Size(190, 2);
            step1Circle.Location = new Point(295, stepTop); step2Circle.Location = new Point(175, stepTop); step3Circle.Location = new Point(55, stepTop);

            infoLabel.Text = "ایمیل خود را برای دریافت کد بازیابی وارد کنید."; infoLabel.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular); infoLabel.ForeColor = textMuted; infoLabel.Location = new Point(0, 150); infoLabel.Size = new Size(mainPanel.Width, 20); infoLabel.TextAlign = ContentAlignment.MiddleCenter; infoLabel.RightToLeft = RightToLeft.Yes;

            btnClose.Text = "✕"; btnClose.Location = new Point(mainPanel.Width - 45, 5); btnClose.Size = new Size(40, 30); btnClose.FlatStyle = FlatStyle.Flat; btnClose.FlatAppearance.BorderSize = 0; btnClose.ForeColor = textMuted; btnClose.Click += new EventHandler(this.CloseButton_Click);
            mainPanel.Controls.Add(btnClose);

            lblEmail.AutoSize = true; lblEmail.ForeColor = textMain; lblEmail.Location = new Point(310, 200); lblEmail.Font = new Font("Segoe UI", 10F, FontStyle.Regular); lblEmail.Text = "ایمیل"; lblEmail.RightToLeft = RightToLeft.Yes;
            txtEmail.Location = new Point(40, 230); txtEmail.Size = new Size(300, 45); txtEmail.BackColor = Color.White; txtEmail.ForeColor = Color.Black; txtEmail.Font = new Font("Segoe UI", 11F, FontStyle.Regular);

            btnSendCode.Location = new Point(40, 280); btnSendCode.Size = new Size(300, 45); btnSendCode.Text = "ارسال کد"; btnSendCode.BackColor = primary; btnSendCode.ForeColor = Color.White; btnSendCode.Font = new Font("Segoe UI", 12F, FontStyle.Bold); btnSendCode.Click += new EventHandler(btnSendCode_Click);

            backToLoginLabel.Text = "بازگشت به صفحه ورود"; backToLoginLabel.LinkColor = textMuted; backToLoginLabel.Location = new Point(0, 540); backToLoginLabel.Size = new Size(mainPanel.Width, 20); backToLoginLabel.TextAlign = ContentAlignment.MiddleCenter; backToLoginLabel.Click += new EventHandler(this.BackToLoginLabel_Click);

            mainPanel.Controls.AddRange(new Control[] { titleLabel, stepLine, step1Circle, step2Circle, step3Circle, infoLabel, lblEmail, txtEmail, btnSendCode, pnlStep2, backToLoginLabel });
            this.Controls.Add(mainPanel);

            Label[] circles = { step1Circle, step2Circle, step3Circle };
            for (int i = 0; i < circles.Length; i++)
            {
                circles[i].Size = new Size(30, 30); circles[i].Font = new Font("Segoe UI", 10F, FontStyle.Bold); circles[i].Text = (i + 1).ToString(); circles[i].TextAlign = ContentAlignment.MiddleCenter; circles[i].ForeColor = Color.White; circles[i].Paint += new PaintEventHandler(this.StepCircle_Paint);
            }
            step1Circle.Tag = "active";

            pnlStep2.Location = new Point(0, 190); pnlStep2.Size = new Size(mainPanel.Width, 340); pnlStep2.Visible = false;

            lblCode.AutoSize = true; lblCode.ForeColor = textMain; lblCode.Location = new Point(295, 10); lblCode.Text = "کد تایید"; lblCode.RightToLeft = RightToLeft.Yes;
            txtCode.Location = new Point(40, 40); txtCode.Size = new Size(300, 30); txtCode.BackColor = Color.White; txtCode.ForeColor = Color.Black; txtCode.TextAlign = HorizontalAlignment.Center; txtCode.Font = new Font("Segoe UI", 11F, FontStyle.Regular);
            btnVerifyCode.Location = new Point(40, 85); btnVerifyCode.Size = new Size(300, 45); btnVerifyCode.Text = "بررسی کد"; btnVerifyCode.BackColor = primary; btnVerifyCode.ForeColor = Color.White; btnVerifyCode.Font = new Font("Segoe UI", 12F, FontStyle.Bold); btnVerifyCode.Click += new EventHandler(btnVerifyCode_Click);

            lblNewPassword.AutoSize = true; lblNewPassword.ForeColor = textMain; lblNewPassword.Location = new Point(245, 140); lblNewPassword.Text = "رمز عبور جدید"; lblNewPassword.RightToLeft = RightToLeft.Yes;
            txtNewPassword.Location = new Point(40, 170); txtNewPassword.Size = new Size(300, 30); txtNewPassword.PasswordChar = '●'; txtNewPassword.BackColor = Color.White; txtNewPassword.ForeColor = Color.Black;

            lblConfirmPassword.AutoSize = true; lblConfirmPassword.ForeColor = textMain; lblConfirmPassword.Location = new Point(215, 210); lblConfirmPassword.Text = "تکرار رمز عبور جدید"; lblConfirmPassword.RightToLeft = RightToLeft.Yes;
            txtConfirmPassword.Location = new Point(40, 240); txtConfirmPassword.Size = new Size(300, 30); txtConfirmPassword.PasswordChar = '●'; txtConfirmPassword.BackColor = Color.White; txtConfirmPassword.ForeColor = Color.Black;

            btnResetPassword.Location = new Point(40, 290); btnResetPassword.Size = new Size(300, 45); btnResetPassword.Text = "تغییر رمز عبور"; btnResetPassword.BackColor = primary; btnResetPassword.ForeColor = Color.White; btnResetPassword.Font = new Font("Segoe UI", 12F, FontStyle.Bold); btnResetPassword.Click += new EventHandler(btnResetPassword_Click);

            pnlStep2.Controls.AddRange(new Control[] { lblCode, txtCode, btnVerifyCode, lblNewPassword, txtNewPassword, lblConfirmPassword, txtConfirmPassword, btnResetPassword });

            this.mainPanel.ResumeLayout(false); this.mainPanel.PerformLayout();
            this.pnlStep2.ResumeLayout(false); this.pnlStep2.PerformLayout();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Re-clips the panel to a rounded rectangle with radius 25 on every paint. The path is
        /// disposed right after the Region is built from it.
        /// </summary>
        private void MainPanel_Paint(object? sender, PaintEventArgs e)
        {
            var ctrl = (Panel)sender!; int radius = 25;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var path = GraphicsExtensions.CreateRoundedRectanglePath(ctrl.ClientRectangle, radius))
            {
                ctrl.Region = new Region(path);
            }
        }

        #endregion
    }
}
