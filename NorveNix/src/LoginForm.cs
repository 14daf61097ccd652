using System;
using System.Drawing;
using System.Windows.Forms;

namespace NorveNix
{
    /// <summary>
    /// The login screen. A successful ApiClient.LoginAsync starts the session and closes the form
    /// with DialogResult.OK; the forgot-password link opens ResetPasswordForm.
    /// </summary>
    public class LoginForm : Form
    {
        private Label titleLabel, lblEmail, lblPassword;
        private TextBox txtEmail, txtPassword;
        private Button btnLogin;
        private LinkLabel forgotPasswordLabel;

        public LoginForm()
        {
            InitializeComponent();
        }

        private async void btnLogin_Click(object? sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtEmail.Text) || string.IsNullOrEmpty(txtPassword.Text)) { MessageBox.Show("لطفا ایمیل و رمز عبور را وارد کنید.", "خطا", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            btnLogin.Enabled = false; btnLogin.Text = "در حال ورود...";

            LoginResult result = await ApiClient.LoginAsync(txtEmail.Text.Trim(), txtPassword.Text);

            if (result.Success)
            {
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            else
            {
                MessageBox.Show(result.Message, "خطا", MessageBoxButtons.OK, MessageBoxIcon.Error);
                btnLogin.Enabled = true; btnLogin.Text = "ورود";
            }
        }

        private void ForgotPasswordLabel_Click(object? sender, EventArgs e)
        {
            using (var resetPasswordForm = new ResetPasswordForm())
            {
                resetPasswordForm.ShowDialog(this);
            }
        }

        private void InitializeComponent()
        {
            Color surfaceLight = Color.FromArgb(41, 43, 47);
            Color textMain = Color.FromArgb(220, 221, 222);
            Color textMuted = Color.FromArgb(148, 150, 152);
            Color primary = Color.FromArgb(155, 89, 182);

            titleLabel = new Label(); lblEmail = new Label(); lblPassword = new Label();
            txtEmail = new TextBox(); txtPassword = new TextBox();
            btnLogin = new Button(); forgotPasswordLabel = new LinkLabel();

            this.SuspendLayout();
            this.ClientSize = new Size(380, 420);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Name = "LoginForm";
            this.Text = "ورود";
            this.BackColor = surfaceLight;

            titleLabel.Text = "ورود به حساب کاربری"; titleLabel.Font = new Font("Segoe UI", 16F, FontStyle.Bold); titleLabel.ForeColor = textMain; titleLabel.Location = new Point(0, 40); titleLabel.Size = new Size(380, 35); titleLabel.TextAlign = ContentAlignment.MiddleCenter;

            lblEmail.AutoSize = true; lblEmail.ForeColor = textMain; lblEmail.Location = new Point(300, 110); lblEmail.Font = new Font("Segoe UI", 10F, FontStyle.Regular); lblEmail.Text = "ایمیل"; lblEmail.RightToLeft = RightToLeft.Yes;
            txtEmail.Location = new Point(40, 140); txtEmail.Size = new Size(300, 30); txtEmail.BackColor = Color.White; txtEmail.ForeColor = Color.Black; txtEmail.Font = new Font("Segoe UI", 11F, FontStyle.Regular);

            lblPassword.AutoSize = true; lblPassword.ForeColor = textMain; lblPassword.Location = new Point(280, 185); lblPassword.Font = new Font("Segoe UI", 10F, FontStyle.Regular); lblPassword.Text = "رمز عبور"; lblPassword.RightToLeft = RightToLeft.Yes;
            txtPassword.Location = new Point(40, 215); txtPassword.Size = new Size(300, 30); txtPassword.PasswordChar = '●'; txtPassword.BackColor = Color.White; txtPassword.ForeColor = Color.Black; txtPassword.Font = new Font("Segoe UI", 11F, FontStyle.Regular);

            btnLogin.Location = new Point(40, 275); btnLogin.Size = new Size(300, 45); btnLogin.Text = "ورود"; btnLogin.BackColor = primary; btnLogin.ForeColor = Color.White; btnLogin.FlatStyle = FlatStyle.Flat; btnLogin.FlatAppearance.BorderSize = 0; btnLogin.Font = new Font("Segoe UI", 12F, FontStyle.Bold); btnLogin.Click += new EventHandler(btnLogin_Click);

            forgotPasswordLabel.Text = "رمز عبور خود را فراموش کرده‌اید؟"; forgotPasswordLabel.LinkColor = textMuted; forgotPasswordLabel.Location = new Point(0, 345); forgotPasswordLabel.Size = new Size(380, 20); forgotPasswordLabel.TextAlign = ContentAlignment.MiddleCenter; forgotPasswordLabel.Click += new EventHandler(this.ForgotPasswordLabel_Click);

            this.Controls.AddRange(new Control[] { titleLabel, lblEmail, txtEmail, lblPassword, txtPassword, btnLogin, forgotPasswordLabel });
            this.AcceptButton = btnLogin;
            this.ResumeLayout(false);
        }
    }
}
