/*
 * Builds the launcher's fixed-size login window and runs the sign-in flow. When the window is
 * shown it checks server health and fetches a captcha. LoginClicked then validates the input and,
 * in order, calls ApiClient for login, game entry and runtime configuration, starts an AssetProxy,
 * and opens a GameForm while hiding itself. The busy flag, captchaId, the session token and the
 * active game/proxy pair are shared state across these handlers. Static helpers read loosely typed
 * response dictionaries and scrub host names and IPv4-style addresses from error text. OpenUrl
 * falls back through several ways of launching a browser.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PritaTia
{
    internal sealed class MainForm : Form
    {
        private readonly LauncherConfig config;
        private readonly UserSettings settings;
        private readonly ApiClient api;
        private readonly ComboBox accountBox;
        private readonly TextBox passwordBox;
        private readonly TextBox captchaBox;
        private readonly NotebookChallenge captchaQuestion;
        private readonly Label statusLabel;
        private readonly Label messageLabel;
        private readonly Button loginButton;
        private readonly Button changePasswordButton;
        private readonly CheckBox rememberBox;
        private readonly ComboBox qualityBox;
        /// <summary>
        /// Non-null only while a game window from a successful login exists. Its FormClosed handler
        /// sets it back to null, and LoginClicked checks it so a second login is refused while the
        /// window is open.
        /// </summary>
        private GameForm activeGame;
        /// <summary>
        /// Belongs to the current game session. It is created just before the GameForm and disposed
        /// either in that window's FormClosed handler or in LoginClicked's catch.
        /// </summary>
        private AssetProxy activeAssetProxy;
        /// <summary>
        /// Changed only through SetBusy. While it is true, LoginClicked returns at once, so
        /// pressing Enter or clicking again during the awaits cannot start a second login.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Holds the id of the challenge now shown. RefreshCaptchaAsync empties it first, so a
        /// failed fetch leaves it empty and LoginClicked will not submit.
        /// </summary>
        private string captchaId = "";
        private string sessionAccount = "";
        /// <summary>
        /// Set as soon as the login call succeeds, before the game-entry step, so password change
        /// stays available even if a later launch step fails. A successful password change empties
        /// it again.
        /// </summary>
        private string sessionToken = "";

        internal MainForm()
        {
            // Config must load first because ApiClient is constructed from it.
            config = LauncherConfig.Load(AppDomain.CurrentDomain.BaseDirectory);
            settings = UserSettings.Load();
            api = new ApiClient(config);
            Text = "GalnoTec";
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(860, 570);
            // Size is the outer window size after ClientSize is applied. Pinning both minimum and
            // maximum to it, together with FixedSingle and no maximize box, keeps the absolute
            // pixel layout below from being resized.
            MinimumSize = MaximumSize = Size;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            Font = new Font("Microsoft YaHei UI", 10F);
            BackColor = Color.FromArgb(13, 13, 15);

            var background = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "launcher-background.png");
            var backdrop = new ThemePanel(background) { Dock = DockStyle.Fill };
            Controls.Add(backdrop);

            var title = LabelOf("GalnoTec", 31F, FontStyle.Bold, Color.FromArgb(255, 181, 74)); title.Location = new Point(42, 28); backdrop.Controls.Add(title);
            var subtitle = LabelOf("经典火影世界玩家登录器", 9.5F, FontStyle.Regular, Color.FromArgb(232, 220, 201)); subtitle.Location = new Point(47, 91); subtitle.AutoSize = false; subtitle.Size = new Size(430, 25); backdrop.Controls.Add(subtitle);

            // Controls added to the card use coordinates relative to the card, not the form.
            var card = new LoginCard(); card.SetBounds(44, 125, 405, 430); backdrop.Controls.Add(card);
            var cardTitle = LabelOf("账号登录", 23F, FontStyle.Bold, Color.White); cardTitle.Location = new Point(33, 27); card.Controls.Add(cardTitle);
            statusLabel = LabelOf("● 正在检测一区 · 木叶村", 9.5F, FontStyle.Regular, Color.FromArgb(184, 181, 177)); statusLabel.Location = new Point(35, 72); card.Controls.Add(statusLabel);
            card.Controls.Add(FieldLabel("账号（下拉可选历史，Delete删除）", 111));
            accountBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(31, 31, 34), ForeColor = Color.White, Font = new Font("Microsoft YaHei UI", 12F) };
            accountBox.SetBounds(34, 137, 337, 36);
            foreach (var item in settings.RecentAccounts) accountBox.Items.Add(item);
            // The saved account is restored only when the remember flag was stored. Recent
            // accounts are listed either way.
            accountBox.Text = settings.RememberAccount ? settings.Account : "";
            accountBox.KeyDown += (sender, e) => {
                // Acts only on an item picked from the dropdown list, not on typed text. Setting
                // Handled stops the same key from also editing the text.
                if (e.KeyCode == Keys.Delete && accountBox.SelectedIndex >= 0) {
                    var item = Convert.ToString(accountBox.SelectedItem);
                    settings.RemoveRecentAccount(item);
                    accountBox.Items.Remove(item);
                    accountBox.Text = "";
                    e.Handled = true;
                }
            };
            card.Controls.Add(accountBox);
            card.Controls.Add(FieldLabel("密码", 185));
            passwordBox = InputBox(true); passwordBox.SetBounds(34, 211, 337, 36); card.Controls.Add(passwordBox);
            captchaQuestion = new NotebookChallenge(card) { Bounds = new Rectangle(34, 247, 145, 36) };
            // Enter in the captcha box submits exactly as the login button does.
            captchaBox = InputBox(false); captchaBox.SetBounds(34, 285, 215, 36); captchaBox.KeyDown += (sender, e) => { if (e.KeyCode == Keys.Enter) LoginClicked(); }; card.Controls.Add(captchaBox);
            var captcha = SmallButton("换一个", new Point(260, 285), new Size(111, 36)); captcha.Click += async (s, e) => await RefreshCaptchaAsync(); card.Controls.Add(captcha);
            rememberBox = new CheckBox { Text = "记住账号（不保存密码）", ForeColor = Color.FromArgb(220,213,203), BackColor = Color.Transparent, Checked = settings.RememberAccount };
            rememberBox.SetBounds(34, 332, 230, 24); card.Controls.Add(rememberBox);
            qualityBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            qualityBox.Items.AddRange(new object[] { "高画质", "中画质", "低画质" });
            // Maps "Low" to index 2, "Medium" to 1, and any other stored value, including an
            // unknown one, to 0. LoginClicked maps the index back to the string when saving.
            qualityBox.SelectedIndex = settings.Quality == "Low" ? 2 : settings.Quality == "Medium" ? 1 : 0;
            qualityBox.SetBounds(270, 330, 101, 28); card.Controls.Add(qualityBox);
            loginButton = PrimaryButton("进入游戏", new Point(34, 370), new Size(337, 48)); loginButton.Click += (sender, e) => LoginClicked(); card.Controls.Add(loginButton);
            messageLabel = LabelOf("", 9F, FontStyle.Regular, Color.FromArgb(255, 176, 111)); messageLabel.Location = new Point(486, 482); messageLabel.MaximumSize = new Size(245, 40); backdrop.Controls.Add(messageLabel);
            var diagnostics = GhostButton("环境自检", new Point(746, 482), new Size(90, 36)); diagnostics.Click += (sender, e) => { using (var form = new DiagnosticsForm(config, api)) form.ShowDialog(this); }; backdrop.Controls.Add(diagnostics);
            // The target is resolved relative to PortalBaseUrl by Uri rules. If the base path
            // lacks a trailing slash, its last segment is replaced rather than extended.
            var register = GhostButton("注册", new Point(500, 35), new Size(78, 36)); register.Click += (sender, e) => OpenUrl(new Uri(new Uri(LauncherConfig.PortalBaseUrl), "register").AbsoluteUri); backdrop.Controls.Add(register);
            var refresh = GhostButton("刷新", new Point(586, 35), new Size(78, 36)); refresh.Click += async (sender, e) => await RefreshHealthAsync(); backdrop.Controls.Add(refresh);
            // Stays disabled until a login stores a session token.
            changePasswordButton = GhostButton("改密", new Point(672, 35), new Size(78, 36)); changePasswordButton.Enabled = false; changePasswordButton.Click += (sender, e) => OpenChangePassword(); backdrop.Controls.Add(changePasswordButton);
            var repair = GhostButton("修复", new Point(758, 35), new Size(78, 36)); repair.Click += (sender, e) => RunFlashInstaller(); backdrop.Controls.Add(repair);

            var serverTitle = LabelOf(config.ServerName, 20F, FontStyle.Bold, Color.White); serverTitle.Location = new Point(520, 397); backdrop.Controls.Add(serverTitle);
            var detail = LabelOf("一区 · 木叶村  ·  高速资源线路", 10F, FontStyle.Regular, Color.FromArgb(240,212,176)); detail.Location = new Point(524, 438); backdrop.Controls.Add(detail);
            var version = LabelOf("v1.0  |  F5重连  |  F8画质  |  F11全屏", 9F, FontStyle.Regular, Color.FromArgb(190,179,164)); version.Location = new Point(520, 528); backdrop.Controls.Add(version);

            // The awaits run in sequence: status first, then a captcha, then focus on the account
            // box.
            Shown += async (sender, e) => { await RefreshHealthAsync(); await RefreshCaptchaAsync(); accountBox.Focus(); };
        }

        /// <summary>
        /// Runs as an async void handler, so every failure must be caught inside. Any exception
        /// from a step becomes a visible message, disposes a proxy already started, and triggers a
        /// captcha refresh after the finally block.
        /// </summary>
        private async void LoginClicked()
        {
            if (busy) return;
            // If a game window is still open, it is restored and focused instead of starting
            // another session.
            if (activeGame != null && !activeGame.IsDisposed) {
                activeGame.Show(); activeGame.WindowState = FormWindowState.Normal; activeGame.Activate(); ShowError("游戏窗口已经在运行，请勿重复登录。"); return;
            }
            var account = accountBox.Text.Trim(); var password = passwordBox.Text; var captcha = captchaBox.Text.Trim();
            // The account is trimmed before the 3 to 32 length check; the password is not trimmed.
            // For example, "  ab  " trims to "ab", length 2, and is rejected.
            if (account.Length < 3 || account.Length > 32) { ShowError("请输入3至32位账号。"); return; }
            if (password.Length < 3 || password.Length > 32) { ShowError("请输入3至32位密码。"); return; }
            if (string.IsNullOrWhiteSpace(captchaId) || string.IsNullOrWhiteSpace(captcha)) { ShowError("请填写验证码。"); return; }
            // Busy is set before the first await, so re-entry is blocked for the whole chain of
            // server calls.
            SetBusy(true, "正在验证账号并取得游戏票据…");
            var refreshCaptcha = false;
            try {
                var login = await api.LoginAsync(account, password, captchaId, captcha, rememberBox.Checked);
                // The fallback of 1 treats a missing or non-numeric code as failure. The server's
                // message, if present, travels through the exception to the message label.
                if (IntValue(login, "code", 1) != 0) throw new InvalidOperationException(StringValue(login, "message", "登录失败。"));
                var token = StringValue(DictValue(login, "data"), "token", "");
                // A token shorter than 16 characters, including the empty fallback, is treated as
                // no session.
                if (token.Length < 16) throw new InvalidDataException("登录服务器未返回有效会话。");
                sessionAccount = account;
                sessionToken = token;
                changePasswordButton.Enabled = true;
                // Settings are saved once login succeeds, before the game-entry and runtime steps.
                // The account is therefore remembered even if the game later fails to start.
                settings.RememberAccount = rememberBox.Checked; settings.Account = account; settings.Quality = qualityBox.SelectedIndex == 2 ? "Low" : qualityBox.SelectedIndex == 1 ? "Medium" : "High"; if (rememberBox.Checked) settings.AddRecentAccount(account); settings.Save();
                var enter = await api.EnterGameAsync(token);
                if (IntValue(enter, "code", 1) != 0) throw new InvalidOperationException(StringValue(enter, "message", "无法取得游戏启动地址。"));
                // A missing data key makes the indexer throw. That lands in the catch like any
                // other failed step.
                var data = Convert.ToString(enter["data"]);
                // The entry response's data is a launch URL. Its username and two tokens feed both
                // the runtime request and the asset proxy.
                var identity = LaunchIdentity.FromUrl(data);
                var runtime = await api.RuntimeAsync(identity.Username, identity.LaunchToken, identity.AssetToken);
                // BoolValue accepts either a boolean or a non-zero integer, so the runtime must
                // report both flags in one of those forms. An empty asset key is also rejected.
                if (!BoolValue(runtime, "ok")) throw new InvalidOperationException("游戏运行配置暂不可用。");
                if (!BoolValue(runtime, "assetAccessGranted")) throw new InvalidOperationException("游戏资源授权失败，请重新登录。");
                var assetKey = StringValue(runtime, "assetKey", "");
                if (assetKey.Length == 0) throw new InvalidDataException("资源保护配置缺失");
                // The proxy fronts GameBaseUrl. Its LocalBaseUrl goes into the launch descriptor
                // so the game loads assets through the proxy.
                activeAssetProxy = AssetProxy.Start(new Uri(config.GameBaseUrl), identity.Username, identity.LaunchToken, identity.AssetToken, assetKey);
                var launch = LaunchDescriptor.Build(config, runtime, identity, settings.Quality, activeAssetProxy.LocalBaseUrl);
                passwordBox.Clear(); captchaBox.Clear();
                // Busy is cleared here, so the finally block finds busy false and leaves this
                // success message untouched.
                SetBusy(false, "登录成功，游戏窗口已启动。");
                activeGame = new GameForm(launch, LauncherConfig.PortalBaseUrl, Size.Empty, null, activeAssetProxy);
                // Closing the game disposes its proxy, clears the active game and brings the
                // launcher back. The stored session token is kept.
                activeGame.FormClosed += (s, ev) => {
                    if (activeAssetProxy != null) { activeAssetProxy.Dispose(); activeAssetProxy = null; }
                    activeGame = null; loginButton.Text = "进入游戏"; Show(); WindowState = FormWindowState.Normal; Activate();
                };
                // The game window is shown before the launcher hides, so at least one window stays
                // visible.
                activeGame.Show(); Hide();
            } catch (Exception ex) { if (activeAssetProxy != null) { activeAssetProxy.Dispose(); activeAssetProxy = null; } ShowError(VisibleError(ex)); refreshCaptcha = true; }
            finally { if (busy) SetBusy(false, messageLabel.Text); }
            // Runs after any failure in the try, once the busy state has been cleared, so
            // the next attempt gets a fresh challenge. The catch above has already disposed the
            // proxy started by the failed attempt.
            if (refreshCaptcha) await RefreshCaptchaAsync();
        }
        /// <summary>
        /// Clears the id, the typed answer and the prompt before fetching. On any failure the
        /// prompt reports the challenge as unavailable and captchaId stays empty.
        /// </summary>
        private async Task RefreshCaptchaAsync()
        {
            captchaId = ""; captchaBox.Clear(); captchaQuestion.Text = "验证码：加载中…";
            // ShowChallenge receives the whole data dictionary, while only captchaId is kept here
            // for the login request.
            try { var response = await api.GetCaptchaAsync(); if (IntValue(response, "code", 1) != 0) throw new InvalidOperationException("验证码服务繁忙。"); var data = DictValue(response, "data"); captchaId = StringValue(data, "captchaId", ""); captchaQuestion.ShowChallenge(data); }
            catch { captchaQuestion.Text = "验证码：暂时无法获取"; }
        }
        private async Task RefreshHealthAsync()
        {
            // The two requests run one after the other. The server counts as online only if health
            // reports gameOnline and the server list returns code 0. Any exception is shown as a
            // connection failure.
            try { var health = await api.GetHealthAsync(); var list = await api.GetServerListAsync(); var online = BoolValue(health, "gameOnline") && IntValue(list, "code", 1) == 0;
                statusLabel.Text = online ? "● 服务器在线 · " + config.ServerName : "● 服务器维护中"; statusLabel.ForeColor = online ? Color.FromArgb(111,222,130) : Color.FromArgb(239,109,90); }
            catch { statusLabel.Text = "● 无法连接登录服务器"; statusLabel.ForeColor = Color.FromArgb(239,109,90); }
        }
        /// <summary>
        /// The only place that toggles the login button. It also resets the message colour to the
        /// normal tone and turns a null text into an empty one.
        /// </summary>
        private void SetBusy(bool value, string text) { busy = value; loginButton.Enabled = !value; loginButton.Text = value ? "正在登录…" : "进入游戏"; messageLabel.Text = text ?? ""; messageLabel.ForeColor = Color.FromArgb(255,190,118); }
        /// <summary>
        /// Calls SetBusy first, which ends the busy state, and only then switches to the error
        /// colour. In the reverse order SetBusy would overwrite that colour.
        /// </summary>
        private void ShowError(string text) { SetBusy(false, string.IsNullOrWhiteSpace(text) ? "操作失败，请重试。" : text); messageLabel.ForeColor = Color.FromArgb(255,126,105); }
        private void OpenChangePassword()
        {
            // Needs a token from an earlier successful login in this run.
            if (string.IsNullOrWhiteSpace(sessionToken)) { ShowError("请先登录账号，再修改密码。"); return; }
            using (var form = new ChangePasswordForm(api, sessionToken, sessionAccount))
            {
                if (form.ShowDialog(this) == DialogResult.OK)
                {
                    // After a successful change the old token is dropped, and the button stays
                    // disabled until the next login.
                    sessionToken = "";
                    changePasswordButton.Enabled = false;
                    passwordBox.Clear();
                    SetBusy(false, "密码修改成功，请使用新密码重新登录。");
                }
            }
        }

        private void RunFlashInstaller()
        {
            // Reports only the result of EnsureRuntimeReady, and its detail text is shown in both
            // the success and failure messages.
            var ready = FlashRuntimeBootstrap.EnsureRuntimeReady(out var detail);
            MessageBox.Show(ready
                ? "内置 Flash 已通过免注册加载检查，无需管理员权限。\r\n\r\n" + detail
                : "内置 Flash 检查失败。\r\n\r\n" + detail,
                Text, MessageBoxButtons.OK, ready ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        }

        /// <summary>
        /// Only absolute http or https URLs are opened; anything else is ignored silently. Each
        /// fallback is tried in turn and stops at the first process that starts, and failure keeps
        /// the last exception for the log.
        /// </summary>
        internal static void OpenUrl(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return;
            Exception failure = null;
            if (TryStartExternalUrl(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }, ref failure)) return;

            var explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
            // Hands the quoted URL to the Windows shell executable directly, without shell
            // execution.
            if (File.Exists(explorer) && TryStartExternalUrl(new ProcessStartInfo(explorer, QuoteProcessArgument(uri.AbsoluteUri)) { UseShellExecute = false, CreateNoWindow = true }, ref failure)) return;

            // Each found browser executable is started with its own folder as working directory.
            foreach (var candidate in InstalledBrowserExecutables())
            {
                if (TryStartExternalUrl(new ProcessStartInfo(candidate, QuoteProcessArgument(uri.AbsoluteUri))
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(candidate)
                }, ref failure)) return;
            }

            // Clipboard access can throw, for example when another process holds it. That error is
            // ignored so the warning box is still shown.
            try { Clipboard.SetText(uri.AbsoluteUri); } catch { }
            LauncherLog.Write("open-url-failed " + (failure == null ? "unknown" : failure.GetType().Name + " " + failure.Message));
            MessageBox.Show("未检测到可用的系统浏览器，网址已尝试复制到剪贴板。\r\n\r\n" + uri.AbsoluteUri,
                "无法打开网页", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Success means only that Process.Start did not throw. The exception is stored so the
        /// caller can log the most recent error.
        /// </summary>
        private static bool TryStartExternalUrl(ProcessStartInfo startInfo, ref Exception lastError)
        {
            try { Process.Start(startInfo); return true; }
            catch (Exception error) { lastError = error; return false; }
        }

        /// <summary>
        /// Removes every double quote before wrapping the value, so it cannot end the quoted
        /// argument early. A null value becomes an empty pair of quotes.
        /// </summary>
        private static string QuoteProcessArgument(string value) { return "\"" + (value ?? "").Replace("\"", "") + "\""; }

        /// <summary>
        /// Collects browser paths in a fixed order, from both the per-user and machine registry
        /// hives in the 32- and 64-bit views, then from known install folders. A case-insensitive
        /// set drops duplicates found by several routes, keeping the first.
        /// </summary>
        private static IList<string> InstalledBrowserExecutables()
        {
            var result = new List<string>();
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var names = new[] { "msedge.exe", "chrome.exe", "firefox.exe", "360se.exe", "360chrome.exe", "qqbrowser.exe" };
            var hives = new[] { Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryHive.LocalMachine };
            var views = new[] { Microsoft.Win32.RegistryView.Registry32, Microsoft.Win32.RegistryView.Registry64 };
            foreach (var hive in hives) foreach (var view in views) {
                // A hive or view that cannot be opened is skipped, and the remaining combinations
                // are still tried.
                try {
                    using (var root = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view)) foreach (var name in names) {
                        using (var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + name)) {
                            // The App Paths entry keeps the executable path in its default value,
                            // which is read with a null name.
                            var value = key == null ? "" : Convert.ToString(key.GetValue(null));
                            AddBrowserExecutable(result, seen, value);
                        }
                    }
                } catch { }
            }
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            AddBrowserExecutable(result, seen, Path.Combine(localAppData, @"Microsoft\Edge\Application\msedge.exe"));
            AddBrowserExecutable(result, seen, Path.Combine(localAppData, @"Google\Chrome\Application\chrome.exe"));
            AddBrowserExecutable(result, seen, Path.Combine(programFiles, @"Microsoft\Edge\Application\msedge.exe"));
            AddBrowserExecutable(result, seen, Path.Combine(programFilesX86, @"Microsoft\Edge\Application\msedge.exe"));
            AddBrowserExecutable(result, seen, Path.Combine(programFiles, @"Google\Chrome\Application\chrome.exe"));
            AddBrowserExecutable(result, seen, Path.Combine(programFilesX86, @"Google\Chrome\Application\chrome.exe"));
            AddBrowserExecutable(result, seen, Path.Combine(programFiles, @"Mozilla Firefox\firefox.exe"));
            AddBrowserExecutable(result, seen, Path.Combine(programFilesX86, @"Mozilla Firefox\firefox.exe"));
            return result;
        }

        private static void AddBrowserExecutable(List<string> result, System.Collections.Generic.HashSet<string> seen, string candidate)
        {
            // Whitespace and surrounding quotes are stripped so a quoted registry value still
            // matches a file on disk.
            candidate = (candidate ?? "").Trim().Trim('"');
            // Only existing files are added, and each path only once.
            if (candidate.Length != 0 && File.Exists(candidate) && seen.Add(candidate)) result.Add(candidate);
        }
        private static Label LabelOf(string text, float size, FontStyle style, Color color) { return new Label{Text=text,AutoSize=true,BackColor=Color.Transparent,ForeColor=color,Font=new Font("Microsoft YaHei UI",size,style)}; }
        private static Label FieldLabel(string text, int top) { var label=LabelOf(text,9.5F,FontStyle.Regular,Color.FromArgb(219,210,198)); label.Location=new Point(35,top); return label; }
        /// <summary>
        /// The password box is capped at 32 characters, matching the login length check. The other
        /// box uses the TextBox default maximum of 32767.
        /// </summary>
        private static TextBox InputBox(bool password) { return new TextBox { BorderStyle=BorderStyle.FixedSingle,BackColor=Color.FromArgb(31,31,34),ForeColor=Color.White,Font=new Font("Microsoft YaHei UI",12F),UseSystemPasswordChar=password,MaxLength=password?32:32767 }; }
        private static Button PrimaryButton(string text, Point point, Size size) { return new Button{Text=text,Location=point,Size=size,FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(210,82,30),ForeColor=Color.White,Cursor=Cursors.Hand,Font=new Font("Microsoft YaHei UI",13F,FontStyle.Bold),FlatAppearance={BorderColor=Color.FromArgb(255,171,73),MouseOverBackColor=Color.FromArgb(235,101,35)}}; }
        private static Button SmallButton(string text, Point point, Size size) { return new Button{Text=text,Location=point,Size=size,FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(67,58,52),ForeColor=Color.White,Cursor=Cursors.Hand,FlatAppearance={BorderColor=Color.FromArgb(129,103,81)}}; }
        private static Button GhostButton(string text, Point point, Size size) { return new Button{Text=text,Location=point,Size=size,FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(105,20,18,18),ForeColor=Color.FromArgb(245,229,205),Cursor=Cursors.Hand,FlatAppearance={BorderColor=Color.FromArgb(150,222,155,80)}}; }
        /// <summary>
        /// Returns a new empty dictionary when the key is missing or not a dictionary, so chained
        /// lookups never need a null check.
        /// </summary>
        internal static Dictionary<string, object> DictValue(Dictionary<string, object> row, string key) { object value; if (row!=null && row.TryGetValue(key, out value)) { var typed=value as Dictionary<string, object>; if (typed!=null) return typed; } return new Dictionary<string, object>(); }
        /// <summary>
        /// The fallback is used only for a missing or null value. An empty string is returned as it
        /// is.
        /// </summary>
        internal static string StringValue(Dictionary<string, object> row, string key, string fallback) { object value; return row==null || !row.TryGetValue(key, out value) || value==null ? fallback : Convert.ToString(value); }
        /// <summary>
        /// Parses the value's string form, so both 0 and "0" give 0, while "abc" or a missing key
        /// gives the fallback.
        /// </summary>
        internal static int IntValue(Dictionary<string, object> row, string key, int fallback) { object value; int result; return row==null || !row.TryGetValue(key, out value) || !int.TryParse(Convert.ToString(value), out result) ? fallback : result; }
        /// <summary>
        /// Tries a boolean parse first, then an integer where non-zero means true. For example
        /// "True" and "1" give true, but "0" and "yes" give false.
        /// </summary>
        internal static bool BoolValue(Dictionary<string, object> row, string key) { object value; if (row==null || !row.TryGetValue(key, out value) || value==null) return false; bool b; if (bool.TryParse(Convert.ToString(value), out b)) return b; int i; return int.TryParse(Convert.ToString(value), out i) && i!=0; }
        /// <summary>
        /// Peels nested AggregateException and TargetInvocationException wrappers until one has no
        /// inner exception, so the message shown comes from the underlying error.
        /// </summary>
        internal static Exception Unwrap(Exception error) { while ((error is AggregateException || error is TargetInvocationException) && error.InnerException!=null) error=error.InnerException; return error; }
        /// <summary>
        /// Swaps the configured site and game hosts for neutral labels, then replaces any four
        /// dotted groups of 1 to 3 digits, with an optional :port. The lookbehind keeps a match
        /// from starting in the middle of a longer run of digits.
        /// </summary>
        internal static string VisibleError(Exception error) { var text=(Unwrap(error).Message ?? "操作失败，请稍后重试。").Replace(LauncherConfig.SiteHost, "官方网站线路").Replace(LauncherConfig.GameHost, "高速游戏线路"); return System.Text.RegularExpressions.Regex.Replace(text, @"(?<!\d)(?:\d{1,3}\.){3}\d{1,3}(?::\d+)?", "高速资源线路"); }
    }
}
