using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace NorveNix.Tests
{
    public class LoginAndResetTests
    {
        [Fact]
        public void BlankFieldsWarnAndAWrongPasswordShowsTheServersMessage()
        {
            Ui.Run(async () =>
            {
                var form = new LoginForm();
                form.Show();
                Ui.Get<TextBox>(form, "txtEmail").Text = "sara@example.com";
                Ui.Get<Button>(form, "btnLogin").PerformClick();
                await Ui.Until(() => Ui.Dialogs.Any(d => d.Contains("لطفا ایمیل و رمز عبور را وارد کنید.")));

                Ui.Get<TextBox>(form, "txtPassword").Text = "wrong-password";
                Ui.Get<Button>(form, "btnLogin").PerformClick();
                await Ui.Until(() => Ui.Dialogs.Any(d => d.Contains("These credentials do not match our records.")));
                Assert.True(form.Visible);
            });
        }

        [Fact]
        public void ProgramLogsInOpensTheMainWindowAndExitsThroughTheCountdown()
        {
            Form mainForm = null;
            bool countdownShown = false, optimized = false;
            var driver = new System.Windows.Forms.Timer { Interval = 100 };
            driver.Tick += (s, e) =>
            {
                var forms = Application.OpenForms.Cast<Form>().ToList();
                if (forms.OfType<LoginForm>().FirstOrDefault() is LoginForm login && Ui.Get<Button>(login, "btnLogin").Enabled)
                {
                    Ui.Get<TextBox>(login, "txtEmail").Text = "sara@example.com";
                    Ui.Get<TextBox>(login, "txtPassword").Text = Ui.Password;
                    Ui.Get<Button>(login, "btnLogin").PerformClick();
                }
                countdownShown |= forms.OfType<CountdownForm>().Any();
                if (mainForm == null && forms.OfType<MainForm>().FirstOrDefault() is MainForm main && Ui.Get<ModernDropDown>(main, "countryDropDown").Items.Count > 0)
                {
                    mainForm = main;
                    Ui.Call(main, "ShowPanel", "optimizer");
                    Ui.Get<Button>(main, "optimizerToggleButton").PerformClick();
                }
                if (mainForm != null && Ui.Get<Button>(mainForm, "optimizerToggleButton").Text == "Revert Optimizations" && !countdownShown)
                {
                    optimized = Ui.ActivePowerPlan().Contains("(High performance)");
                    mainForm.Close();
                }
            };
            Ui.Run(async () =>
            {
                driver.Start();
                typeof(LoginForm).Assembly.EntryPoint.Invoke(null, null);
                driver.Dispose();
                await Task.Yield();
            });

            Assert.Equal("sara@example.com", UserSession.CurrentUser.Email);
            Assert.True(optimized && countdownShown);
            Assert.Contains("(Balanced)", Ui.ActivePowerPlan());
        }

        [Fact]
        public void ForgotPasswordResetsInThreeStepsThenTheNewPasswordLogsIn()
        {
            Ui.Run(async () =>
            {
                string email = await Ui.RegisterAsync("first-password");
                var login = new LoginForm();
                login.Show();
                login.BeginInvoke(new Action(() => Ui.Call(Ui.Get<LinkLabel>(login, "forgotPasswordLabel"), "OnClick", EventArgs.Empty)));
                await Ui.Until(() => Application.OpenForms.OfType<ResetPasswordForm>().Any());
                var form = Application.OpenForms.OfType<ResetPasswordForm>().Single();
                var txtEmail = Ui.Get<TextBox>(form, "txtEmail");
                var btnSendCode = Ui.Get<Button>(form, "btnSendCode");
                btnSendCode.PerformClick();
                await Ui.Until(() => Ui.Dialogs.Any(d => d.Contains("لطفا ایمیل را وارد کنید.")));

                txtEmail.Text = email;
                btnSendCode.PerformClick();
                await Ui.Until(() => Ui.Get<Panel>(form, "pnlStep2").Visible);
                Ui.Get<TextBox>(form, "txtCode").Text = Ui.LastCode(email);
                Ui.Get<Button>(form, "btnVerifyCode").PerformClick();
                var txtNewPassword = Ui.Get<TextBox>(form, "txtNewPassword");
                await Ui.Until(() => txtNewPassword.Enabled);

                var btnReset = Ui.Get<Button>(form, "btnResetPassword");
                txtNewPassword.Text = "second-password";
                Ui.Get<TextBox>(form, "txtConfirmPassword").Text = "other-password";
                btnReset.PerformClick();
                await Ui.Until(() => Ui.Dialogs.Any(d => d.Contains("رمزهای عبور با یکدیگر مطابقت ندارند.")));

                Ui.Get<TextBox>(form, "txtConfirmPassword").Text = "second-password";
                btnReset.PerformClick();
                await Ui.Until(() => Ui.Dialogs.Any(d => d.Contains("Your password has been reset.")) && !form.Visible);
                Assert.False((await ApiClient.LoginAsync(email, "first-password")).Success);
                Assert.True((await ApiClient.LoginAsync(email, "second-password")).Success);
            });
        }
    }
}
