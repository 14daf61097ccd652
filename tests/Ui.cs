using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorveNix.Tests
{
    /// <summary>
    /// Runs tests on one STA thread with a WinForms message loop, as the program runs (Mono's
    /// WinForms posts every await's continuation to the first such thread), and closes every modal
    /// dialog that opens meanwhile, keeping its text in Dialogs.
    /// </summary>
    internal static class Ui
    {
        public static readonly List<string> Dialogs = new List<string>();
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private static SynchronizationContext uiContext;

        public static void Run(Func<Task> body)
        {
            if (uiContext == null)
            {
                var ready = new ManualResetEventSlim();
                var thread = new Thread(() =>
                {
                    uiContext = new WindowsFormsSynchronizationContext();
                    SynchronizationContext.SetSynchronizationContext(uiContext);
                    var closer = new System.Windows.Forms.Timer { Interval = 150 };
                    closer.Tick += (s, e) => CloseDialogs();
                    closer.Start();
                    ready.Set();
                    while (true) Application.Run(new ApplicationContext());
                }) { IsBackground = true };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                ready.Wait();
            }

            var outcome = new TaskCompletionSource<Exception>();
            uiContext.Post(async _ =>
            {
                Dialogs.Clear();
                try { await body(); outcome.SetResult(null); }
                catch (Exception ex) { outcome.SetResult(ex); }
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
            }, null);
            Assert.True(outcome.Task.Wait(TimeSpan.FromMinutes(2)), "the test did not end");
            if (outcome.Task.Result != null) ExceptionDispatchInfo.Capture(outcome.Task.Result).Throw();
        }

        private static void CloseDialogs()
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Modal && !(f is LoginForm || f is ResetPasswordForm)).ToList())
            {
                var texts = form.GetType().GetFields(Members).Where(f => f.FieldType == typeof(string)).Select(f => (string)f.GetValue(form))
                    .Concat(AllControls(form).Select(c => c.Text)).Prepend(form.Text);
                Dialogs.Add(string.Join(" | ", texts.Where(t => !string.IsNullOrEmpty(t))));
                form.Close();
            }
        }

        public static IEnumerable<Control> AllControls(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => AllControls(c).Prepend(c));

        public static async Task Until(Func<bool> condition, int seconds = 30)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException("condition not met in time; dialogs: " + string.Join(" / ", Dialogs) + "; forms: " + string.Join(", ", Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name + (f.Visible ? "+" : "-") + (f.Modal ? "*" : ""))));
                await Task.Delay(50);
            }
        }

        public static T Get<T>(object target, string field) => (T)target.GetType().GetField(field, Members).GetValue(target);

        public static object Call(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, Members).Invoke(target, args);

        public const string Password = "Passw0rd!";

        public static async Task LogInAsync(string email) => Assert.True((await ApiClient.LoginAsync(email, Password)).Success);

        public static async Task<string> RegisterAsync(string password)
        {
            string email = $"user{Guid.NewGuid():N}@example.com";
            Assert.True((await ApiClient.SendEmailCodeAsync(email)).success);
            Assert.True((await ApiClient.VerifyEmailCodeAsync(email, LastCode(email))).success);
            Assert.True((await ApiClient.RegisterAsync("Nima", "Rahimi", email, "09120000000", password, 1)).success);
            return email;
        }

        public static async Task<MainForm> OpenMainForm()
        {
            // A first start's settings: no user.config yet.
            foreach (var file in Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)).GetFiles("user.config", SearchOption.AllDirectories)) file.Delete();
            NorveNix.Properties.Settings.Default.Reload();
            var form = new MainForm();
            form.Show();
            await Until(() => Get<ModernDropDown>(form, "countryDropDown").SelectedItem != null);
            return form;
        }

        public static string ActivePowerPlan() =>
            (((int, string))typeof(MainForm).GetMethod("RunCommand", Members).Invoke(null, new object[] { "powercfg", "/getactivescheme" })).Item2;

        public static string StandInState(string file)
        {
            string path = Path.Combine(Environment.GetEnvironmentVariable("STANDIN_STATE_DIR"), file);
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        public static string LastCode(string email) =>
            File.ReadAllLines(Environment.GetEnvironmentVariable("API_OUTBOX")).Last(l => l.StartsWith(email + " ")).Split(' ')[1];
    }
}
