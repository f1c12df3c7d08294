/*
 * Handles the launcher's account work on the UI thread. Login and registration validate input,
 * call ApiClient and report through SetStatus, while SetBusy locks the submit buttons during a
 * request. A successful login adds or reuses one of at most two ActiveAccount entries, and
 * StartGameAsync turns its token into a game ticket, runtime settings, an asset proxy and a
 * GameForm. Closing that window or logging out disposes the proxy and rebuilds the session list.
 * Captcha refreshes cancel older requests so only the newest challenge is shown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Mail;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PritaTia {
    internal sealed partial class ReferenceMainForm {
        /// <summary>
        /// Validates locally first: account and password must be 3–32 characters, and both a
        /// captcha answer and a captcha id are required; the id is empty while a refresh is
        /// pending. A name already signed in (compared ignoring case) reuses its session and
        /// receives a fresh token. A third distinct account is refused.
        /// </summary>
        async Task LoginAsync() {
            if (busy) return;
            string account = accountBox.Text.Trim(), password = passwordBox.Text;
            string captcha = loginCaptchaBox.Text.Trim();
            if (account.Length < 3 || account.Length > 32 || password.Length < 3 || password.Length > 32
                || string.IsNullOrWhiteSpace(loginCaptchaId) || string.IsNullOrWhiteSpace(captcha)) {
                SetStatus("账号和密码均需为 3-32 位，并填写验证码。", true); return;
            }
            ActiveAccount existing = activeAccounts.Find(delegate(ActiveAccount row) { return string.Equals(row.Account, account, StringComparison.OrdinalIgnoreCase); });
            if (existing == null && activeAccounts.Count >= 2) { SetStatus("最多同时登录 2 个账号，请先关闭一个游戏窗口。", true); return; }
            SetBusy(true, "正在验证账号并获取游戏票据…");
            bool refreshLoginCaptcha = false;
            try {
                connectionStage = "账号验证";
                Dictionary<string, object> response = await api.LoginAsync(account, password, loginCaptchaId, captcha, rememberBox.Checked);
                if (MainForm.IntValue(response, "code", 1) != 0)
                    throw new InvalidOperationException(MainForm.StringValue(response, "message", "登录失败。"));
                // The token is read from data.token; anything shorter than 16 characters is
                // treated as no session.
                string token = MainForm.StringValue(MainForm.DictValue(response, "data"), "token", "");
                if (token.Length < 16) throw new InvalidDataException("登录服务未返回有效会话。");
                // The session joins the list before StartGameAsync runs, so an exception after
                // this point leaves it listed with its token but without a window.
                if (existing == null) { existing = new ActiveAccount { Account = account }; activeAccounts.Add(existing); }
                existing.Token = token; settings.RememberAccount = rememberBox.Checked; settings.AddAccount(account);
                // Checking remember stores the password in the credential vault; unchecking it
                // removes any stored password for this account.
                if (rememberBox.Checked) CredentialVault.Store(account, password); else CredentialVault.Remove(account);
                settings.Save(); RefreshAccountList();
                await StartGameAsync(existing);
                // A cancelled server choice leaves the account signed in without a window.
                if (existing.Window == null) { SetStatus("登录成功，未进入游戏。", false); return; }
                passwordBox.Clear(); SetStatus("登录成功，游戏窗口已启动。", false);
            } catch (Exception exception) {
                // Failures are logged and shown with the stage that was running. The finally block
                // then unlocks the form and passes back the label's current text, so this message
                // and its error colour stay visible.
                LauncherLog.Write("login-stage-failed stage=" + connectionStage + " error=" + MainForm.VisibleError(exception));
                SetStatus(connectionStage + "失败：" + MainForm.VisibleError(exception), true);
                refreshLoginCaptcha = true;
            } finally { SetBusy(false, statusLabel.Text); }
            // Never overwrite the login result with the following refresh's
            // "fetching" status; a rejected code needs visible guidance.
            if (refreshLoginCaptcha) await RefreshLoginCaptchaAsync();
        }

        /// <summary>
        /// A live window is simply restored and activated. Otherwise the user picks a server, the
        /// token is exchanged for a launch URL that LaunchIdentity parses, and the runtime call
        /// must report ok, granted asset access and a non-empty asset key. Each failure throws to
        /// the caller with connectionStage naming the step; cancelling the server dialog returns
        /// without a window.
        /// </summary>
        async Task StartGameAsync(ActiveAccount session) {
            if (session.Window != null && !session.Window.IsDisposed) {
                session.Window.Show(); session.Window.WindowState =
                    FormWindowState.Normal; session.Window.Activate(); return;
            }
            using (ServerSelectForm selection = new ServerSelectForm(config.ServerName)) if (selection.ShowDialog(this) != DialogResult.OK) return;
            connectionStage = "获取游戏票据";
            Dictionary<string, object> response = await api.EnterGameAsync(session.Token);
            if (MainForm.IntValue(response, "code", 1) != 0)
                throw new InvalidOperationException(MainForm.StringValue(response, "message", "无法取得游戏启动地址。"));
            LaunchIdentity identity = LaunchIdentity.FromUrl(Convert.ToString(response["data"]));
            connectionStage = "读取游戏运行配置";
            Dictionary<string, object> runtime = await api.RuntimeAsync(identity.Username, identity.LaunchToken, identity.AssetToken);
            if (!MainForm.BoolValue(runtime, "ok")) throw new InvalidOperationException("游戏运行配置暂不可用。");
            if (!MainForm.BoolValue(runtime, "assetAccessGranted"))
                throw new InvalidOperationException("游戏资源授权失败，请重新登录。");
            string assetKey = MainForm.StringValue(runtime, "assetKey", "");
            if (assetKey.Length == 0) throw new InvalidDataException("Protected asset key is missing.");
            Uri gameBase = new Uri(config.GameBaseUrl), assetBase = gameBase;
            Uri assetHttp;
            if (gameBase.IsLoopback && Uri.TryCreate(
                    MainForm.StringValue(runtime, "assetProcessBaseUrl", ""),
                    UriKind.Absolute, out assetHttp) &&
                    assetHttp.Scheme == Uri.UriSchemeHttp &&
                    string.Equals(assetHttp.Host, "127.0.0.1", StringComparison.Ordinal) &&
                    assetHttp.AbsolutePath == "/" && assetHttp.UserInfo.Length == 0 &&
                    assetHttp.Query.Length == 0 && assetHttp.Fragment.Length == 0)
                assetBase = assetHttp;
            AssetProxy proxy = AssetProxy.Start(assetBase, identity.Username,
                identity.LaunchToken, identity.AssetToken, assetKey, null,
                gameBase, assetBase == gameBase ? null : gameBase);
            // If building the descriptor or the window throws, the proxy started above is disposed
            // before the exception propagates.
            try {
                LaunchDescriptor launchConfiguration = LaunchDescriptor.Build(config, runtime, identity, settings.Quality, proxy.LocalBaseUrl);
                launchConfiguration.RenderMode = settings.RenderMode;
                launchConfiguration.BackgroundEnergySaving = settings.BackgroundEnergySaving;
                launchConfiguration.ScalePercent = SceneZoom.Load(settings.ScalePercent);
                // A saved game window size is rescaled from the DPI it was saved at to the startup
                // DPI, with a floor of 640×480 logical. For example, 1280×800 saved at 96 becomes
                // 1920×1200 at 144. Without a saved size, Size.Empty is passed.
                Size restoredGameSize = settings.GameWindowWidth > 0 && settings.GameWindowHeight > 0
                    ? new Size(
                        Math.Max(U(640), (int)Math.Round(settings.GameWindowWidth * startupDpi / (double)settings.GameWindowDpi)),
                        Math.Max(U(480), (int)Math.Round(settings.GameWindowHeight * startupDpi / (double)settings.GameWindowDpi)))
                    : Size.Empty;
                GameForm window = new GameForm(launchConfiguration, LauncherConfig.PortalBaseUrl, restoredGameSize,
                    delegate(Size size) {
                        settings.GameWindowWidth = size.Width;
                        settings.GameWindowHeight = size.Height;
                        settings.GameWindowDpi = startupDpi;
                        settings.Save();
                    }, proxy);
                session.Proxy = proxy;
                session.Window = window;
                // When the game window closes, its proxy is disposed and the session stays signed
                // in without a window; the launcher is then shown and restored to normal size.
                window.FormClosed += delegate {
                    if (session.Proxy != null) { session.Proxy.Dispose(); session.Proxy = null; }
                    session.Window = null; RefreshActiveAccounts();
                    Show(); WindowState = FormWindowState.Normal;
                };
                window.Show(); RefreshActiveAccounts();
            } catch { proxy.Dispose(); throw; }
        }

        /// <summary>
        /// Requires a 3–32 character account and password, a matching confirmation, a captcha
        /// answer and a captcha id. A non-empty email must be accepted by the MailAddress
        /// constructor, which throws on a malformed address.
        /// </summary>
        async Task RegisterAsync() {
            if (busy) return;
            string account = regAccount.Text.Trim(), email = regEmail.Text.Trim(), password = regPassword.Text, confirm = regConfirm.Text;
            if (account.Length < 3 || account.Length > 32 || password.Length < 3 || password.Length > 32 || password != confirm
                || string.IsNullOrWhiteSpace(regCaptchaBox.Text) || string.IsNullOrWhiteSpace(registerCaptchaId)) {
                SetStatus("账号和密码均需为 3-32 位，两次密码必须一致。", true); return; }
            try { if (email.Length > 0) new MailAddress(email); } catch { SetStatus("邮箱格式不正确。", true); return; }
            SetBusy(true, "正在创建忍者档案…");
            bool refreshRegisterCaptcha = false;
            try {
                Dictionary<string, object> response = await api.RegisterAsync(account, password, email, registerCaptchaId, regCaptchaBox.Text.Trim());
                if (MainForm.IntValue(response, "code", 1) != 0)
                    throw new InvalidOperationException(MainForm.StringValue(response, "message", "注册失败。"));
                // On success the new credentials are copied to the login page, that page is shown,
                // and a login captcha is fetched for it.
                accountBox.Text = account; passwordBox.Text = password; SwitchPage(false, true);
                SetStatus("账号创建成功，请填写登录验证码进入游戏。", false);
                await RefreshLoginCaptchaAsync();
            } catch (Exception exception) {
                SetStatus(MainForm.VisibleError(exception), true);
                refreshRegisterCaptcha = true;
            } finally { SetBusy(false, statusLabel.Text); }
            // The refresh runs after the finally block, so the failure message stays visible until
            // the new challenge replaces the notebook text.
            if (refreshRegisterCaptcha) await RefreshRegisterCaptchaAsync();
        }
        /// <summary>
        /// Clearing loginCaptchaId and the answer first makes LoginAsync refuse to submit until the
        /// new challenge arrives. A response is applied only if the form is open, the request was
        /// not cancelled and it is still the current one. The finally block forgets the source only
        /// if no newer request replaced it, and always disposes it.
        /// </summary>
        async Task RefreshLoginCaptchaAsync() {
            if (closing || IsDisposed || Disposing) return;
            // Cancel a stale challenge before spending another network round
            // trip; only its latest completion may replace the notebook.
            if (loginCaptchaRequest != null) loginCaptchaRequest.Cancel();
            CancellationTokenSource request = loginCaptchaRequest =
                new CancellationTokenSource();
            loginCaptchaId = ""; loginCaptchaBox.Clear(); loginCaptchaQuestion.Text = "验证码　加载中…";
            try {
                Dictionary<string, object> response = await api.GetCaptchaWithCancellationAsync(request.Token);
                if (!closing && !IsDisposed && !Disposing && !request.IsCancellationRequested &&
                        loginCaptchaRequest == request) {
                Dictionary<string, object> captcha = MainForm.DictValue(response, "data");
                loginCaptchaQuestion.ShowChallenge(captcha);
                loginCaptchaId = MainForm.StringValue(captcha, "captchaId", ""); }
            } catch { if (!closing && !IsDisposed && !Disposing && !request.IsCancellationRequested &&
                        loginCaptchaRequest == request) loginCaptchaQuestion.Text = "验证码　获取失败，请刷新"; }
            finally {
                if (loginCaptchaRequest == request) loginCaptchaRequest = null;
                request.Dispose();
            }
        }

        /// <summary>
        /// Follows the same sequence as the login captcha, using the registration page and its own
        /// request source and id.
        /// </summary>
        async Task RefreshRegisterCaptchaAsync() {
            if (closing || IsDisposed || Disposing) return;
            if (registerCaptchaRequest != null) registerCaptchaRequest.Cancel();
            CancellationTokenSource request = registerCaptchaRequest =
                new CancellationTokenSource();
            registerCaptchaId = ""; regCaptchaBox.Clear(); regCaptchaQuestion.Text = "验证码　加载中…";
            try {
                Dictionary<string, object> response = await api.GetCaptchaWithCancellationAsync(request.Token);
                if (!closing && !IsDisposed && !Disposing && !request.IsCancellationRequested &&
                        registerCaptchaRequest == request) {
                Dictionary<string, object> captcha = MainForm.DictValue(response, "data");
                regCaptchaQuestion.ShowChallenge(captcha);
                registerCaptchaId = MainForm.StringValue(captcha, "captchaId", ""); }
            } catch { if (!closing && !IsDisposed && !Disposing && !request.IsCancellationRequested &&
                        registerCaptchaRequest == request) regCaptchaQuestion.Text = "验证码　获取失败，请刷新"; }
            finally {
                if (registerCaptchaRequest == request) registerCaptchaRequest = null;
                request.Dispose();
            }
        }

        /// <summary>
        /// Runs the health and server-list requests together; ready requires gameOnline to be true
        /// and a server-list code of 0. The result is always stored for SwitchPage, but is shown
        /// now only when nothing is busy and either no other status was set since the check began
        /// or the label still shows the startup text.
        /// </summary>
        async Task RefreshEnvironmentAsync() {
            int revision = statusRevision;
            try {
                Task<Dictionary<string, object>> healthTask = api.GetHealthAsync();
                Task<Dictionary<string, object>> serversTask = api.GetServerListAsync();
                await Task.WhenAll(healthTask, serversTask);
                if (closing || IsDisposed || Disposing) return;
                Dictionary<string, object> health = healthTask.Result;
                Dictionary<string, object> servers = serversTask.Result;
                bool ready = MainForm.BoolValue(health, "gameOnline") && MainForm.IntValue(servers, "code", 1) == 0;
                environmentText = ready ? "已连接，可以登录。" : "游戏服务尚未就绪。";
                environmentError = !ready;
                if (!busy && (statusRevision == revision ||
                        statusLabel.Text == "正在连接本地服务…"))
                    SetStatus(environmentText, environmentError);
            } catch {
                // A failed check is stored as an error and shown under the same conditions as a
                // successful one.
                if (!closing && !IsDisposed && !Disposing) {
                    environmentText = "环境检测暂未完成，可刷新验证码后尝试登录。";
                    environmentError = true;
                    if (!busy && (statusRevision == revision ||
                            statusLabel.Text == "正在连接本地服务…"))
                        SetStatus(environmentText, environmentError);
                }
            }
        }

        /// <summary>
        /// Reloads the recent accounts after a login has saved them; selecting the first entry
        /// refills the password box from the vault.
        /// </summary>
        void RefreshAccountList() {
            accountBox.Items.Clear();
            foreach (string account in settings.RecentAccounts) accountBox.Items.Add(account);
            if (accountBox.Items.Count > 0) accountBox.SelectedIndex = 0;
            RefreshActiveAccounts();
        }

        /// <summary>
        /// Rebuilds the session rows from activeAccounts. Disposing a control removes it from its
        /// parent, so this loop ends when the panel is empty.
        /// </summary>
        void RefreshActiveAccounts() {
            while (activePanel.Controls.Count > 0) activePanel.Controls[0].Dispose();
            activeCount.Text = activeAccounts.Count + " / 2";
            if (activeAccounts.Count == 0) {
                Label empty = Caption(activePanel, "暂无已登录账号", 9f, ClassicInk.Muted);
                empty.Margin = Padding.Empty;
                empty.TextAlign = ContentAlignment.MiddleLeft;
                empty.Height = PageUnits(26);
            }
            foreach (ActiveAccount session in activeAccounts) {
                // Capture the current session in each event-handler delegate.
                bool playing = session.Window != null && !session.Window.IsDisposed;
                Panel row = new Panel {
                    BackColor = NotebookPaper.Field,
                    Height = PageUnits(54), Margin = new Padding(0, 0, 0, PageUnits(6))
                };
                activePanel.Controls.Add(row);
                Panel stripe = new Panel { BackColor = Color.FromArgb(65, 108, 93) };
                row.Controls.Add(stripe);
                Label name = Caption(row, session.Account, 10f, NotebookPaper.Ink, true);
                name.AutoEllipsis = true;
                Label state = Caption(row, playing ? "游戏中" : "已登录", 8.5f,
                    Color.FromArgb(58, 94, 78));
                ClassicButton open = ButtonIn(row, playing ? "回到游戏" : "进入游戏",
                    ClassicAction.Secondary, async delegate {
                        try { await StartGameAsync(session); } catch (Exception exception) {
                            SetStatus(MainForm.VisibleError(exception), true); }
                    });
                ClassicButton exit = ButtonIn(row, "退出", ClassicAction.Quiet,
                    async delegate { await LogoutAccountAsync(session); });
                // Each row lays out its children in logical units whenever its width changes;
                // setting row.Width below triggers the first pass. At a row width of 323, the exit
                // button spans 202–245 and the open button 249–321.
                row.Resize += delegate {
                    int width = Logical(row.Width);
                    Box(stripe, 0, 5, 3, 44);
                    Box(name, 12, 3, Math.Max(30, width - 138), 26);
                    Box(state, 12, 28, Math.Max(30, width - 138), 20);
                    Box(exit, width - 121, 9, 43, 35);
                    Box(open, width - 74, 9, 72, 35);
                };
                row.Width = Math.Max(PageUnits(80), activePanel.Width - PageUnits(4));
            }
            // This rebuilt list postdates the last responsive pass; otherwise
            // maximize/restore geometry and fonts revert until the next resize.
            if (zoomPercent != 100) ApplyZoomFonts(activePanel);
            Arrange();
        }

        /// <summary>
        /// The session is dropped locally first: removed from the list, its token blanked, its
        /// window closed and its proxy disposed if it is still set. The saved token is then sent
        /// for server-side logout. A failure there is reported as an error, but the local logout
        /// stands.
        /// </summary>
        async Task LogoutAccountAsync(ActiveAccount session) {
            if (busy || session == null || !activeAccounts.Contains(session)) return;
            SetBusy(true, "正在退出账号…");
            // Remove its instant local route immediately, but keep the token
            // long enough for one authorised server-side revocation request.
            string token = session.Token;
            activeAccounts.Remove(session);
            session.Token = "";
            if (session.Window != null && !session.Window.IsDisposed) session.Window.Close();
            session.Window = null;
            if (session.Proxy != null) { session.Proxy.Dispose(); session.Proxy = null; }
            passwordBox.Clear(); loginCaptchaBox.Clear();
            RefreshActiveAccounts();
            try {
                Dictionary<string, object> response = await api.LogoutAsync(token);
                if (MainForm.IntValue(response, "code", 1) != 0) throw new InvalidOperationException("服务端注销未确认");
                SetStatus("已退出账号，请重新登录。", false);
            } catch (Exception) {
                SetStatus("本机账号已退出，服务端注销未确认，请稍后重新登录。", true);
            } finally { SetBusy(false, statusLabel.Text); }
        }

        /// <summary>
        /// Forgets a saved account name and its stored password, and refuses while that name is
        /// signed in.
        /// </summary>
        void RemoveSelectedAccount() {
            string account = accountBox.Text.Trim();
            if (string.IsNullOrEmpty(account)) return;
            if (activeAccounts.Exists(delegate(ActiveAccount row) { return string.Equals(row.Account, account, StringComparison.OrdinalIgnoreCase); })) {
                SetStatus("该账号仍处于登录状态，请先关闭游戏窗口。", true); return;
            }
            settings.RemoveAccount(account); CredentialVault.Remove(account); accountBox.Items.Remove(account); accountBox.Text = ""; passwordBox.Clear();
            if (accountBox.Items.Count > 0) accountBox.SelectedIndex = 0;
            SetStatus("已移除本机保存记录。", false);
        }

        /// <summary>
        /// With two sessions, a small menu at the cursor chooses one; with a single session it is
        /// used directly; with none, ChangePasswordFor reports that a login is needed first.
        /// </summary>
        void OpenPasswordChange() {
            if (activeAccounts.Count > 1) {
                ContextMenuStrip choices = new ContextMenuStrip { ShowImageMargin = false,
                    Font = toolsMenu.Font };
                foreach (ActiveAccount session in activeAccounts) { ActiveAccount target = session;
                    choices.Items.Add(session.Account, null, delegate { ChangePasswordFor(target); }); }
                // Keep the parent command handle alive until the modal
                // password dialog returns; disposing inside this click would
                // orphan its WinForms message-loop operation.
                choices.Closed += delegate { BeginInvoke((Action)choices.Dispose); };
                choices.Show(Cursor.Position); return;
            }
            ChangePasswordFor(activeAccounts.Count == 1 ? activeAccounts[0] : null);
        }

        /// <summary>
        /// After a successful change, the account's game window is closed, its stored password
        /// removed and its session dropped, so the user must sign in again with the new password.
        /// </summary>
        void ChangePasswordFor(ActiveAccount activeAccount) {
            if (activeAccount == null) { SetStatus("请先登录账号，再修改密码。", true); return; }
            using (ChangePasswordForm form = new ChangePasswordForm(api, activeAccount.Token, activeAccount.Account))
                if (form.ShowDialog(this) == DialogResult.OK) {
                    if (activeAccount.Window != null && !activeAccount.Window.IsDisposed) activeAccount.Window.Close();
                    CredentialVault.Remove(activeAccount.Account); activeAccounts.Remove(activeAccount); RefreshActiveAccounts(); SetStatus("密码修改成功，请重新登录。", false); }
        }

        /// <summary>
        /// Refuses while any game window is open. After confirmation it deletes the four Flash
        /// Player data folders under roaming and local application data, then clears the protected
        /// asset cache. Every folder that fails to delete, and every failure Clear reports, is
        /// counted; any failure shows the summary as an error.
        /// </summary>
        void ClearCaches() {
            if (activeAccounts.Exists(delegate(ActiveAccount row) { return row.Window != null && !row.Window.IsDisposed; })) {
                SetStatus("请先关闭所有游戏窗口再清理缓存。", true); return; }
            if (MessageBox.Show("将清理 Flash 游戏缓存和本登录器临时缓存，不会删除账号与角色数据。是否继续？",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            int cleared = 0, failed = 0;
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string[] flashDirectories = {
                Path.Combine(roaming, @"Macromedia\Flash Player"),
                Path.Combine(roaming, @"Adobe\Flash Player"),
                Path.Combine(local, @"Macromedia\Flash Player"),
                Path.Combine(local, @"Adobe\Flash Player")
            };
            foreach (string directory in flashDirectories) {
                try { if (Directory.Exists(directory)) { Directory.Delete(directory, true); cleared++; } }
                catch { failed++; }
            }
            // Clear the protected encrypted cache with the player stopped.
            int protectedFailed; int protectedCleared = new ProtectedAssetCache(new Uri(config.GameBaseUrl),
                null, ProtectedAssetCache.DefaultLimit).Clear(out protectedFailed); failed += protectedFailed;
            SetStatus("缓存清理完成：加密资源 " + protectedCleared + " 个，Flash目录 " + cleared + "，失败 " + failed + "。下次进入游戏将重新校验并下载资源。", failed > 0);
        }

        /// <summary>
        /// A modal dialog sized with U and laid out through Box, which applies startup-DPI scaling
        /// to controls on another form.
        /// </summary>
        void ShowRoutes() {
            using (Form dialog = new Form {
                Text = "资源线路", FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false,
                MinimizeBox = false, StartPosition = FormStartPosition.CenterParent, BackColor = ClassicInk.Paper,
                AutoScaleMode = AutoScaleMode.None, ClientSize = new Size(U(460), U(228)), ShowInTaskbar = false
            }) {
                Label title = Caption(dialog, "资源线路", 19f, ClassicInk.Ink, true); Box(title, 24,16,400,45);
                Label route = Caption(dialog, config.ServerName + "　·　自动选择线路", 11f, ClassicInk.Ink); Box(route, 24,73,414,28);
                Label info = Caption(dialog, statusLabel.Text, 9.5f, ClassicInk.Muted); Box(info, 24,107,414,41);
                ClassicButton refresh = new ClassicButton("重新检测", ClassicAction.Submit);
                // The button reruns the environment check, then copies whatever the status label
                // shows, provided the dialog is still open.
                refresh.Click += async delegate { refresh.Enabled = false; info.Text = "正在检测…"; await RefreshEnvironmentAsync(); if (!dialog.IsDisposed) { info.Text = statusLabel.Text; refresh.Enabled = true; } };
                dialog.Controls.Add(refresh); Box(refresh, 302,169,134,39);
                dialog.ShowDialog(this);
            }
        }

        void ShowGraphics() {
            using (GraphicsSettingsForm form = new GraphicsSettingsForm(settings)) form.ShowDialog(this);
        }

        void ShowNews() {
            using (NewsForm form = new NewsForm()) form.ShowDialog(this);
        }

        void ShowDiagnostics() {
            using (DiagnosticsForm form = new DiagnosticsForm(config, api)) form.ShowDialog(this);
        }

        /// <summary>
        /// silent is true for the startup check: an available update is then downloaded without
        /// asking, and errors are discarded. When called from the menu, every outcome is shown in a
        /// message box.
        /// </summary>
        async Task CheckForUpdatesAsync(bool silent) {
            try {
                Dictionary<string, object> manifest = await api.GetUpdateManifestAsync();
                // Keep this package maintainer-controlled and offline. It must not
                // download, install, or switch to the production server release.
                if (MainForm.BoolValue(manifest, "localManualUpdate")) {
                    if (!silent) MessageBox.Show("本地版 v" + Assembly.GetExecutingAssembly().GetName().Version +
                        "。\r\n请使用本地版更新包更新；本地版不会下载正式服更新包。",
                        "本地版更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Version remote;
                if (!Version.TryParse(MainForm.StringValue(manifest, "version", ""), out remote))
                    throw new InvalidDataException("更新清单格式无效。");
                Version local = Assembly.GetExecutingAssembly().GetName().Version;
                // A launcher of the same version whose hash differs from the
                // manifest is repaired as well.
                string expectedHash = MainForm.StringValue(manifest, "launcherSha256", "").Trim().Replace("-", "");
                string localHash = "";
                // The running executable is hashed only when the manifest supplies a full
                // 64-character hex SHA-256, so a missing hash can never trigger a same-version
                // repair.
                if (expectedHash.Length == 64) {
                    using (FileStream binary = File.OpenRead(Assembly.GetExecutingAssembly().Location))
                    using (SHA256 digest = SHA256.Create())
                        localHash = BitConverter.ToString(digest.ComputeHash(binary)).Replace("-", "");
                }
                bool sameVersionRepair = remote == local && expectedHash.Length == 64 &&
                    !string.Equals(expectedHash, localHash, StringComparison.OrdinalIgnoreCase);
                if (remote > local || sameVersionRepair) {
                    if (silent) {
                        await DownloadUpdateAsync(manifest, remote);
                        return;
                    }
                    // Reached only from the menu, because the silent path has already returned
                    // above.
                    SetStatus("发现登录器更新 v" + remote + "，请点击“检查更新”。", false);
                    if (!silent && MessageBox.Show("发现登录器更新 v" + remote + "。\r\n\r\n是否立即从官网下载并校验更新包？",
                            "检查更新", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                        await DownloadUpdateAsync(manifest, remote);
                }
                else if (!silent) MessageBox.Show("当前已是最新版本 v" + local + "。", "检查更新",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            } catch (Exception exception) {
                if (!silent) MessageBox.Show("更新检查失败，请确认官网服务正常后重试。\r\n\r\n" + MainForm.VisibleError(exception),
                    "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Requires a download path and two 64-character hashes, one for the package and one for
        /// the launcher inside it. The path is resolved against the site URL and must stay on the
        /// same host and port, over http or https.
        /// </summary>
        async Task DownloadUpdateAsync(Dictionary<string, object> manifest, Version remote) {
            string path = MainForm.StringValue(manifest, "downloadUrl", "").Trim();
            string expectedSha256 = MainForm.StringValue(manifest, "sha256", "").Trim().Replace("-", "");
            string expectedLauncherSha256 = MainForm.StringValue(manifest, "launcherSha256", "").Trim().Replace("-", "");
            if (path.Length == 0 || expectedSha256.Length != 64 || expectedLauncherSha256.Length != 64) throw new InvalidDataException("更新清单缺少有效的下载地址或校验值。");
            Uri siteUri = new Uri(config.SiteBaseUrl), downloadUri = new Uri(siteUri, path);
            if ((downloadUri.Scheme != Uri.UriSchemeHttp && downloadUri.Scheme != Uri.UriSchemeHttps) ||
                !string.Equals(downloadUri.Host, siteUri.Host, StringComparison.OrdinalIgnoreCase) ||
                downloadUri.Port != siteUri.Port) throw new InvalidDataException("更新包地址未通过安全验证。");
            // A version/hash-specific URL prevents a shared/CDN proxy hit from
            // persisting an old package under the same path.
            downloadUri = new UriBuilder(downloadUri) { Query = "v=" + Uri.EscapeDataString(remote.ToString()) +
                "&sha=" + expectedSha256.Substring(0, 16) }.Uri;
            // Applying the update closes the launcher and its game windows, so running windows
            // need consent; declining leaves everything unchanged.
            int running = activeAccounts.FindAll(delegate(ActiveAccount row) {
                return row.Window != null && !row.Window.IsDisposed; }).Count;
            if (running > 0 && MessageBox.Show("自动更新需要关闭当前 " + running + " 个游戏窗口和登录器。\r\n\r\n是否立即继续？",
                    "自动更新", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) {
                SetStatus("已暂缓更新，关闭游戏窗口后可再次检查更新。", false);
                return;
            }
            // Downloads into a new staging folder under a temporary name. It then checks that the
            // size is between 1 KB and 512 MB and equals any positive declared size, and
            // recomputes SHA-256; only then is the file renamed to update.zip and extracted.
            // updateExitRequested lets Close skip the running-games prompt.
            string staging = LauncherUpdater.CreateStagingDirectory();
            string temporary = Path.Combine(staging, "update.zip.download"), archive = Path.Combine(staging, "update.zip");
            try {
                SetStatus("正在自动下载登录器更新…", false);
                await api.DownloadUpdateFileAsync(downloadUri, temporary, expectedSha256);
                FileInfo downloaded = new FileInfo(temporary);
                if (!downloaded.Exists || downloaded.Length < 1024 || downloaded.Length > 512L * 1024 * 1024)
                    throw new InvalidDataException("下载的更新包大小异常。");
                long declaredSize;
                if (long.TryParse(MainForm.StringValue(manifest, "size", ""), out declaredSize) &&
                        declaredSize > 0 && downloaded.Length != declaredSize) throw new InvalidDataException("更新包大小校验失败。");
                string actualHash; using (FileStream binary = File.OpenRead(temporary)) using (SHA256 digest = SHA256.Create())
                    actualHash = BitConverter.ToString(digest.ComputeHash(binary)).Replace("-", "");
                if (!string.Equals(actualHash, expectedSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新包 SHA-256 校验失败。");
                File.Move(temporary, archive);
                SetStatus("更新包校验完成，正在准备原地覆盖…", false);
                string updaterPath = LauncherUpdater.ExtractAndValidate(archive, staging, expectedLauncherSha256);
                LauncherUpdater.StartApply(updaterPath, expectedLauncherSha256);
                updateExitRequested = true;
                Close();
            } catch {
                // Any failure removes the staging folder, ignoring errors from that delete, and
                // rethrows the original exception.
                try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Downloads the verified package to the user's Downloads folder as GalnoTec-v followed by
        /// the version and .zip, for manual installation, replacing an older file of that name. It
        /// then selects the file in Explorer. The partial .download file is deleted whether or not
        /// the download succeeds.
        /// </summary>
        async Task DownloadUpdatePackageLegacyAsync(Dictionary<string, object> manifest, Version remote) {
            string path = MainForm.StringValue(manifest, "downloadUrl", "").Trim();
            string expectedSha256 = MainForm.StringValue(manifest, "sha256", "").Trim().Replace("-", "");
            if (path.Length == 0 || expectedSha256.Length != 64) throw new InvalidDataException("更新清单缺少有效的下载地址或校验值。");
            Uri siteUri = new Uri(config.SiteBaseUrl), downloadUri = new Uri(siteUri, path);
            if ((downloadUri.Scheme != Uri.UriSchemeHttp && downloadUri.Scheme != Uri.UriSchemeHttps) ||
                !string.Equals(downloadUri.Host, siteUri.Host, StringComparison.OrdinalIgnoreCase) ||
                downloadUri.Port != siteUri.Port) throw new InvalidDataException("更新包地址未通过安全验证。");
            // Prevent stale cached ZIPs after a release.
            downloadUri = new UriBuilder(downloadUri) { Query = "v=" + Uri.EscapeDataString(remote.ToString()) + "&sha=" + expectedSha256.Substring(0, 16) }.Uri;
            string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(downloads);
            string target = Path.Combine(downloads, "GalnoTec-v" + remote + ".zip"), temporary = target + ".download";
            try {
                if (File.Exists(temporary)) File.Delete(temporary);
                SetStatus("正在从官网下载登录器更新包…", false);
                await api.DownloadUpdateFileAsync(downloadUri, temporary, expectedSha256);
                FileInfo downloaded = new FileInfo(temporary);
                if (!downloaded.Exists || downloaded.Length < 1024 || downloaded.Length > 512L * 1024 * 1024) throw new InvalidDataException("下载的更新包大小异常。");
                string actualHash; using (FileStream binary = File.OpenRead(temporary)) using (SHA256 digest = SHA256.Create())
                    actualHash = BitConverter.ToString(digest.ComputeHash(binary)).Replace("-", "");
                if (!string.Equals(actualHash, expectedSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新包校验失败，文件可能不完整。");
                if (File.Exists(target)) File.Delete(target);
                File.Move(temporary, target); SetStatus("更新包下载并校验完成。", false);
                MessageBox.Show("更新包已安全下载并通过 SHA-256 校验。\r\n\r\n请退出当前登录器后，解压并覆盖原文件。\r\n保存位置：" + target,
                    "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Process.Start("explorer.exe", "/select,\"" + target + "\"");
            } finally { try { if (File.Exists(temporary)) File.Delete(temporary); } catch { } }
        }

        void ShowUnavailableFeature(string title, string message) { MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Information); }
        void OpenLuckyTreasure() { MainForm.OpenUrl(LauncherConfig.PortalLotteryUrl); }

        /// <summary>
        /// Starting work shows its text as a normal status. Finishing only replaces the label text,
        /// keeping the existing colour and leaving statusRevision unchanged.
        /// </summary>
        void SetBusy(bool value, string text) {
            busy = value; loginButton.Enabled = !value; registerSubmit.Enabled = !value; tabSwitch.Enabled = !value;
            loginButton.Text = value ? "正在登录…" : "进入忍界";
            if (value) SetStatus(text, false); else if (!string.IsNullOrEmpty(text)) statusLabel.Text = text;
        }
        /// <summary>
        /// Every call advances statusRevision so a pending environment check will not overwrite it.
        /// Errors are drawn in red, other messages in green.
        /// </summary>
        void SetStatus(string text, bool error) { if (closing || IsDisposed || Disposing) return;
            statusRevision++;
            statusLabel.Text = text ?? ""; statusLabel.ForeColor = error ? Color.FromArgb(164,52,39) : Color.FromArgb(32,111,79); }
        /// <summary>
        /// Asks before closing live game windows unless an update requested the exit; answering no
        /// cancels the close. Otherwise closing is set so late async results are ignored, pending
        /// captcha requests are cancelled, and every game window is closed, iterating over a
        /// snapshot of the session list.
        /// </summary>
        void ReferenceMainForm_FormClosing(object sender, FormClosingEventArgs e) {
            int running = updateExitRequested ? 0 : activeAccounts.FindAll(
                row => row.Window != null && !row.Window.IsDisposed).Count;
            if (running > 0 && MessageBox.Show("仍有 " + running +
                " 个游戏窗口运行。关闭登录器将同时关闭这些窗口，是否继续？",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) {
                e.Cancel = true; return; }
            closing = true;
            // Avoid a pre-login lookup keeping the application alive after the
            // owner form has already closed.
            if (loginCaptchaRequest != null) loginCaptchaRequest.Cancel();
            if (registerCaptchaRequest != null) registerCaptchaRequest.Cancel();
            foreach (ActiveAccount session in activeAccounts.ToArray())
                if (session.Window != null && !session.Window.IsDisposed) session.Window.Close();
        }

        /// <summary>
        /// Converts device pixels back to logical units, the reverse of PageUnits: 1875 pixels at a
        /// scale of 1.875 gives 1000.
        /// </summary>
        int Logical(int pixels) { return (int)Math.Round(pixels / PageScale); }
    }
}
