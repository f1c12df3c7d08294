using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GameServers;
using PritaTia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalnoTec.Tests {
    /// <summary>The stand-in servers, started in the test process for one test class.</summary>
    public sealed class Servers : IDisposable {
        // The launcher blocks pool threads on its requests, as it does on Windows.
        static Servers() { ThreadPool.SetMinThreads(32, 32); }
        internal readonly StandInServers Running = StandInServers.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "www"));
        public void Dispose() { Running.Dispose(); }
    }

    internal static class Ui {
        internal static string LauncherFolder {
            get {
                return typeof(Ui).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "LauncherFolder").Value;
            }
        }

        private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();

        /// <summary>
        /// One UI thread for the whole run, as the launcher has one; Mono's Windows Forms keeps
        /// its message queue with the first thread that used it.
        /// </summary>
        static Ui() {
            // System.Drawing opens and closes a display connection of its own when it starts; one
            // Windows Forms opens at the same moment on another thread can be dropped, so it is
            // started here first.
            new System.Drawing.Bitmap(1, 1).Dispose();
            Thread thread = new Thread(delegate() {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                // Under Mono the user32 entry points the controls call are missing (PROJECT.md);
                // those are passed over. Anything else leaves the message where it was raised,
                // as with UnhandledExceptionMode.ThrowException, and fails the scenario unless
                // the launcher's own code handles it.
                Application.ThreadException += delegate(object sender, ThreadExceptionEventArgs e) {
                    if (!(e.Exception is EntryPointNotFoundException)) ExceptionDispatchInfo.Capture(e.Exception).Throw();
                };
                foreach (Action action in Work.GetConsumingEnumerable()) action();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Runs a scenario on the UI thread and pumps its messages until the scenario ends, as
        /// the launcher's message loop would.
        /// </summary>
        internal static void Run(Func<Task> scenario, int seconds = 90) {
            Exception result = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim()) {
                Work.Add(delegate {
                    try {
                        Task task = scenario();
                        DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
                        while (!task.IsCompleted && DateTime.UtcNow < deadline) { Application.DoEvents(); Thread.Sleep(5); }
                        if (!task.IsCompleted) result = new TimeoutException("scenario did not finish");
                        else if (task.IsFaulted) result = task.Exception.GetBaseException();
                    } catch (Exception error) { result = error; }
                    foreach (System.Windows.Forms.Timer timer in Answers.ToArray()) timer.Dispose();
                    Answers.Clear();
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) form.Dispose();
                    done.Set();
                });
                done.Wait();
            }
            if (result != null) ExceptionDispatchInfo.Capture(result).Throw();
        }

        internal static async Task Until(Func<bool> condition, string what, int seconds = 20) {
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition()) {
                if (DateTime.UtcNow > deadline) throw new TimeoutException("waited for " + what);
                await Task.Delay(20);
            }
        }

        internal static IEnumerable<Control> All(Control root) {
            foreach (Control child in root.Controls) {
                yield return child;
                foreach (Control inner in All(child)) yield return inner;
            }
        }

        internal static T Find<T>(Control root, Func<T, bool> match) where T : Control {
            return All(root).OfType<T>().First(match);
        }

        internal static Button Button(Control root, string text) { return Find<Button>(root, b => b.Text == text && b.Visible); }

        internal static TextBox Box(Control root, string name) { return Find<TextBox>(root, b => b.AccessibleName == name); }

        /// <summary>
        /// Answers the next window that matches, the way a person would, once it is shown; a
        /// modal dialog's own message loop keeps this timer running.
        /// </summary>
        internal static void WhenShown(Func<Form, bool> match, Action<Form> answer) {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += delegate {
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && !f.IsDisposed && match(f));
                if (form == null) return;
                Answers.Remove(timer);
                timer.Dispose();
                answer(form);
            };
            Answers.Add(timer);
            timer.Start();
        }

        /// <summary>Answers still waiting when a scenario ends; they end with it.</summary>
        private static readonly List<System.Windows.Forms.Timer> Answers = new List<System.Windows.Forms.Timer>();

        internal static void WhenShown<T>(Action<T> answer) where T : Form { WhenShown(f => f is T, f => answer((T)f)); }

        /// <summary>Answers the next message box with the button that gives result, and keeps its text.</summary>
        internal static void AnswerMessage(DialogResult result, List<string> texts = null) {
            WhenShown(f => f.GetType().Name == "MessageBoxForm", f => {
                if (texts != null) texts.Add(MessageText(f));
                // The button captions follow the locale; the result is what a click gives.
                f.DialogResult = result;
            });
        }

        /// <summary>The message a person reads; Mono's message box keeps it in a private field.</summary>
        private static string MessageText(Form form) {
            return Convert.ToString(form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
        }

        /// <summary>Opens the launcher window as Program.Main does after its checks.</summary>
        internal static async Task<ReferenceMainForm> OpenLauncher() {
            ReferenceMainForm form = new ReferenceMainForm();
            form.Show();
            Label status = Status(form);
            await Until(() => status.Text != "正在连接本地服务…", "environment status");
            return form;
        }

        internal static Label Status(Form form) {
            return (Label)typeof(ReferenceMainForm).GetField("statusLabel", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>Fetches a captcha through the launcher's client; returns its id.</summary>
        internal static string NewCaptcha(ApiClient api) {
            return MainForm.StringValue(MainForm.DictValue(api.GetCaptchaAsync().Result, "data"), "captchaId", "");
        }

        /// <summary>Creates an account on the stand-in the way the registration page does.</summary>
        internal static void Register(Servers servers, string account, string password) {
            ApiClient api = new ApiClient(new LauncherConfig());
            string id = NewCaptcha(api);
            Dictionary<string, object> reply = api.RegisterAsync(account, password, "", id, servers.Running.CaptchaAnswer(id)).Result;
            Assert.Equal(0, MainForm.IntValue(reply, "code", 1));
        }

        internal static string NewAccount() { return "u" + Guid.NewGuid().ToString("N").Substring(0, 10); }

        /// <summary>Fills the login page and presses 进入忍界, entering the chosen server.</summary>
        internal static async Task LogIn(Servers servers, ReferenceMainForm form, string account, string password, bool remember = true) {
            Find<ComboBox>(form, c => c.AccessibleName == "游戏账号").Text = account;
            Box(form, "密码").Text = password;
            Find<CheckBox>(form, c => c.Text == "记住密码").Checked = remember;
            await Until(() => CaptchaShown(servers, form, "loginCaptchaId") != null, "login captcha");
            Box(form, "登录验证码").Text = CaptchaShown(servers, form, "loginCaptchaId").ToLowerInvariant();
            WhenShown<ServerSelectForm>(f => Button(f, "进入游戏").PerformClick());
            Button login = Button(form, "进入忍界");
            login.PerformClick();
            await Until(() => login.Enabled, "login to finish");
        }

        /// <summary>
        /// The letters a person reads off the captcha the form shows. The form keeps the shown
        /// challenge's id to itself, so it is read from the field the form submits.
        /// </summary>
        internal static string CaptchaShown(Servers servers, object form, string idField) {
            string id = (string)form.GetType().GetField(idField, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            return id.Length == 0 ? null : servers.Running.CaptchaAnswer(id);
        }
    }
}
